/*
 * Pressing Enter or OK returns DialogResult.OK, and Escape or Cancel returns Cancel. The caller
 * then reads User and Pass exactly as typed. The password box shows '*', and the lengths are
 * capped by CONSTANTS.MAXNAME and CONSTANTS.MAXPASSWD.
 */
using System;
using System.Windows.Forms;

namespace SpringClient
{
	/// <summary>
	/// Asks for the user name and password to log in with.
	/// </summary>
	public class Login : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Label labelUser;
		private System.Windows.Forms.Label labelPass;
		private System.Windows.Forms.TextBox textUser;
		private System.Windows.Forms.TextBox textPass;
		private System.Windows.Forms.Button buttonOK;
		private System.Windows.Forms.Button buttonCancel;

		public string User
		{
			get { return textUser.Text; }
		}

		public string Pass
		{
			get { return textPass.Text; }
		}

		public Login()
		{
			InitializeComponent();
		}

		#region Windows Form Designer generated code
		private void InitializeComponent()
		{
			this.labelUser = new System.Windows.Forms.Label();
			this.labelPass = new System.Windows.Forms.Label();
			this.textUser = new System.Windows.Forms.TextBox();
			this.textPass = new System.Windows.Forms.TextBox();
			this.buttonOK = new System.Windows.Forms.Button();
			this.buttonCancel = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// labelUser
			// 
			this.labelUser.Location = new System.Drawing.Point(8, 12);
			this.labelUser.Name = "labelUser";
			this.labelUser.Size = new System.Drawing.Size(64, 20);
			this.labelUser.Text = "User name";
			// 
			// labelPass
			// 
			this.labelPass.Location = new System.Drawing.Point(8, 40);
			this.labelPass.Name = "labelPass";
			this.labelPass.Size = new System.Drawing.Size(64, 20);
			this.labelPass.Text = "Password";
			// 
			// textUser
			// 
			this.textUser.Location = new System.Drawing.Point(80, 8);
			this.textUser.MaxLength = CONSTANTS.MAXNAME;
			this.textUser.Name = "textUser";
			this.textUser.Size = new System.Drawing.Size(160, 20);
			this.textUser.TabIndex = 0;
			// 
			// textPass
			// 
			this.textPass.Location = new System.Drawing.Point(80, 36);
			this.textPass.MaxLength = CONSTANTS.MAXPASSWD;
			this.textPass.Name = "textPass";
			this.textPass.PasswordChar = '*';
			this.textPass.Size = new System.Drawing.Size(160, 20);
			this.textPass.TabIndex = 1;
			// 
			// buttonOK
			// 
			this.buttonOK.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.buttonOK.Location = new System.Drawing.Point(80, 68);
			this.buttonOK.Name = "buttonOK";
			this.buttonOK.TabIndex = 2;
			this.buttonOK.Text = "OK";
			// 
			// buttonCancel
			// 
			this.buttonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.buttonCancel.Location = new System.Drawing.Point(164, 68);
			this.buttonCancel.Name = "buttonCancel";
			this.buttonCancel.TabIndex = 3;
			this.buttonCancel.Text = "Cancel";
			// 
			// Login
			// 
			this.AcceptButton = this.buttonOK;
			this.CancelButton = this.buttonCancel;
			this.ClientSize = new System.Drawing.Size(250, 100);
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
																		  this.labelUser, this.labelPass, this.textUser, this.textPass, this.buttonOK, this.buttonCancel});
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "Login";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Login";
			this.ResumeLayout(false);
		}
		#endregion
	}
}
