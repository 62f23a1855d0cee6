using System.Windows.Forms;

namespace GarroRix
{
	/// <summary>
	/// Asks for the licence key. VolumeSerialKey.CheckKey puts the volume serial into txtKey and stores what the user
	/// leaves there after OK; Cancel closes with DialogResult.Cancel.
	/// </summary>
	public class VolumeSerialKeyForm : Form
	{
		public TextBox txtKey;
		private Label lblKey;
		private Button btnOK;
		private Button btnCancel;

		public VolumeSerialKeyForm()
		{
			lblKey = new Label { Text = "Send the text below to obtain your key, then enter the key:", AutoSize = true, Location = new System.Drawing.Point(12, 12) };
			txtKey = new TextBox { Location = new System.Drawing.Point(12, 36), Width = 320 };
			btnOK = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new System.Drawing.Point(176, 70) };
			btnCancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new System.Drawing.Point(257, 70) };
			Controls.AddRange(new Control[] { lblKey, txtKey, btnOK, btnCancel });
			Text = "Licence Key";
			ClientSize = new System.Drawing.Size(344, 105);
			FormBorderStyle = FormBorderStyle.FixedDialog;
			StartPosition = FormStartPosition.CenterScreen;
			AcceptButton = btnOK;
			CancelButton = btnCancel;
			MaximizeBox = false;
			MinimizeBox = false;
		}
	}
}
