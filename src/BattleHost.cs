/*
 * Builds a modal dialog whose properties the caller reads after it closes with OK; each property
 * reads its control at the moment it is called. The constructor must run InitializeComponent
 * first, then fills the game type list from the native mod queries and sets the starting port.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace SpringClient
{
	/// <summary>
	/// Asks for the battle to host: game type (from the installed mods), name, players, port, map
	/// and password.
	/// </summary>
	public class BattleHost : System.Windows.Forms.Form
	{
		[DllImport(".\\Unitsync.dll", EntryPoint="GetPrimaryModCount")]
		private static extern int GetPrimaryModCount();

		[DllImport(".\\Unitsync.dll", EntryPoint="GetPrimaryModName")]
		private static extern string GetPrimaryModName(int index);

		private System.Windows.Forms.Label labelGametype;
		private System.Windows.Forms.Label labelName;
		private System.Windows.Forms.Label labelPlayers;
		private System.Windows.Forms.Label labelPort;
		private System.Windows.Forms.Label labelMap;
		private System.Windows.Forms.Label labelPassword;
		private System.Windows.Forms.ComboBox comboGametype;
		private System.Windows.Forms.TextBox textName;
		private System.Windows.Forms.NumericUpDown numericPlayers;
		private System.Windows.Forms.NumericUpDown numericPort;
		private System.Windows.Forms.TextBox textMap;
		private System.Windows.Forms.TextBox textPassword;
		private System.Windows.Forms.Button buttonOK;
		private System.Windows.Forms.Button buttonCancel;

		public string Gametype
		{
			get { return comboGametype.Text; }
		}

		public string BattleName
		{
			get { return textName.Text; }
		}

		public int MaxPlayers
		{
			// The control's range of 2 to 16 keeps this cast in range.
			get { return (int)numericPlayers.Value; }
		}

		public int Port
		{
			// The control's range of 1 to 65535 keeps this cast in range.
			get { return (int)numericPort.Value; }
		}

		public string Mapname
		{
			get { return textMap.Text; }
		}

		public string Password
		{
			get { return textPassword.Text; }
		}

		public BattleHost()
		{
			InitializeComponent();

			// When the native count is zero the list stays empty, no item is selected, and
			// Gametype gives an empty string.
			int count = GetPrimaryModCount();
			for(int i=0; i<count; i++)
				comboGametype.Items.Add(GetPrimaryModName(i));
			if(count > 0)
				comboGametype.SelectedIndex = 0;
			// This must come after InitializeComponent sets the range; a default outside 1 to
			// 65535 makes the Value setter throw.
			numericPort.Value = Global.DefaultBattlePort;
		}

		#region Windows Form Designer generated code
		private void InitializeComponent()
		{
			this.labelGametype = new System.Windows.Forms.Label();
			this.labelName = new System.Windows.Forms.Label();
			this.labelPlayers = new System.Windows.Forms.Label();
			this.labelPort = new System.Windows.Forms.Label();
			this.labelMap = new System.Windows.Forms.Label();
			this.labelPassword = new System.Windows.Forms.Label();
			this.comboGametype = new System.Windows.Forms.ComboBox();
			this.textName = new System.Windows.Forms.TextBox();
			this.numericPlayers = new System.Windows.Forms.NumericUpDown();
			this.numericPort = new System.Windows.Forms.NumericUpDown();
			this.textMap = new System.Windows.Forms.TextBox();
			this.textPassword = new System.Windows.Forms.TextBox();
			this.buttonOK = new System.Windows.Forms.Button();
			this.buttonCancel = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// labels
			// 
			this.labelGametype.Location = new System.Drawing.Point(8, 12);
			this.labelGametype.Text = "Game type";
			this.labelName.Location = new System.Drawing.Point(8, 40);
			this.labelName.Text = "Battle name";
			this.labelPlayers.Location = new System.Drawing.Point(8, 68);
			this.labelPlayers.Text = "Max players";
			this.labelPort.Location = new System.Drawing.Point(8, 96);
			this.labelPort.Text = "Port";
			this.labelMap.Location = new System.Drawing.Point(8, 124);
			this.labelMap.Text = "Map";
			this.labelPassword.Location = new System.Drawing.Point(8, 152);
			this.labelPassword.Text = "Password";
			// 
			// comboGametype
			// 
			this.comboGametype.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.comboGametype.Location = new System.Drawing.Point(112, 8);
			this.comboGametype.Name = "comboGametype";
			this.comboGametype.Size = new System.Drawing.Size(160, 21);
			this.comboGametype.TabIndex = 0;
			// 
			// textName
			// 
			this.textName.Location = new System.Drawing.Point(112, 36);
			this.textName.MaxLength = 24;
			this.textName.Name = "textName";
			this.textName.Size = new System.Drawing.Size(160, 20);
			this.textName.TabIndex = 1;
			// 
			// numericPlayers
			// 
			this.numericPlayers.Location = new System.Drawing.Point(112, 64);
			this.numericPlayers.Maximum = new decimal(new int[] {16, 0, 0, 0});
			this.numericPlayers.Minimum = new decimal(new int[] {2, 0, 0, 0});
			this.numericPlayers.Name = "numericPlayers";
			this.numericPlayers.TabIndex = 2;
			this.numericPlayers.Value = new decimal(new int[] {4, 0, 0, 0});
			// 
			// numericPort
			// 
			this.numericPort.Location = new System.Drawing.Point(112, 92);
			this.numericPort.Maximum = new decimal(new int[] {65535, 0, 0, 0});
			this.numericPort.Minimum = new decimal(new int[] {1, 0, 0, 0});
			this.numericPort.Name = "numericPort";
			this.numericPort.TabIndex = 3;
			// 
			// textMap
			// 
			this.textMap.Location = new System.Drawing.Point(112, 120);
			this.textMap.MaxLength = CONSTANTS.MAXMAPNAME;
			this.textMap.Name = "textMap";
			this.textMap.Size = new System.Drawing.Size(160, 20);
			this.textMap.TabIndex = 4;
			// 
			// textPassword
			// 
			this.textPassword.Location = new System.Drawing.Point(112, 148);
			this.textPassword.MaxLength = CONSTANTS.MAXPASSWD;
			this.textPassword.Name = "textPassword";
			this.textPassword.Size = new System.Drawing.Size(160, 20);
			this.textPassword.TabIndex = 5;
			// 
			// buttonOK
			// 
			this.buttonOK.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.buttonOK.Location = new System.Drawing.Point(112, 180);
			this.buttonOK.Name = "buttonOK";
			this.buttonOK.TabIndex = 6;
			this.buttonOK.Text = "Host";
			// 
			// buttonCancel
			// 
			this.buttonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.buttonCancel.Location = new System.Drawing.Point(196, 180);
			this.buttonCancel.Name = "buttonCancel";
			this.buttonCancel.TabIndex = 7;
			this.buttonCancel.Text = "Cancel";
			// 
			// BattleHost
			// 
			this.AcceptButton = this.buttonOK;
			this.CancelButton = this.buttonCancel;
			this.ClientSize = new System.Drawing.Size(284, 212);
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
																		  this.labelGametype, this.labelName, this.labelPlayers, this.labelPort, this.labelMap, this.labelPassword,
																		  this.comboGametype, this.textName, this.numericPlayers, this.numericPort, this.textMap, this.textPassword,
																		  this.buttonOK, this.buttonCancel});
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "BattleHost";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Host Battle";
			this.ResumeLayout(false);
		}
		#endregion
	}
}
