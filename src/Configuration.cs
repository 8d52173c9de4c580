/*
 * Loads and edits client settings that live in static fields of Global. GetConfiguration parses
 * the file line by line and applies each recognised name through SetValue. The dialog shows one
 * text box per entry of m_Names, filled from GetValues. OK applies every box and then rewrites the
 * whole file from Global. m_Names and GetValues are paired by position, while SetValue matches by
 * name, so a new setting needs an entry in all three.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace SpringClient
{
	/// <summary>
	/// The settings that Global holds, read from and saved to a plain file in the working folder, a
	/// "name=value" line each. A missing file or line leaves Global's default.
	/// </summary>
	public class Configuration : System.Windows.Forms.Form
	{
		public static string SettingsFile = "settings.txt";

		/// <summary>
		/// The order here must match the array GetValues returns, because the constructor and
		/// buttonOK_Click pair them by index.
		/// </summary>
		private static readonly string[] m_Names = new string[] {
			"ServerLoc", "ServerPort", "SpringDirectory", "DefaultBattlePort", "DefaultMaxUnits", "DefaultMaxEnergy", "DefaultMaxMetal"};

		private System.Windows.Forms.TextBox[] m_Values;
		private System.Windows.Forms.Button buttonOK;
		private System.Windows.Forms.Button buttonCancel;

		public Configuration()
		{
			InitializeComponent();
			string[] values = GetValues();
			for(int i=0; i<m_Names.Length; i++)
				m_Values[i].Text = values[i];
		}

		private static string[] GetValues()
		{
			return new string[] {
				Global.ServerLoc, Global.ServerPort.ToString(), Global.SpringDirectory, Global.DefaultBattlePort.ToString(),
				Global.DefaultMaxUnits.ToString(), Global.DefaultMaxEnergy.ToString(), Global.DefaultMaxMetal.ToString()};
		}

		/// <summary>
		/// An unknown name does nothing. A bad number makes int.Parse throw, for example
		/// "ServerPort=abc".
		/// </summary>
		private static void SetValue(string name, string value)
		{
			switch(name)
			{
				case "ServerLoc": Global.ServerLoc = value; break;
				case "ServerPort": Global.ServerPort = int.Parse(value); break;
				case "SpringDirectory": Global.SpringDirectory = value; break;
				case "DefaultBattlePort": Global.DefaultBattlePort = int.Parse(value); break;
				case "DefaultMaxUnits": Global.DefaultMaxUnits = int.Parse(value); break;
				case "DefaultMaxEnergy": Global.DefaultMaxEnergy = int.Parse(value); break;
				case "DefaultMaxMetal": Global.DefaultMaxMetal = int.Parse(value); break;
			}
		}

		/// <summary>
		/// Reads the settings file into Global.
		/// </summary>
		public static void GetConfiguration()
		{
			// An exception stops reading at the failing line. Lines read before it have already
			// been applied to Global.
			try
			{
				if(!File.Exists(SettingsFile))
					return;
				foreach(string line in File.ReadAllLines(SettingsFile))
				{
					int eq = line.IndexOf('=');
					// Lines without '=' or starting with it are skipped. Only the first '='
					// splits, so "ServerLoc = a=b" sets ServerLoc to "a=b".
					if(eq > 0)
						SetValue(line.Substring(0, eq).Trim(), line.Substring(eq + 1).Trim());
				}
			}
			catch(Exception e)
			{
				MessageBox.Show(e.ToString(), "Error reading " + SettingsFile);
			}
		}

		private void buttonOK_Click(object sender, System.EventArgs e)
		{
			try
			{
				// Boxes are applied one at a time. If one fails to parse, the earlier ones stay in
				// Global, the file is not written and the dialog stays open.
				for(int i=0; i<m_Names.Length; i++)
					SetValue(m_Names[i], m_Values[i].Text.Trim());

				// The file is written from Global's parsed values, so numbers are normalized. For
				// example, a box holding " 0080" is saved as 80.
				string[] values = GetValues();
				string[] lines = new string[m_Names.Length];
				for(int i=0; i<m_Names.Length; i++)
					lines[i] = m_Names[i] + "=" + values[i];
				File.WriteAllLines(SettingsFile, lines);

				this.DialogResult = DialogResult.OK;
			}
			catch(Exception x)
			{
				MessageBox.Show(x.Message, "Bad setting");
			}
		}

		#region Windows Form Designer generated code
		private void InitializeComponent()
		{
			this.m_Values = new System.Windows.Forms.TextBox[m_Names.Length];
			this.buttonOK = new System.Windows.Forms.Button();
			this.buttonCancel = new System.Windows.Forms.Button();
			this.SuspendLayout();
			for(int i=0; i<m_Names.Length; i++)
			{
				System.Windows.Forms.Label label = new System.Windows.Forms.Label();
				label.Location = new System.Drawing.Point(8, 12 + i * 28);
				label.Size = new System.Drawing.Size(112, 20);
				label.Text = m_Names[i];
				this.m_Values[i] = new System.Windows.Forms.TextBox();
				this.m_Values[i].Location = new System.Drawing.Point(128, 8 + i * 28);
				this.m_Values[i].Name = m_Names[i];
				this.m_Values[i].Size = new System.Drawing.Size(160, 20);
				this.m_Values[i].TabIndex = i;
				this.Controls.Add(label);
				this.Controls.Add(this.m_Values[i]);
			}
			// 
			// buttonOK
			// 
			this.buttonOK.Location = new System.Drawing.Point(128, 12 + m_Names.Length * 28);
			this.buttonOK.Name = "buttonOK";
			this.buttonOK.TabIndex = m_Names.Length;
			this.buttonOK.Text = "OK";
			this.buttonOK.Click += new System.EventHandler(this.buttonOK_Click);
			// 
			// buttonCancel
			// 
			this.buttonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.buttonCancel.Location = new System.Drawing.Point(212, 12 + m_Names.Length * 28);
			this.buttonCancel.Name = "buttonCancel";
			this.buttonCancel.TabIndex = m_Names.Length + 1;
			this.buttonCancel.Text = "Cancel";
			// 
			// Configuration
			// 
			this.AcceptButton = this.buttonOK;
			this.CancelButton = this.buttonCancel;
			this.ClientSize = new System.Drawing.Size(300, 44 + m_Names.Length * 28);
			this.Controls.Add(this.buttonOK);
			this.Controls.Add(this.buttonCancel);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "Configuration";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Configuration";
			this.ResumeLayout(false);
		}
		#endregion
	}
}
