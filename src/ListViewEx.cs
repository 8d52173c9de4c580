using System;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;

namespace ClientControls
{
	/// <summary>
	/// A details ListView that holds controls over its cells. Each control stays over its cell as
	/// rows are removed, columns are resized and the list scrolls.
	/// </summary>
	public class ListViewEx : ListView
	{
		private class EmbeddedControl
		{
			public Control m_Control;
			public int m_Column;
			public int m_Row;
			public DockStyle m_Dock;
		}

		private ArrayList m_Embedded = new ArrayList();

		public ListViewEx()
		{
			this.View = View.Details;
			this.FullRowSelect = true;
		}

		public void AddEmbeddedControl(Control c, int column, int row, DockStyle dock)
		{
			EmbeddedControl ec = new EmbeddedControl();
			ec.m_Control = c;
			ec.m_Column = column;
			ec.m_Row = row;
			ec.m_Dock = dock;
			m_Embedded.Add(ec);

			c.Click += new EventHandler(EmbeddedControl_Click);
			this.Controls.Add(c);
			PlaceLater();
		}

		public void RemoveEmbeddedControl(Control c)
		{
			for(int i=0; i<m_Embedded.Count; i++)
			{
				if(((EmbeddedControl)m_Embedded[i]).m_Control == c)
				{
					m_Embedded.RemoveAt(i);
					this.Controls.Remove(c);
					break;
				}
			}
		}

		/// <summary>
		/// Removes the controls of the row, and moves the controls of the rows below it up one. Called
		/// while the row's item is still in the list, so the controls are placed once it is gone.
		/// </summary>
		public void RemoveRow(int row)
		{
			for(int i=m_Embedded.Count-1; i>=0; i--)
			{
				EmbeddedControl ec = (EmbeddedControl)m_Embedded[i];
				if(ec.m_Row == row)
				{
					m_Embedded.RemoveAt(i);
					this.Controls.Remove(ec.m_Control);
				}
				else if(ec.m_Row > row)
					ec.m_Row--;
			}
			PlaceLater();
		}

		/// <summary>
		/// Places the controls once the list has handled what is pending, such as a row that goes.
		/// </summary>
		private void PlaceLater()
		{
			if(IsHandleCreated)
				BeginInvoke(new MethodInvoker(PlaceControls));
			else
				PlaceControls();
		}

		private void PlaceControls()
		{
			foreach(EmbeddedControl ec in m_Embedded)
			{
				if(ec.m_Row >= Items.Count || ec.m_Column >= Columns.Count)
				{
					ec.m_Control.Visible = false;
					continue;
				}
				Rectangle r = Items[ec.m_Row].Bounds;
				for(int i=0; i<ec.m_Column; i++)
					r.X += Columns[i].Width;
				r.Width = Columns[ec.m_Column].Width;

				if(ec.m_Dock == DockStyle.Left)
					r.Width = Math.Min(r.Width, r.Height);
				ec.m_Control.Bounds = r;
				ec.m_Control.Visible = true;
				// Under Mono the list's own item area stands before the added controls: the back
				// of the order is the top of the window.
				ec.m_Control.SendToBack();
			}
		}

		private void EmbeddedControl_Click(object sender, EventArgs e)
		{
			foreach(EmbeddedControl ec in m_Embedded)
			{
				if(ec.m_Control == sender && ec.m_Row < Items.Count)
					Items[ec.m_Row].Selected = true;
			}
		}

		protected override void OnColumnWidthChanged(ColumnWidthChangedEventArgs e)
		{
			base.OnColumnWidthChanged(e);
			PlaceControls();
		}

		protected override void OnResize(EventArgs e)
		{
			base.OnResize(e);
			PlaceControls();
		}

		protected override void WndProc(ref Message m)
		{
			base.WndProc(ref m);
			// WM_PAINT, WM_VSCROLL, WM_HSCROLL and WM_MOUSEWHEEL may all move the rows.
			if(m.Msg == 0x000F || m.Msg == 0x0115 || m.Msg == 0x0114 || m.Msg == 0x020A)
				PlaceControls();
		}
	}
}
