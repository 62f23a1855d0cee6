using System.Windows.Forms;

namespace GarroRix
{
	/// <summary>
	/// Lets the user pick one of the ports a connection offers. The caller fills lstPorts and reads its selected
	/// item after OK; Cancel closes with DialogResult.Cancel.
	/// </summary>
	public class PortSelectForm : Form
	{
		public ListView lstPorts;
		private Button btnOK;
		private Button btnCancel;

		public PortSelectForm()
		{
			lstPorts = new ListView { Dock = DockStyle.Fill, View = View.List, MultiSelect = false, HideSelection = false };
			btnOK = new Button { Text = "OK", DialogResult = DialogResult.OK, Dock = DockStyle.Right };
			btnCancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Dock = DockStyle.Right };
			Panel buttons = new Panel { Dock = DockStyle.Bottom, Height = 30 };
			buttons.Controls.Add(btnOK);
			buttons.Controls.Add(btnCancel);
			Controls.Add(lstPorts);
			Controls.Add(buttons);
			// a double-click picks the port like OK
			lstPorts.DoubleClick += (s, e) => { if (lstPorts.SelectedItems.Count > 0) DialogResult = DialogResult.OK; };
			Text = "Select Port";
			ClientSize = new System.Drawing.Size(300, 200);
			StartPosition = FormStartPosition.CenterParent;
			AcceptButton = btnOK;
			CancelButton = btnCancel;
			MaximizeBox = false;
			MinimizeBox = false;
			ShowInTaskbar = false;
		}
	}
}
