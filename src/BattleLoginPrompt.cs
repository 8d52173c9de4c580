/*
 * Builds a modal dialog: the caller passes whether the battle has a password, shows the dialog,
 * and reads Password and Spectator after OK.
 */
using System;
using System.Windows.Forms;

namespace SpringClient
{
	/// <summary>
	/// Asks for a battle's password, when it has one, and whether to join as a spectator.
	/// </summary>
	public class BattleLoginPrompt : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Label labelPassword;
		private System.Windows.Forms.TextBox textPassword;
		private System.Windows.Forms.CheckBox checkSpectator;
		private System.Windows.Forms.Button buttonOK;
		private System.Windows.Forms.Button buttonCancel;

		public string Password
		{
			get { return textPassword.Text; }
		}

		public bool Spectator
		{
			get { return checkSpectator.Checked; }
		}

		public BattleLoginPrompt(bool needsPassword)
		{
			InitializeComponent();
			// A disabled box can't be typed in, so Password stays empty.
			textPassword.Enabled = needsPassword;
		}

		#region Windows Form Designer generated code
		private void InitializeComponent()
		{
			this.labelPassword = new System.Windows.Forms.Label();
			this.textPassword = new System.Windows.Forms.TextBox();
			this.checkSpectator = new System.Windows.Forms.CheckBox();
			this.buttonOK = new System.Windows.Forms.Button();
			this.buttonCancel = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// labelPassword
			// 
			this.labelPassword.Location = new System.Drawing.Point(8, 12);
			this.labelPassword.Name = "labelPassword";
			this.labelPassword.Size = new System.Drawing.Size(64, 20);
			this.labelPassword.Text = "Password";
			// 
			// textPassword
			// 
			this.textPassword.Location = new System.Drawing.Point(80, 8);
			this.textPassword.MaxLength = CONSTANTS.MAXPASSWD;
			this.textPassword.Name = "textPassword";
			this.textPassword.PasswordChar = '*';
			this.textPassword.Size = new System.Drawing.Size(160, 20);
			this.textPassword.TabIndex = 0;
			// 
			// checkSpectator
			// 
			this.checkSpectator.Location = new System.Drawing.Point(80, 36);
			this.checkSpectator.Name = "checkSpectator";
			this.checkSpectator.Size = new System.Drawing.Size(160, 20);
			this.checkSpectator.TabIndex = 1;
			this.checkSpectator.Text = "Spectator";
			// 
			// buttonOK
			// 
			this.buttonOK.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.buttonOK.Location = new System.Drawing.Point(80, 64);
			this.buttonOK.Name = "buttonOK";
			this.buttonOK.TabIndex = 2;
			this.buttonOK.Text = "OK";
			// 
			// buttonCancel
			// 
			this.buttonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.buttonCancel.Location = new System.Drawing.Point(164, 64);
			this.buttonCancel.Name = "buttonCancel";
			this.buttonCancel.TabIndex = 3;
			this.buttonCancel.Text = "Cancel";
			// 
			// BattleLoginPrompt
			// 
			this.AcceptButton = this.buttonOK;
			this.CancelButton = this.buttonCancel;
			this.ClientSize = new System.Drawing.Size(250, 96);
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
																		  this.labelPassword, this.textPassword, this.checkSpectator, this.buttonOK, this.buttonCancel});
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "BattleLoginPrompt";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Join Battle";
			this.ResumeLayout(false);
		}
		#endregion
	}
}
