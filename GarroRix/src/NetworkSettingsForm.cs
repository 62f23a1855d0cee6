/*
 * Edits the address and access-range settings held in a MachineFinderRecord and sends them to the
 * device as one assignment packet. The constructor copies the record into the controls.
 * btnSuggest_Click can fill in a free address on the adapter the device was found through.
 * btnOK_Click parses and checks every field, writes them back into the same record, asks for
 * confirmation and then sends rec.GetAssignment() by broadcast or multicast over the socket it was
 * given. The record object is shared with the caller, so edits made here are visible there.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net.Sockets;
using System.Net;
using System.Text;
using System.Windows.Forms;
using LEAL;
using System.Runtime.InteropServices;

namespace GarroRix
{
    /// <summary>
    /// Modal dialog whose result is OK only after a packet has been handed to the socket, and
    /// Cancel when there is no socket.
    /// </summary>
    public class NetworkSettingsForm : System.Windows.Forms.Form
    {
        ConnectForm parentForm;
        /// <summary>
        /// Record being edited in place; btnOK_Click overwrites its fields before sending.
        /// </summary>
        MachineFinderRecord rec;
        /// <summary>
        /// Socket used for the send; when it is null, OK closes the dialog with Cancel and nothing
        /// is checked or sent.
        /// </summary>
        Socket socket;
        /// <summary>
        /// Local adapters, used for the same-address and same-subnet checks and, through
        /// rec.interfaceIndex, by the address suggestion.
        /// </summary>
        List<NetworkAdapter> adapters;
        IPAddress multicastIP;
        /// <summary>
        /// Used only when the socket does not have broadcast enabled; if it is null, no packet is
        /// sent on that path.
        /// </summary>
        int? multicastPort;
        /// <summary>
        /// Asks the OS to resolve a MAC for dest; btnSuggest_Click treats a return of 0 as proof
        /// that the address is already in use.
        /// </summary>
        [DllImport("Iphlpapi.dll")]
        static extern int SendARP(uint dest, uint host, ref Int64 mac, ref int len);

        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Button btnOK;
        private System.Windows.Forms.Button btnCancel;
        private System.Windows.Forms.TabControl tabControl1;
        private System.Windows.Forms.TabPage tabPageAddress;
        private System.Windows.Forms.TabPage tabPageSecurity;
        private System.Windows.Forms.Button btnSuggest;
        private System.Windows.Forms.Label lblGateway;
        private System.Windows.Forms.TextBox txtGateway;
        private System.Windows.Forms.Label lblSubnet;
        private System.Windows.Forms.TextBox txtSubnet;
        private System.Windows.Forms.Label lblIP;
        private System.Windows.Forms.TextBox txtIP;
        private System.Windows.Forms.RadioButton rbManual;
        private System.Windows.Forms.RadioButton rbDHCP;
        private System.Windows.Forms.GroupBox groupBoxWhoCanConnect;
        private System.Windows.Forms.TextBox txtConnectLow;
        private System.Windows.Forms.Label lblSettingsFor;
        private System.Windows.Forms.Label lblCurrentIP;
        private System.Windows.Forms.GroupBox groupBoxWhoCanControl;
        private System.Windows.Forms.Label lblTo2;
        private System.Windows.Forms.TextBox txtControlHigh;
        private System.Windows.Forms.TextBox txtControlLow;
        private System.Windows.Forms.Label lblTo1;
        private System.Windows.Forms.TextBox txtConnectHigh;
        private System.Windows.Forms.TableLayoutPanel tableLayoutPanelMain;
        private System.Windows.Forms.TableLayoutPanel tableLayoutPaneltabAddress;
        private System.Windows.Forms.TableLayoutPanel tableLayoutPanelSecurity;
        private System.Windows.Forms.TableLayoutPanel tableLayoutPanelWhoCanConnect;
        private System.Windows.Forms.TableLayoutPanel tableLayoutWhoCanControl;
        private System.Windows.Forms.TableLayoutPanel tableLayoutPanelButtons;
        private System.Windows.Forms.TableLayoutPanel tableLayoutPanelSettingForCurrentIP;


        /// <summary>
        /// Optional arguments that are null fall back to the values held by the parent ConnectForm,
        /// so _parentForm must be non-null even when all three are supplied.
        /// </summary>
        public NetworkSettingsForm(ConnectForm _parentForm, MachineFinderRecord _rec, Socket socket, List<NetworkAdapter> networkAdapters = null, IPAddress multicastIP = null, int? multicastPort = null)
        {
            InitializeComponent();
            LEALFunctions.FixDialogFont(this);
            parentForm = _parentForm;
            rec = _rec;
            this.socket = socket;
            adapters = networkAdapters ?? parentForm.adapters;
            this.multicastIP = multicastIP ?? parentForm.multicastIP;
            this.multicastPort = multicastPort ?? parentForm.multicastPort;
            // Localized strings replace the designer text only after InitializeComponent has
            // created the controls.
            if (Localizer.UseLocalCulture)
            {
                Text = Localizer.GetLocalizedUIString("cnx_btnConfigure");
                lblSettingsFor.Text = Localizer.GetLocalizedUIString("netset_lblSettingsFor");
                lblTo1.Text = lblTo2.Text = Localizer.GetLocalizedUIString("netset_lblTo");
                lblIP.Text = Localizer.GetLocalizedUIString("netset_lblIP");
                lblSubnet.Text = Localizer.GetLocalizedUIString("netset_lblSubnet");
                lblGateway.Text = Localizer.GetLocalizedUIString("netset_lblGateway");
                btnOK.Text = Localizer.GetLocalizedUIString("msg_OK");
                btnCancel.Text = Localizer.GetLocalizedUIString("msg_Cancel");
                btnSuggest.Text = Localizer.GetLocalizedUIString("netset_btnSuggest");
                rbDHCP.Text = Localizer.GetLocalizedUIString("netset_rbDHCP");
                rbManual.Text = Localizer.GetLocalizedUIString("netset_rbManual");
                tabPageAddress.Text = Localizer.GetLocalizedUIString("netset_tabPage1");
                tabPageSecurity.Text = Localizer.GetLocalizedUIString("netset_tabPage2");
                groupBoxWhoCanConnect.Text = Localizer.GetLocalizedUIString("netset_groupBox1");
                groupBoxWhoCanControl.Text = Localizer.GetLocalizedUIString("netset_groupBox2");
            }
            lblCurrentIP.Text = rec.ip.ToString();
            // The designer starts with rbManual checked, so checking rbDHCP fires
            // rbDHCP_CheckedChanged and greys out the fixed-address fields; in DHCP mode they stay
            // empty.
            if (rec.dhcp) rbDHCP.Checked = true;
            if (!rec.dhcp)
            {
                txtIP.Text = rec.ip.ToString();
                txtSubnet.Text = rec.subnetMask.ToString();
                txtGateway.Text = rec.gateway.ToString();
            }
            txtConnectLow.Text = rec.hostLow.ToString();
            txtConnectHigh.Text = rec.hostHigh.ToString();
            txtControlLow.Text = rec.controlLow.ToString();
            txtControlHigh.Text = rec.controlHigh.ToString();
            // The security tab is removed from view, but its text boxes still hold the record's
            // ranges, so btnOK_Click parses them and writes them back unchanged.
            tabControl1.TabPages.Remove(tabPageSecurity);
        }

        /// <summary>
        /// Wired to both radio buttons, so it runs on every switch and keys everything off
        /// rbManual.
        /// </summary>
        private void rbDHCP_CheckedChanged(object sender, System.EventArgs e)
        {
            txtIP.Enabled = rbManual.Checked;
            txtSubnet.Enabled = rbManual.Checked;
            txtGateway.Enabled = rbManual.Checked;
            lblIP.Enabled = rbManual.Checked;
            lblSubnet.Enabled = rbManual.Checked;
            lblGateway.Enabled = rbManual.Checked;
        }

        /// <summary>
        /// Any parse failure, for example "192.168.1" in a range box, throws into the catch below,
        /// which shows the message and leaves the dialog open.
        /// </summary>
        private void btnOK_Click(object sender, System.EventArgs e)
        {
            if (socket == null)
            {
                DialogResult = System.Windows.Forms.DialogResult.Cancel;
                return;
            }
            try
            {
                // Each address becomes a uint whose bytes stay in network order. The mask tests
                // below are bitwise, so byte order does not affect them; only the range checks
                // convert to host order.
                UInt32 hostLow = BitConverter.ToUInt32(IPAddress.Parse(txtConnectLow.Text).GetAddressBytes(), 0);
                UInt32 hostHigh = BitConverter.ToUInt32(IPAddress.Parse(txtConnectHigh.Text).GetAddressBytes(), 0);
                UInt32 controlLow = BitConverter.ToUInt32(IPAddress.Parse(txtControlLow.Text).GetAddressBytes(), 0);
                UInt32 controlHigh = BitConverter.ToUInt32(IPAddress.Parse(txtControlHigh.Text).GetAddressBytes(), 0);
                if (rbDHCP.Checked)
                {
                    rec.dhcp = true;
                }
                else
                {
                    UInt32 ip = BitConverter.ToUInt32(IPAddress.Parse(txtIP.Text).GetAddressBytes(), 0);
                    UInt32 subnet = BitConverter.ToUInt32(IPAddress.Parse(txtSubnet.Text).GetAddressBytes(), 0);
                    UInt32 gateway = BitConverter.ToUInt32(IPAddress.Parse(txtGateway.Text).GetAddressBytes(), 0);
                    if (ip == 0 || ((UInt32)IPAddress.NetworkToHostOrder((int)ip) >= 3758096384))
                    {
                        MessageBox.Show(Localizer.GetLocalizedUIString("enet_invalidIP"), Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                        return;
                    }
                    // A mask of all zeros or all ones leaves no usable host part and is refused.
                    if (subnet == 0 || subnet == UInt32.MaxValue)
                    {
                        MessageBox.Show(Localizer.GetLocalizedUIString("enet_invalidSubnet"), Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                        return;
                    }
                    if (gateway == 0 || ((UInt32)IPAddress.NetworkToHostOrder((int)gateway) >= 3758096384))
                    {
                        MessageBox.Show(Localizer.GetLocalizedUIString("enet_invalidGateway"), Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                        return;
                    }
                    if ((ip & ~subnet) == 0)
                    {
                        MessageBox.Show(Localizer.GetLocalizedUIString("enet_firstIP"), Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                        return;
                    }
                    if ((ip & ~subnet) == (UInt32.MaxValue & ~subnet))
                    {
                        MessageBox.Show(Localizer.GetLocalizedUIString("enet_lastIP"), Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                        return;
                    }
                    // Refuses an address equal to one of this PC's own adapter addresses, compared
                    // as dotted strings.
                    for (int i = 0; i < adapters.Count; i++)
                    {
                        if (new IPAddress(BitConverter.GetBytes(ip)).ToString() == adapters[i].adapterIP)
                        {
                            MessageBox.Show(Localizer.GetLocalizedUIString("enet_sameIP"), Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                            return;
                        }
                    }
                    bool differentsubnet = false;
                    // differentsubnet becomes true as soon as one adapter's network part equals
                    // the new address's network part under that adapter's mask. If it stays false,
                    // the user must confirm with Yes or nothing is saved.
                    for (int i = 0; i < adapters.Count; i++)
                    {
                        if ((BitConverter.ToUInt32(IPAddress.Parse(adapters[i].adapterIP).GetAddressBytes(), 0) & BitConverter.ToUInt32(IPAddress.Parse(adapters[i].adapterSubnet).GetAddressBytes(), 0)) == (ip & BitConverter.ToUInt32(IPAddress.Parse(adapters[i].adapterSubnet).GetAddressBytes(), 0)))
                        {
                            differentsubnet = true;
                            break;
                        }
                    }
                    if (differentsubnet == false)
                    {
                        if (MessageBox.Show(Localizer.GetLocalizedUIString("enet_differentSubnet"), Application.ProductName, MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation) != DialogResult.Yes)
                            return;
                    }
                    rec.dhcp = false;
                    rec.ip = new IPAddress(BitConverter.GetBytes(ip));
                    rec.subnetMask = new IPAddress(BitConverter.GetBytes(subnet));
                    rec.gateway = new IPAddress(BitConverter.GetBytes(gateway));
                }
                // The range fields are written in both DHCP and fixed mode.
                rec.hostLow = new IPAddress(BitConverter.GetBytes(hostLow));
                rec.hostHigh = new IPAddress(BitConverter.GetBytes(hostHigh));
                rec.controlLow = new IPAddress(BitConverter.GetBytes(controlLow));
                rec.controlHigh = new IPAddress(BitConverter.GetBytes(controlHigh));
                // The config and admin ranges are not edited separately; they always receive the
                // control range.
                rec.configLow = new IPAddress(BitConverter.GetBytes(controlLow));
                rec.configHigh = new IPAddress(BitConverter.GetBytes(controlHigh));
                rec.adminLow = new IPAddress(BitConverter.GetBytes(controlLow));
                rec.adminHigh = new IPAddress(BitConverter.GetBytes(controlHigh));

                // Answering No leaves the dialog open and sends nothing.
                if (MessageBox.Show(Localizer.GetLocalizedUIString("enet_needReset"), Application.ProductName, MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation) != DialogResult.Yes)
                    return;
                if (socket.EnableBroadcast)
                {
                    IPEndPoint rp = new IPEndPoint(IPAddress.Broadcast, 4320);
                    socket.SendTo(rec.GetAssignment(), rp);
                }
                else
                {
                    if (multicastPort != null)
                    {
                        IPEndPoint MultSender = new IPEndPoint(multicastIP, multicastPort.Value);
                        byte[] asgnmt = rec.GetAssignment();
                        socket.SendTo(asgnmt, 0, asgnmt.Length, SocketFlags.None, MultSender);
                    }
                    else
                    {
                        DialogResult = System.Windows.Forms.DialogResult.Cancel;
                        return;
                    }
                }
                DialogResult = System.Windows.Forms.DialogResult.OK;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            }
        }

        /// <summary>
        /// Picks a random host on the device's adapter subnet and uses ARP to skip addresses that
        /// answer. rec.interfaceIndex must be a valid index into adapters.
        /// </summary>
        private void btnSuggest_Click(object sender, System.EventArgs e)
        {
            uint ip; int count = 0;
            bool idle = false;
            // Despite its name, mask holds the adapter's own address; mask & subnetmask is the
            // network part that every candidate keeps.
            uint subnetmask = BitConverter.ToUInt32(IPAddress.Parse(adapters[rec.interfaceIndex].adapterSubnet).GetAddressBytes(), 0);
            uint mask = BitConverter.ToUInt32(IPAddress.Parse(adapters[rec.interfaceIndex].adapterIP).GetAddressBytes(), 0);
            Random random = new Random();
            do
            {
                idle = true;
                ip = (uint)random.Next();
                ip &= ~subnetmask;
                ip |= (mask & subnetmask);
                // continue in a do-while jumps to the loop condition, so skipped candidates still
                // use up an attempt. The adapter's own address and the first and last host are
                // never offered.
                if (ip == mask) continue;
                if ((ip & ~subnetmask) == 0) continue;
                if ((ip & ~subnetmask) == (UInt32.MaxValue & ~subnetmask)) continue;
                idle = false;
                Int64 macinfo = 0;
                int len = 6;

                int res = SendARP(BitConverter.ToUInt32((new IPAddress(BitConverter.GetBytes(ip)).GetAddressBytes()), 0), 0, ref macinfo, ref len);
                if (res == 0)
                {
                    idle = true;
                }
            } while (idle && count++ < 10);
            // If every candidate was skipped or answered ARP, the form is left unchanged.
            if (idle) return;
            // Checking rbManual enables the address fields through rbDHCP_CheckedChanged before
            // they are filled.
            rbManual.Checked = true;
            txtIP.Text = new IPAddress(BitConverter.GetBytes(ip)).ToString();
            // Subnet and gateway are copied as strings from the adapter, so they match the PC's
            // own settings.
            txtSubnet.Text = adapters[rec.interfaceIndex].adapterSubnet;
            txtGateway.Text = adapters[rec.interfaceIndex].adapterGateway;
            txtIP.SelectAll();
            txtIP.Focus();
        }

        /// <summary>
        /// Disposes the designer components container along with the form.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout: control text and placement come from the form's resources. Cancel
        /// closes through its DialogResult, while OK closes only when btnOK_Click sets
        /// DialogResult.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(NetworkSettingsForm));
            this.btnOK = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.tabControl1 = new System.Windows.Forms.TabControl();
            this.tabPageAddress = new System.Windows.Forms.TabPage();
            this.tableLayoutPaneltabAddress = new System.Windows.Forms.TableLayoutPanel();
            this.rbDHCP = new System.Windows.Forms.RadioButton();
            this.rbManual = new System.Windows.Forms.RadioButton();
            this.lblIP = new System.Windows.Forms.Label();
            this.txtIP = new System.Windows.Forms.TextBox();
            this.lblSubnet = new System.Windows.Forms.Label();
            this.txtSubnet = new System.Windows.Forms.TextBox();
            this.lblGateway = new System.Windows.Forms.Label();
            this.txtGateway = new System.Windows.Forms.TextBox();
            this.tabPageSecurity = new System.Windows.Forms.TabPage();
            this.tableLayoutPanelSecurity = new System.Windows.Forms.TableLayoutPanel();
            this.groupBoxWhoCanConnect = new System.Windows.Forms.GroupBox();
            this.tableLayoutPanelWhoCanConnect = new System.Windows.Forms.TableLayoutPanel();
            this.txtConnectLow = new System.Windows.Forms.TextBox();
            this.txtConnectHigh = new System.Windows.Forms.TextBox();
            this.lblTo1 = new System.Windows.Forms.Label();
            this.groupBoxWhoCanControl = new System.Windows.Forms.GroupBox();
            this.tableLayoutWhoCanControl = new System.Windows.Forms.TableLayoutPanel();
            this.txtControlLow = new System.Windows.Forms.TextBox();
            this.txtControlHigh = new System.Windows.Forms.TextBox();
            this.lblTo2 = new System.Windows.Forms.Label();
            this.btnSuggest = new System.Windows.Forms.Button();
            this.lblSettingsFor = new System.Windows.Forms.Label();
            this.lblCurrentIP = new System.Windows.Forms.Label();
            this.tableLayoutPanelMain = new System.Windows.Forms.TableLayoutPanel();
            this.tableLayoutPanelSettingForCurrentIP = new System.Windows.Forms.TableLayoutPanel();
            this.tableLayoutPanelButtons = new System.Windows.Forms.TableLayoutPanel();
            this.tabControl1.SuspendLayout();
            this.tabPageAddress.SuspendLayout();
            this.tableLayoutPaneltabAddress.SuspendLayout();
            this.tabPageSecurity.SuspendLayout();
            this.tableLayoutPanelSecurity.SuspendLayout();
            this.groupBoxWhoCanConnect.SuspendLayout();
            this.tableLayoutPanelWhoCanConnect.SuspendLayout();
            this.groupBoxWhoCanControl.SuspendLayout();
            this.tableLayoutWhoCanControl.SuspendLayout();
            this.tableLayoutPanelMain.SuspendLayout();
            this.tableLayoutPanelSettingForCurrentIP.SuspendLayout();
            this.tableLayoutPanelButtons.SuspendLayout();
            this.SuspendLayout();
            // 
            // btnOK
            // 
            resources.ApplyResources(this.btnOK, "btnOK");
            this.btnOK.Name = "btnOK";
            this.btnOK.UseVisualStyleBackColor = true;
            this.btnOK.Click += new System.EventHandler(this.btnOK_Click);
            // 
            // btnCancel
            // 
            resources.ApplyResources(this.btnCancel, "btnCancel");
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            // 
            // tabControl1
            // 
            this.tableLayoutPanelMain.SetColumnSpan(this.tabControl1, 2);
            this.tabControl1.Controls.Add(this.tabPageAddress);
            this.tabControl1.Controls.Add(this.tabPageSecurity);
            resources.ApplyResources(this.tabControl1, "tabControl1");
            this.tabControl1.Name = "tabControl1";
            this.tabControl1.SelectedIndex = 0;
            // 
            // tabPageAddress
            // 
            resources.ApplyResources(this.tabPageAddress, "tabPageAddress");
            this.tabPageAddress.Controls.Add(this.tableLayoutPaneltabAddress);
            this.tabPageAddress.Name = "tabPageAddress";
            this.tabPageAddress.UseVisualStyleBackColor = true;
            // 
            // tableLayoutPaneltabAddress
            // 
            resources.ApplyResources(this.tableLayoutPaneltabAddress, "tableLayoutPaneltabAddress");
            this.tableLayoutPaneltabAddress.Controls.Add(this.rbDHCP, 0, 0);
            this.tableLayoutPaneltabAddress.Controls.Add(this.rbManual, 0, 1);
            this.tableLayoutPaneltabAddress.Controls.Add(this.lblIP, 0, 2);
            this.tableLayoutPaneltabAddress.Controls.Add(this.txtIP, 1, 2);
            this.tableLayoutPaneltabAddress.Controls.Add(this.lblSubnet, 0, 3);
            this.tableLayoutPaneltabAddress.Controls.Add(this.txtSubnet, 1, 3);
            this.tableLayoutPaneltabAddress.Controls.Add(this.lblGateway, 0, 4);
            this.tableLayoutPaneltabAddress.Controls.Add(this.txtGateway, 1, 4);
            this.tableLayoutPaneltabAddress.Name = "tableLayoutPaneltabAddress";
            // 
            // rbDHCP
            // 
            resources.ApplyResources(this.rbDHCP, "rbDHCP");
            this.rbDHCP.AutoEllipsis = true;
            this.tableLayoutPaneltabAddress.SetColumnSpan(this.rbDHCP, 2);
            this.rbDHCP.Name = "rbDHCP";
            this.rbDHCP.UseVisualStyleBackColor = true;
            this.rbDHCP.CheckedChanged += new System.EventHandler(this.rbDHCP_CheckedChanged);
            // 
            // rbManual
            // 
            resources.ApplyResources(this.rbManual, "rbManual");
            this.rbManual.AutoEllipsis = true;
            this.rbManual.Checked = true;
            this.tableLayoutPaneltabAddress.SetColumnSpan(this.rbManual, 2);
            this.rbManual.Name = "rbManual";
            this.rbManual.TabStop = true;
            this.rbManual.UseVisualStyleBackColor = true;
            this.rbManual.CheckedChanged += new System.EventHandler(this.rbDHCP_CheckedChanged);
            // 
            // lblIP
            // 
            resources.ApplyResources(this.lblIP, "lblIP");
            this.lblIP.AutoEllipsis = true;
            this.lblIP.Name = "lblIP";
            // 
            // txtIP
            // 
            resources.ApplyResources(this.txtIP, "txtIP");
            this.txtIP.Name = "txtIP";
            // 
            // lblSubnet
            // 
            resources.ApplyResources(this.lblSubnet, "lblSubnet");
            this.lblSubnet.AutoEllipsis = true;
            this.lblSubnet.Name = "lblSubnet";
            // 
            // txtSubnet
            // 
            resources.ApplyResources(this.txtSubnet, "txtSubnet");
            this.txtSubnet.Name = "txtSubnet";
            // 
            // lblGateway
            // 
            resources.ApplyResources(this.lblGateway, "lblGateway");
            this.lblGateway.AutoEllipsis = true;
            this.lblGateway.Name = "lblGateway";
            // 
            // txtGateway
            // 
            resources.ApplyResources(this.txtGateway, "txtGateway");
            this.txtGateway.Name = "txtGateway";
            // 
            // tabPageSecurity
            // 
            resources.ApplyResources(this.tabPageSecurity, "tabPageSecurity");
            this.tabPageSecurity.Controls.Add(this.tableLayoutPanelSecurity);
            this.tabPageSecurity.Name = "tabPageSecurity";
            this.tabPageSecurity.UseVisualStyleBackColor = true;
            // 
            // tableLayoutPanelSecurity
            // 
            resources.ApplyResources(this.tableLayoutPanelSecurity, "tableLayoutPanelSecurity");
            this.tableLayoutPanelSecurity.Controls.Add(this.groupBoxWhoCanConnect, 0, 0);
            this.tableLayoutPanelSecurity.Controls.Add(this.groupBoxWhoCanControl, 0, 1);
            this.tableLayoutPanelSecurity.Name = "tableLayoutPanelSecurity";
            // 
            // groupBoxWhoCanConnect
            // 
            resources.ApplyResources(this.groupBoxWhoCanConnect, "groupBoxWhoCanConnect");
            this.groupBoxWhoCanConnect.Controls.Add(this.tableLayoutPanelWhoCanConnect);
            this.groupBoxWhoCanConnect.Name = "groupBoxWhoCanConnect";
            this.groupBoxWhoCanConnect.TabStop = false;
            // 
            // tableLayoutPanelWhoCanConnect
            // 
            resources.ApplyResources(this.tableLayoutPanelWhoCanConnect, "tableLayoutPanelWhoCanConnect");
            this.tableLayoutPanelWhoCanConnect.Controls.Add(this.txtConnectLow, 0, 0);
            this.tableLayoutPanelWhoCanConnect.Controls.Add(this.txtConnectHigh, 2, 0);
            this.tableLayoutPanelWhoCanConnect.Controls.Add(this.lblTo1, 1, 0);
            this.tableLayoutPanelWhoCanConnect.Name = "tableLayoutPanelWhoCanConnect";
            // 
            // txtConnectLow
            // 
            resources.ApplyResources(this.txtConnectLow, "txtConnectLow");
            this.txtConnectLow.Name = "txtConnectLow";
            // 
            // txtConnectHigh
            // 
            resources.ApplyResources(this.txtConnectHigh, "txtConnectHigh");
            this.txtConnectHigh.Name = "txtConnectHigh";
            // 
            // lblTo1
            // 
            resources.ApplyResources(this.lblTo1, "lblTo1");
            this.lblTo1.AutoEllipsis = true;
            this.lblTo1.Name = "lblTo1";
            // 
            // groupBoxWhoCanControl
            // 
            resources.ApplyResources(this.groupBoxWhoCanControl, "groupBoxWhoCanControl");
            this.groupBoxWhoCanControl.Controls.Add(this.tableLayoutWhoCanControl);
            this.groupBoxWhoCanControl.Name = "groupBoxWhoCanControl";
            this.groupBoxWhoCanControl.TabStop = false;
            // 
            // tableLayoutWhoCanControl
            // 
            resources.ApplyResources(this.tableLayoutWhoCanControl, "tableLayoutWhoCanControl");
            this.tableLayoutWhoCanControl.Controls.Add(this.txtControlLow, 0, 0);
            this.tableLayoutWhoCanControl.Controls.Add(this.txtControlHigh, 2, 0);
            this.tableLayoutWhoCanControl.Controls.Add(this.lblTo2, 1, 0);
            this.tableLayoutWhoCanControl.Name = "tableLayoutWhoCanControl";
            // 
            // txtControlLow
            // 
            resources.ApplyResources(this.txtControlLow, "txtControlLow");
            this.txtControlLow.Name = "txtControlLow";
            // 
            // txtControlHigh
            // 
            resources.ApplyResources(this.txtControlHigh, "txtControlHigh");
            this.txtControlHigh.Name = "txtControlHigh";
            // 
            // lblTo2
            // 
            resources.ApplyResources(this.lblTo2, "lblTo2");
            this.lblTo2.AutoEllipsis = true;
            this.lblTo2.Name = "lblTo2";
            // 
            // btnSuggest
            // 
            resources.ApplyResources(this.btnSuggest, "btnSuggest");
            this.btnSuggest.AutoEllipsis = true;
            this.btnSuggest.Name = "btnSuggest";
            this.btnSuggest.UseVisualStyleBackColor = true;
            this.btnSuggest.Click += new System.EventHandler(this.btnSuggest_Click);
            // 
            // lblSettingsFor
            // 
            resources.ApplyResources(this.lblSettingsFor, "lblSettingsFor");
            this.lblSettingsFor.AutoEllipsis = true;
            this.lblSettingsFor.Name = "lblSettingsFor";
            // 
            // lblCurrentIP
            // 
            resources.ApplyResources(this.lblCurrentIP, "lblCurrentIP");
            this.lblCurrentIP.AutoEllipsis = true;
            this.lblCurrentIP.Name = "lblCurrentIP";
            // 
            // tableLayoutPanelMain
            // 
            resources.ApplyResources(this.tableLayoutPanelMain, "tableLayoutPanelMain");
            this.tableLayoutPanelMain.Controls.Add(this.tableLayoutPanelSettingForCurrentIP, 0, 0);
            this.tableLayoutPanelMain.Controls.Add(this.btnSuggest, 0, 1);
            this.tableLayoutPanelMain.Controls.Add(this.tabControl1, 0, 2);
            this.tableLayoutPanelMain.Controls.Add(this.tableLayoutPanelButtons, 1, 3);
            this.tableLayoutPanelMain.Name = "tableLayoutPanelMain";
            // 
            // tableLayoutPanelSettingForCurrentIP
            // 
            resources.ApplyResources(this.tableLayoutPanelSettingForCurrentIP, "tableLayoutPanelSettingForCurrentIP");
            this.tableLayoutPanelMain.SetColumnSpan(this.tableLayoutPanelSettingForCurrentIP, 2);
            this.tableLayoutPanelSettingForCurrentIP.Controls.Add(this.lblSettingsFor, 0, 0);
            this.tableLayoutPanelSettingForCurrentIP.Controls.Add(this.lblCurrentIP, 1, 0);
            this.tableLayoutPanelSettingForCurrentIP.Name = "tableLayoutPanelSettingForCurrentIP";
            // 
            // tableLayoutPanelButtons
            // 
            resources.ApplyResources(this.tableLayoutPanelButtons, "tableLayoutPanelButtons");
            this.tableLayoutPanelButtons.Controls.Add(this.btnOK, 0, 0);
            this.tableLayoutPanelButtons.Controls.Add(this.btnCancel, 1, 0);
            this.tableLayoutPanelButtons.Name = "tableLayoutPanelButtons";
            // 
            // NetworkSettingsForm
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Inherit;
            resources.ApplyResources(this, "$this");
            this.Controls.Add(this.tableLayoutPanelMain);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "NetworkSettingsForm";
            this.ShowInTaskbar = false;
            this.tabControl1.ResumeLayout(false);
            this.tabPageAddress.ResumeLayout(false);
            this.tabPageAddress.PerformLayout();
            this.tableLayoutPaneltabAddress.ResumeLayout(false);
            this.tableLayoutPaneltabAddress.PerformLayout();
            this.tabPageSecurity.ResumeLayout(false);
            this.tabPageSecurity.PerformLayout();
            this.tableLayoutPanelSecurity.ResumeLayout(false);
            this.tableLayoutPanelSecurity.PerformLayout();
            this.groupBoxWhoCanConnect.ResumeLayout(false);
            this.groupBoxWhoCanConnect.PerformLayout();
            this.tableLayoutPanelWhoCanConnect.ResumeLayout(false);
            this.tableLayoutPanelWhoCanConnect.PerformLayout();
            this.groupBoxWhoCanControl.ResumeLayout(false);
            this.groupBoxWhoCanControl.PerformLayout();
            this.tableLayoutWhoCanControl.ResumeLayout(false);
            this.tableLayoutWhoCanControl.PerformLayout();
            this.tableLayoutPanelMain.ResumeLayout(false);
            this.tableLayoutPanelMain.PerformLayout();
            this.tableLayoutPanelSettingForCurrentIP.ResumeLayout(false);
            this.tableLayoutPanelSettingForCurrentIP.PerformLayout();
            this.tableLayoutPanelButtons.ResumeLayout(false);
            this.tableLayoutPanelButtons.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
