/*
 * Pressing Enter or OK closes the dialog with DialogResult.OK, and Escape or Cancel closes it with
 * Cancel. The caller then reads ChatName, whose length MaxLength caps at CONSTANTS.MAXCHATNAME.
 */
using System;
using System.Windows.Forms;

namespace SpringClient
{
	/// <summary>
	/// Asks for the name of a new chat room.
	/// </summary>
	public class ChatCreate : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Label labelName;
		private System.Windows.Forms.TextBox textName;
		private System.Windows.Forms.Button buttonOK;
		private System.Windows.Forms.Button buttonCancel;

		public string ChatName
		{
			get { return textName.Text; }
		}

		public ChatCreate()
		{
			InitializeComponent();
		}

		#region Windows Form Designer generated code
		private void InitializeComponent()
		{
			this.labelName = new System.Windows.Forms.Label();
			this.textName = new System.Windows.Forms.TextBox();
			this.buttonOK = new System.Windows.Forms.Button();
			this.buttonCancel = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// labelName
			// 
			this.labelName.Location = new System.Drawing.Point(8, 12);
			this.labelName.Name = "labelName";
			this.labelName.Size = new System.Drawing.Size(64, 20);
			this.labelName.Text = "Chat name";
			// 
			// textName
			// 
			this.textName.Location = new System.Drawing.Point(80, 8);
			this.textName.MaxLength = CONSTANTS.MAXCHATNAME;
			this.textName.Name = "textName";
			this.textName.Size = new System.Drawing.Size(160, 20);
			this.textName.TabIndex = 0;
			// 
			// buttonOK
			// 
			this.buttonOK.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.buttonOK.Location = new System.Drawing.Point(80, 40);
			this.buttonOK.Name = "buttonOK";
			this.buttonOK.TabIndex = 1;
			this.buttonOK.Text = "OK";
			// 
			// buttonCancel
			// 
			this.buttonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.buttonCancel.Location = new System.Drawing.Point(164, 40);
			this.buttonCancel.Name = "buttonCancel";
			this.buttonCancel.TabIndex = 2;
			this.buttonCancel.Text = "Cancel";
			// 
			// ChatCreate
			// 
			this.AcceptButton = this.buttonOK;
			this.CancelButton = this.buttonCancel;
			this.ClientSize = new System.Drawing.Size(250, 72);
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
																		  this.labelName, this.textName, this.buttonOK, this.buttonCancel});
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "ChatCreate";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Create Chat";
			this.ResumeLayout(false);
		}
		#endregion
	}
}
