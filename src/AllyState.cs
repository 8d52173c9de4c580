using System;
using System.Drawing;
using System.Windows.Forms;

namespace ClientControls
{
	/// <summary>
	/// Shows the alliances between the local team and another one, in both directions: the left
	/// arrow lights when the local team is allied to that team, the right one when that team is
	/// allied to the local team. Clicking it offers or withdraws the local team's alliance.
	/// </summary>
	public class AllyState : Control
	{
		[Flags]
		public enum AllyStates : int
		{
			NONE = 0,
			ALLIEDTO = 1,
			ALLIEDFROM = 2
		}

		private AllyStates m_State = AllyStates.NONE;

		public AllyStates State
		{
			get { return m_State; }
		}

		public AllyState()
		{
			this.SetStyle(ControlStyles.ResizeRedraw, true);
			this.Cursor = Cursors.Hand;
		}

		public void AlliedTo(bool allied)
		{
			SetState(AllyStates.ALLIEDTO, allied);
		}

		public void AlliedFrom(bool allied)
		{
			SetState(AllyStates.ALLIEDFROM, allied);
		}

		private void SetState(AllyStates flag, bool on)
		{
			if(on)
				m_State |= flag;
			else
				m_State &= ~flag;
			Invalidate();
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint(e);
			int half = Width / 2;
			DrawArrow(e.Graphics, new Rectangle(0, 0, half, Height), "->", (m_State & AllyStates.ALLIEDTO) != 0);
			DrawArrow(e.Graphics, new Rectangle(half, 0, Width - half, Height), "<-", (m_State & AllyStates.ALLIEDFROM) != 0);
		}

		private void DrawArrow(Graphics g, Rectangle r, string text, bool on)
		{
			g.FillRectangle(on ? Brushes.LightGreen : Brushes.LightGray, r);
			TextRenderer.DrawText(g, text, Font, r, on ? Color.Black : Color.Gray);
		}
	}
}
