/*
 * Runs a dialog that builds an LEAL_Connection over serial, Bluetooth, TCP or UDP. The
 * constructor restores earlier choices from a per-user registry key, fills the port lists and
 * starts discovery. FormClosing writes the choices back, but only when a connection was made.
 * Discovery fills theList from the local MachineFinder and, after a timer tick, from a remote
 * finder; selecting a row sends blink packets through the finder's per-adapter sockets.
 * cmdConnect_Click validates the choice on the UI thread, then ConnectThread opens the connection
 * on a worker thread and marshals success or the error back with Invoke.
 */
using System;
using System.IO;
using System.Drawing;
using System.Windows.Forms;
using System.Reflection;
using System.Diagnostics;
using System.Data;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Management;
using System.Runtime.InteropServices;
using System.Threading;
using System.Text;
using Microsoft.Win32;
using LEAL;
using LEALSerial;

namespace GarroRix
{
  public partial class ConnectForm : Form
  {
    /// <summary>
    /// Set by the constructor; when true the saved TCP/UDP choice is ignored and UDP is locked in.
    /// </summary>
    private bool isForcedUDP = false;
    /// <summary>
    /// When true, the Ctrl+Alt+Shift+F1 shortcut reveals only the hidden list columns, never the
    /// Advanced tab.
    /// </summary>
    private bool disableAdvanced = false;
    /// <summary>
    /// Both flags are only passed through to the TCP or UDP connection constructors in
    /// ConnectThread; serial connections don't receive them.
    /// </summary>
    private bool keepConnectionAlive = false;
    private bool autoReconnect = false;

    /// <summary>
    /// Owns one socket per network adapter, in the same order as adapters. RefreshAdapterList
    /// resizes it, blink and configure requests send through it, and FormClosing resets it.
    /// </summary>
    private MachineFinder machineFinder = null;
    private byte[] rs = null;

    /// <summary>
    /// Filled by RefreshAdapterList. Its order matters because MachineFinderRecord.interfaceIndex
    /// indexes both this list and machineFinder.Sockets.
    /// </summary>
    public List<NetworkAdapter> adapters = null;
    /// <summary>
    /// Kept so the Advanced tab and the MAC and adapter columns can be detached in the constructor
    /// and re-attached by the hidden shortcut in ConnectForm_KeyDown.
    /// </summary>
    private TabPage pageAdvanced = null;
    private ColumnHeader columnMAC = null;
    private ColumnHeader columnAdapter = null;
    private ColumnHeader columnAdapterIP = null;

    private bool showConfigButton = false;

    /// <summary>
    /// The first flag enables the running-process warning in RefreshAdapterList; the second makes
    /// that warning run at most once per form instance.
    /// </summary>
    private bool show_Cisco_msg = false;
    private bool have_already_shown_Cisco_msg = false;

    /// <summary>
    /// Both are reset by each Connect click and filled by SetAlternateIPAddress; ConnectThread
    /// passes them to the IP connection. Otherwise macAddress comes from the finder's record for
    /// the typed IP, or stays null.
    /// </summary>
    private byte[] macAddress = null;
    private bool useAlternateIP = false;

    /// <summary>
    /// Win32 IP helper call that sends an ARP request for dest. A return of 0 means a host
    /// answered, so SetAlternateIPAddress treats that address as taken.
    /// </summary>
    [DllImport("Iphlpapi.dll")]
    private static extern int SendARP(uint dest, uint host, ref Int64 mac, ref Int32 len);

    /// <summary>
    /// This constructor will instanitate ConnectDialog with the given options.
    /// </summary>
    /// <param name="options">Connection Dialog Options see: LEAL.ConnectOptions</param>
    public ConnectForm(ConnectOptions options)
        : this(options.Advanced, options.ShowConfigureButton,options.ShowCiscoMessage,options.IsForcedUDP,options.DisableAdvanced,options.CallerUseLocalCulture)
    {
        // Set after the chained constructor finishes, so both options are in place before any
        // connect attempt.
        keepConnectionAlive = options.KeepConnectionAlive;
        autoReconnect = options.AutoReconnect;
    }
    /// <summary>
    /// Target for blink packets when an adapter's socket has broadcast disabled; public so the
    /// caller can change the group or port.
    /// </summary>
    public IPAddress multicastIP = IPAddress.Parse("226.1.1.1");
    public int multicastPort = 4320;
    /// <summary>
    /// ForceProtocol clears rememberTcpUdp so a forced protocol isn't saved. SetAlternateIPAddress
    /// clears rememberIP so a generated alternate address isn't saved as ipAddress.
    /// </summary>
    private bool rememberTcpUdp = true;
    private bool rememberIP = true;

    /// <summary>
    /// FormClosing forces this to false when no connection was made, so only a successful dialog
    /// writes its settings. The value is also handed to the connection's
    /// SaveConnectPropertiesToRegistry.
    /// </summary>
    private bool SaveToRegistryFlag = true;
    public bool SaveToRegistry
    {
        get { return SaveToRegistryFlag; }
        set { SaveToRegistryFlag = value; }
    }

    /// <summary>
    /// Port name reported by the last successful connection; used to preselect a matching serial or
    /// Bluetooth entry and saved back on close.
    /// </summary>
    private string lastKnownGoodPort = String.Empty;

    /// <summary>
    /// Outputs for the caller. resultConnection is set only on the UI thread after Connect succeeds
    /// and is cleared by DropExistingConnection; resultMfRec follows the list selection.
    /// </summary>
    public LEAL.LEAL_Connection resultConnection = null;
    public MachineFinderRecord resultMfRec = null;

    /// <summary>
    /// Worker running ConnectThread; Stop, Cancel and closing the form abort it.
    /// </summary>
    private Thread connectThread = null;

    /// <summary>
    /// Both come from the registry and are used only by timer1_Tick to query the remote finder.
    /// </summary>
    string _txtRemoteMachUrl;
    bool _enableRemoteMachineFinder;

    //Set once the machine list has been pulled from the remote machine finder.
    //That list does not contain subnet masks or gateways.
    bool _usingRemoteMachFinder;

    #region Form Initialization
    /// <summary>
    /// Initialize form using default settings.
    /// </summary>
    public ConnectForm()
        : this(false, false, true, false, false, true)
    {
    }

    /// <summary>
    /// Initialize form using user parameters. 
    /// Overloaded constructor.
    /// </summary>
    public ConnectForm(bool advanced, bool showConfigureButton)
        : this(advanced, showConfigureButton, true, false, false, true)
    {
    }
    /// <summary>
    ///   Initialize form using user parameters.
    /// Overloaded constructor.
    /// </summary>
    /// <param name="callerUseLocalCulture">
    /// Use the "local" parameter in most cases, unless the caller is
    /// sure that the form will be on a Windows page that uses the local
    /// culture.
    /// </param>
    public ConnectForm(bool advanced, bool showConfigureButton, bool showCiscoMsg, bool isForcedUDP = false, bool disableAdvanced = false, bool callerUseLocalCulture = true)
    {
      InitializeComponent();

      LEALFunctions.FixDialogFont(this);

      show_Cisco_msg = showCiscoMsg;
      this.isForcedUDP = isForcedUDP;
      this.disableAdvanced = disableAdvanced;

      toolTip1.ToolTipTitle = Localizer.GetLocalizedUIString("msg_Help");
      // Control texts are replaced with localized strings only when both the caller and Localizer
      // allow the local culture; otherwise the designer's resource texts stay.
      if (callerUseLocalCulture && Localizer.UseLocalCulture)
      {
				// set text strings
        // ---------------------------
        this.Text = Localizer.GetLocalizedUIString("msg_createConnection");
        tabConnect.Text = Localizer.GetLocalizedUIString("cnx_tabConnect");
        tabAdvanced.Text = Localizer.GetLocalizedUIString("cnx_tabAdvanced");

        rbSerial.Text = Localizer.GetLocalizedUIString("cnx_rbSerial");
        rbBluetooth.Text = Localizer.GetLocalizedUIString("cnx_Bluetooth");
        rbEthernet.Text = Localizer.GetLocalizedUIString("cnx_rbEthernet");
        rbKnowIP.Text = Localizer.GetLocalizedUIString("cnx_rbKnowIP");
        rbDontKnowIP.Text = Localizer.GetLocalizedUIString("cnx_rbDontKnowIP");
        btnConfigure.Text = Localizer.GetLocalizedUIString("cnx_btnConfigure");
        btnRefreshList.Text = Localizer.GetLocalizedUIString("cnx_btnRefreshList");
        btnStop.Text = Localizer.GetLocalizedUIString("cnx_btnStop");
        cmdConnect.Text = Localizer.GetLocalizedUIString("cnx_cmdConnect");
        cmdCancel.Text = Localizer.GetLocalizedUIString("msg_Cancel");
        lblNotInList.Text = Localizer.GetLocalizedUIString("cnx_lblNotInList");

        columnHeader1.Text = Localizer.GetLocalizedUIString("cnx_columnHeader1");
        columnHeader2.Text = Localizer.GetLocalizedUIString("cnx_columnHeader2");
        columnHeader3.Text = Localizer.GetLocalizedUIString("cnx_columnHeader3");
        columnHeader4.Text = Localizer.GetLocalizedUIString("cnx_columnHeader4");

        hlpConnecting.Text = Localizer.GetLocalizedUIString("cnx_Trouble");
      }

      machineFinder = new MachineFinder();
      rs = new byte[1024];

			// add available com ports
			// -----------------------
			try
			{
				// Ports flagged Bluetooth go to the Bluetooth combo and the rest to the serial
				// combo. If listing fails, both stay empty, and rbSerial_CheckedChanged then hides
				// them and disables the Bluetooth choice.
				List<LEALSerial.LEAL_SerialConnection.SerialPortInfo> spInfo = LEAL_SerialConnection.GetSerialPortList();

				foreach (LEALSerial.LEAL_SerialConnection.SerialPortInfo i in spInfo)
				{
					if (i.Bluetooth)
						cbBluetooth.Items.Add(i);
					else
						cbSerialPort.Items.Add(i);
				}
			}
			catch
			{}

      // read registry values
      // --------------------
      RegistryKey rk = null;
      try
      {
        // All restores share one try block. If the key is absent, or any value read before the end
        // is missing, the cast throws and the remaining controls keep their designer defaults; for
        // example, a missing tbRetries also skips the COM port, protocol and saved-address
        // restores.
        rk = Registry.CurrentUser.OpenSubKey(@"Software\Zalberix Electric\WeldManager");

        comboIP.Text = (String)rk.GetValue("ipAddress");
        int rb_type = (int)rk.GetValue("connectionType");
        // Only 0 restores Serial. FormClosing stores 1 for both Ethernet and Bluetooth, so
        // Bluetooth comes back as Ethernet.
        if (rb_type == 0)
          rbSerial.Checked = true;
        else
          rbEthernet.Checked = true;

        // restore form dimensions
				Width = (int)rk.GetValue("connectFormWidth");
				Height = (int)rk.GetValue("connectFormHeight");

        // The registry holds the timeout in hundreds of milliseconds: a stored 10 becomes 1000
        // here, and FormClosing writes udTimeout.Value / 100 back. A result outside the control's
        // 100–10000 range throws and, like a missing value, ends the restore.
        udTimeout.Value = (Convert.ToInt32((int)rk.GetValue("tbTimeout")) * 100);
        udRetries.Value = Convert.ToInt32((int)rk.GetValue("tbRetries"));

        txtComPort.Text = (String)rk.GetValue("comPort");
        // A forced UDP setting overrides the saved protocol and locks both radio buttons.
        if (isForcedUDP)
        {
          rbUDP.Checked = true;
          rbUDP.Enabled = false;
          rbTCP.Enabled = false;
        }
        else
        {
          if ((int)rk.GetValue("rbTcp") != 0)
            rbTCP.Checked = true;
          else
            rbUDP.Checked = true;
        }

        // Reads LastConnection0 through numSavedMachines - 1, skipping missing entries. Entry 0 is
        // the address that was in the box at the last close, as written by FormClosing.
        udNumAddresses.Value = (int)rk.GetValue("numSavedMachines");
        for (int x = 0; x < udNumAddresses.Value; x++)
        {
          String addr = (String)rk.GetValue("LastConnection" + x.ToString());
          if (addr != null)
            comboIP.Items.Add(addr);
        }

        lastKnownGoodPort = (String)rk.GetValue("lastKnownGoodPort");

        // Nested tries let the multicast and remote-finder flags fall back to false on their own,
        // without ending the outer restore.
        try
        {
            chkUseMulticast.Checked = Convert.ToBoolean((int)rk.GetValue("useMulticast"));
        }
        catch
        {
            chkUseMulticast.Checked = false;
        }

        _txtRemoteMachUrl      = (String) rk.GetValue("remoteMachineFinderURL");
        try
        {
            _enableRemoteMachineFinder = Convert.ToBoolean((int)rk.GetValue("enableRemMachineFinder"));
        }
        catch
        {
            _enableRemoteMachineFinder = false;
        }


        rk.Close();
      }
			catch( Exception )
			{
			}
      finally
      {
        if (rk != null) rk.Close();
      }
         

			if( cbSerialPort.Items.Count > 0 )
        cbSerialPort.SelectedIndex = 0;

      if( cbBluetooth.Items.Count > 0 )
        cbBluetooth.SelectedIndex = 0;

			// try to find port that matches 'lastKnownGoodPort'
			// ---------------------------------------------
			if( lastKnownGoodPort != null )
			{
				foreach( object o in cbSerialPort.Items )
				{
					if( o.ToString().Contains( lastKnownGoodPort ) )
					{
						cbSerialPort.SelectedItem = o;
						break;
					}
				}

				foreach( object o in cbBluetooth.Items )
				{
					if( o.ToString().Contains( lastKnownGoodPort ) )
					{
            cbBluetooth.SelectedItem = o;
						break;
					}
				}
			}


			// show/remove configure button if needed
			// ---------------------------------------------
			showConfigButton = showConfigureButton;

			// remove the advanced tab
			// -----------------------
			pageAdvanced = tabAdvanced;
      // Columns 3 to 5 are the MAC and adapter columns. They are captured before removal so
      // ConnectForm_KeyDown can add them back; columns 4 and 5 stay null if the list lacks them.
      columnMAC = theList.Columns[3];
      if (theList.Columns.Count > 4) columnAdapter = theList.Columns[4];
      if (theList.Columns.Count > 5) columnAdapterIP = theList.Columns[5];

			if( !advanced )
			{
				// Setting Parent to null detaches the page from tabControl1, hiding the Advanced
				// tab while keeping the page object for later re-attachment.
				pageAdvanced.Parent = null;
				theList.Columns.Remove(columnMAC);
        if (columnAdapter != null) theList.Columns.Remove(columnAdapter);
        if (columnAdapterIP != null) theList.Columns.Remove(columnAdapterIP);
			}
      // Calls the handlers directly so panel, combo and list visibility match the radio states
      // restored above.
      rbSerial_CheckedChanged(null, new System.EventArgs());
      rbKnowIP_CheckedChanged(null, new System.EventArgs());

			// Starts adapter enumeration and discovery at once. Because the handler is async void,
			// the constructor continues as soon as discovery reaches its first await.
			btnRefreshList_Click( null, new System.EventArgs() );

  		resultConnection = null;

      cmdConnect.Enabled = true;
		}

    /// <summary>
    /// Disables the Connect Button on the connect dialog form.
    /// </summary>
    public void EnableConnect(bool enable)
    {
      cmdConnect.Enabled = enable;
    }

    /// <summary>
    /// The constructor assigns Text; sealing the override keeps that assignment from reaching an
    /// override in a further-derived class.
    /// </summary>
    public override sealed string Text
    {
      get { return base.Text; }
      set { base.Text = value; }
    }


    #endregion Form Initialization

    #region Event Handlers
    /// <summary>
    /// Shared click handler for hlpIP and lblNotInList. Each control's Tag holds the localization
    /// key of its help text, which is shown for 60 seconds slightly below and right of the pointer.
    /// </summary>
    private void hlpIP_Click(object sender, System.EventArgs e)
		{
      Point pointToValidate = ((Control)sender).PointToClient(Cursor.Position);
      pointToValidate.X += 4;
      pointToValidate.Y += 4;
      if(sender == hlpIP)
      {
        try
        {
          // Adapters are fetched here only when none are known yet, so the hlpIP text can include
          // the first adapter's IP.
          if (adapters == null) adapters = Functions.GetNetworkAdapters();
          else if (adapters.Count == 0) adapters = Functions.GetNetworkAdapters();
        }
        catch { }
        if (adapters != null)
        {
          if (adapters.Count != 0)
          {
            // The localized hlpIP text is used as a format string, with adapters[0].adapterIP as
            // its argument.
            toolTip1.Show(String.Format(
                                       Localizer.GetLocalizedUIString(Convert.ToString(((Control)sender).Tag)), adapters[0].adapterIP),
                                       (Control)sender, pointToValidate, 60000);
          }
          else
            toolTip1.Show(
              Localizer.GetLocalizedUIString(Convert.ToString("Error_NetworkAdapterNotConnected")),
                                     (Control)sender, pointToValidate, 60000);
        }
        else
        {
          toolTip1.Show(
            Localizer.GetLocalizedUIString(Convert.ToString("Error_NetworkAdapterNotConnected")),
                                 (Control)sender, pointToValidate, 60000);
        }
      }
      else
        toolTip1.Show(Localizer.GetLocalizedUIString(Convert.ToString(((Control)sender).Tag)),
                 (Control)sender, pointToValidate, 60000);
    }

    private void hlpIP_MouseLeave(object sender, System.EventArgs e)
    {
      // Clears the popup when the pointer leaves; RemoveAll drops every association toolTip1
      // holds, not just this control's.
      toolTip1.Hide((Control)sender);
      toolTip1.RemoveAll();
    }

    private void toolTip1_Popup(object sender, PopupEventArgs e)
    {
      Font font = e.AssociatedControl.Font;

      // this code ensures the ToolTip will be no wider than its AssociatedControl
      if (e.ToolTipSize.Width > e.AssociatedControl.MaximumSize.Width && e.AssociatedControl.MaximumSize.Width > 0)
      {
        e.ToolTipSize = LEALFunctions.AdjustFlyoverHelpSize(toolTip1.GetToolTip(e.AssociatedControl), ((ToolTip)sender).ToolTipTitle, 
                                              e.AssociatedControl.Font, e.ToolTipSize, 
                                              e.AssociatedControl.MaximumSize, e.AssociatedControl.MinimumSize, toolTip1.IsBalloon);
      }

    }

    /// <summary>
    /// Rebuilds adapters, matches the finder's socket count to it, and warns when Ethernet is
    /// chosen but no adapter has an address. str starts as the not-connected text and is replaced
    /// by details of whichever exception enumeration threw, so the warning shows the most specific
    /// cause.
    /// </summary>
    private void RefreshAdapterList()
    {
      bool foundIP = false;
      String str = Localizer.GetLocalizedUIString("Error_NetworkAdapterNotConnected");

		  Process[] p;

		  try
		  {
        // The fresh list is created before the call, so after a failure adapters holds whatever
        // was added before the exception.
        adapters = new List<NetworkAdapter>();
        Functions.GetAdapterFromNetworkInterface(ref adapters);
      }
      catch (System.Management.ManagementException e)
      {
        str = e.Message;
        str += Environment.NewLine;

        str += e.ErrorCode;
        str += Environment.NewLine;
        if (e.ErrorInformation != null)
        {
          str += "Description: " + e.ErrorInformation["Description"];
          str += Environment.NewLine;

          str += "Operation: " + e.ErrorInformation["Operation"];
          str += Environment.NewLine;

          str += "ParameterInfo: " + e.ErrorInformation["ParameterInfo"];
          str += Environment.NewLine;

          str += "ProviderName: " + e.ErrorInformation["ProviderName"];
          str += Environment.NewLine;

          str += "StatusCode: " + String.Format("{0:x}", e.ErrorInformation["StatusCode"]);
          str += Environment.NewLine;

          str += "ErrorCode: " + String.Format("{0:x}", e.ErrorCode);
          str += Environment.NewLine;
        }
      }
      catch (UnauthorizedAccessException e)
      {
        str = Localizer.GetLocalizedUIString("ErrorCode_EthernetAccessDenied");
        str += Environment.NewLine;

        str += e.Message;
        str += Environment.NewLine;
        if (e.HelpLink != null) str += "\n(" + e.HelpLink + ")";
      }
      catch (Exception e)
      {
        str = e.ToString();
      }
      if (adapters == null) MessageBox.Show(str, Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
      
      // use automatic socket creation
      // -----------------------------------
  		if( adapters.Count != machineFinder.Sockets.Length )
      {
  			machineFinder.InitSockets( adapters.Count );
  		}

      foreach( NetworkAdapter adapter in adapters )
      {
        if (adapter.adapterIP != "0.0.0.0")
        {
          foundIP = true;
          str = "";
          break;
        }
      }
  
      // The warning is shown only in Ethernet mode, since serial and Bluetooth don't need an
      // adapter.
      if( !foundIP && rbEthernet.Checked )
      {
        MessageBox.Show( str, Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Warning );
      }
  
      p = Process.GetProcesses();
  
      // The flag is set before the scan, so later refreshes skip it even when no match was found.
      // Every running process whose name contains the checked substring raises its own warning.
      if (show_Cisco_msg && !have_already_shown_Cisco_msg)
      {
          have_already_shown_Cisco_msg = true;
          foreach (Process process in p)
          {
              if (process.ProcessName.Contains("csacontrol"))
              {
                  MessageBox.Show(Application.ProductName + " has detected that Cisco Security Agent is running, which may prevent communication with the machine.", Application.ProductName,
                                  MessageBoxButtons.OK, MessageBoxIcon.Warning);
              }
          }
      }

    }



    /// <summary>
    /// Handed to resultConnection in ConnectSuccess as UserConfirmingPrompt; returns true only when
    /// the user picks Yes.
    /// </summary>
    private bool UserConfirmationPopup(String msg)
    {
      DialogResult dr = MessageBox.Show(msg,
                                        Application.ProductName,
                                        MessageBoxButtons.YesNo, MessageBoxIcon.Warning);

      if (dr == DialogResult.Yes)
        return true;
      else
        return false;
    }

    private void UserMessagingPopup(String msg)
    {
      MessageBox.Show(msg,
                      Application.ProductName,
                      MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }


    /// <summary>
    /// Enables and disables the appropriate controls
    /// </summary>
    /// <param name="enable"></param>
    private void EnableControls(bool enable)
    {
      rbEthernet.Enabled = enable;
      rbSerial.Enabled = enable;
      rbBluetooth.Enabled = enable;
      rbKnowIP.Enabled = enable;
      rbDontKnowIP.Enabled = enable;
			comboIP.Enabled = enable;
      theList.Enabled = enable;
      btnRefreshList.Enabled = enable;
      btnConfigure.Enabled = enable;
      cmdConnect.Enabled = enable;

      // Stop is shown and enabled only while the inputs are locked during a connect attempt; the
      // wait animation and cursor follow the same flag.
      btnStop.Visible = !enable;
      btnStop.Enabled = !enable;
      waitAnimation1.Animate = !enable;

      this.Cursor = enable ? Cursors.Default : Cursors.WaitCursor;
    }

    /// <summary>
    /// Every await resumes on the UI thread, so the list updates and the theList.Invoke calls below
    /// run on the control's own thread.
    /// </summary>
    private async void btnRefreshList_Click(object sender, System.EventArgs e)
    {
        try
        {
            // Re-arming timer1 schedules one remote-finder attempt after its 3.5 s interval,
            // giving local discovery time to fill machineFinder.Machines.
            timer1.Enabled = true;

            // Adapters are re-enumerated on every refresh, so FindMachinesAsync and the socket
            // count use the current set.
            RefreshAdapterList();

            this.Cursor = Cursors.WaitCursor;

            theList.Items.Clear();
            btnConfigure.Enabled = false;

            // special hack to allow searching for robots that we can't query for their IP
            if ((ModifierKeys & Keys.Shift) == Keys.Shift)
            {
                FanucFinder ff = new FanucFinder();
                List<FanucFinderRecord> robots = ff.FindRobots();
                foreach (FanucFinderRecord r in robots)
                {
                    ListViewItem item = new ListViewItem();
                    MachineFinderRecord mf = r.ToMachineFinderRecord();
                    item.Tag = mf;
                    item.ImageKey = "imgRobot";
                    item.Text = mf.ip.ToString();
                    item.SubItems.Add(mf.modelName);
                    item.SubItems.Add(mf.prodMonName);
                    item.SubItems.Add("");
                    theList.Items.Add(item);
                }
            }

            // Passes the current adapter list and the multicast checkbox state to the finder. Each
            // returned record's interfaceIndex tells which adapter found it.
            List<MachineFinderRecord> machines = await machineFinder.FindMachinesAsync(adapters, chkUseMulticast.Checked);

            foreach (MachineFinderRecord machine in machines)
            {
                ListViewItem item = new ListViewItem() { Tag = machine, Text = machine.ip.ToString() };
                item.SubItems.Add(machine.modelName);
                item.SubItems.Add(machine.prodMonName);
                item.SubItems.Add(Functions.MacToString(machine.machineMAC));
                // interfaceIndex -1 marks a machine that isn't tied to a local adapter; such rows
                // get no adapter columns and the default image.
                if (machine.interfaceIndex != -1)
                {
                    item.SubItems.Add(adapters[machine.interfaceIndex].adapterDescription);
                    item.SubItems.Add(adapters[machine.interfaceIndex].adapterIP);
                }

                if (machine.interfaceIndex != -1)
                {
                    // Machines found through a Wi-Fi adapter get the wireless icon; all others get
                    // img455M.
                    item.ImageKey = adapters[machine.interfaceIndex].interfaceType == NetworkInterfaceType.Wireless80211 ? "imgWIFI" : "img455M";
                }
                else
                { 
                    item.ImageKey = "img455M";
                }
                // Adds the row unless an existing row's record has the same first six MAC bytes;
                // return leaves only this delegate, skipping just this machine. For example, a
                // machine answering on two adapters appears once, under whichever adapter's answer
                // came first.
                theList.Invoke((MethodInvoker)delegate
                {
                    foreach (ListViewItem it in theList.Items)
                    {
                        MachineFinderRecord machine1 = (MachineFinderRecord)it.Tag;
                        MachineFinderRecord machine2 = (MachineFinderRecord)item.Tag;
                        Boolean foundmac = false;
                        for (int i = 0; i < 6; i++)
                        {
                            if (machine1.machineMAC[i] != machine2.machineMAC[i])
                            {
                                foundmac = true;
                                break;
                            }
                        }
                        if (foundmac == false) return;
                    }
                        theList.Items.Add(item);
                });
            }
        }
        catch
        { }
        finally
        {
            // Any failure ends the refresh with the rows added so far; the cursor is reset either
            // way.
            this.Cursor = Cursors.Default;
            theList.Refresh();
        }
    }

    private void comboIP_Click(object sender, EventArgs e)
    {

    }
    /// <summary>
    /// Shared by rbKnowIP and rbDontKnowIP. Typed-address mode enables comboIP and hides the
    /// discovery list and its buttons; the Configure button also needs showConfigButton.
    /// </summary>
    private void rbKnowIP_CheckedChanged(object sender, System.EventArgs e)
    {
      comboIP.Enabled = rbKnowIP.Checked;
      theList.Visible = !rbKnowIP.Checked;
      btnRefreshList.Visible = !rbKnowIP.Checked;
      btnConfigure.Visible = showConfigButton && !rbKnowIP.Checked;
      lblNotInList.Visible = !rbKnowIP.Checked;
    }

    /// <summary>
    /// Shared by all three connection-type radios. Each combo is shown only when its list has
    /// ports, and the Bluetooth choice is disabled when none were found.
    /// </summary>
    private void rbSerial_CheckedChanged(object sender, System.EventArgs e)
    {
      panelEthernet.Visible = rbEthernet.Checked;
      cbSerialPort.Visible = rbSerial.Checked && cbSerialPort.Items.Count > 0;
      cbBluetooth.Visible = rbBluetooth.Checked && cbBluetooth.Items.Count > 0;

      rbBluetooth.Enabled = cbBluetooth.Items.Count > 0;

      hlpConnecting.Visible = rbBluetooth.Checked || rbEthernet.Checked;
    }


    /// <summary>
    /// Each selection change re-sends blink packets. With nothing selected, index -1 gives every
    /// listed machine command 0; otherwise the selected row also gets command 1. resultMfRec keeps
    /// the last selected record even after deselection.
    /// </summary>
    private void theList_SelectedIndexChanged(object sender, System.EventArgs e)
    {
        if (theList.SelectedItems.Count < 1)
        {
            btnConfigure.Enabled = false;
            SendBlinkRequest(-1);
        }
        else
        {
            btnConfigure.Enabled = true;
            SendBlinkRequest(theList.SelectedIndices[0]);
            if (theList.Items[theList.SelectedIndices[0]].Tag != null)
            {
                resultMfRec = (MachineFinderRecord)theList.Items[theList.SelectedIndices[0]].Tag;
            }
        }
    }

    /// <summary>
    /// Used to force one communication protocol for certain
    /// instruments that do not support TCP Protocol
    /// for connections.
    /// </summary>
    /// <param name="proto"></param>
    public void ForceProtocol(bool proto)
    {
      // Passing true checks UDP. Both radios are locked and rememberTcpUdp is cleared, so
      // FormClosing won't store the forced choice.
      rbUDP.Checked = proto;
      rbUDP.Enabled = false;
      rbTCP.Enabled = false;
      rememberTcpUdp = false;

    }

    private void chkSpecifyCom_CheckedChanged(object sender, System.EventArgs e)
    {
      txtComPort.Enabled = chkSpecifyCom.Checked;
    }

    /// <summary>
    /// Builds an 18-byte packet: bytes 0–3 hold the header after Functions.conv_endian, 4–9 the
    /// local adapter's MAC, 10–15 the machine's MAC, 16 a command byte and 17 zero. The first pass
    /// sends command 0 to every reachable row; the second sends command 1 only to the row at
    /// itemIndex.
    /// </summary>
    private void SendBlinkRequest( int itemIndex )
    {
      Socket [] sockets = machineFinder.Sockets;

      for( int i=0; i<theList.Items.Count; i++ )
      {
        // Rows without a record, without an adapter index, or whose adapter has no socket are
        // skipped.
        if (theList.Items[i].Tag == null)
          continue;

        MachineFinderRecord mf = (MachineFinderRecord)theList.Items[i].Tag;
        if (mf.interfaceIndex == -1)
          continue;
        if (sockets[mf.interfaceIndex] == null)
          continue;

        byte [] rq = new byte[ 18 ];
        uint Header = 0x1234567A;
        Array.Copy(BitConverter.GetBytes(Functions.conv_endian(Header)), 0, rq, 0, 4);  //1

						// add MAC address
						// ---------------
						for( int j=0; j<6; j++ )
						{
							// Takes two hex digits at every third character of the MacToString
							// text, so byte j comes from characters j*3 and j*3+1; for j = 2, that
							// is characters 6 and 7.
							rq[ j+4 ] = Convert.ToByte( Functions.MacToString(adapters[mf.interfaceIndex].adapterMAC).Substring( j*3, 2 ),16 );
						}

						// add weld machine MAC address
						// ---------------
            Array.Copy(mf.machineMAC, 0, rq, 10, 6);

            // add command to pass
            rq[16] = 0;
            rq[17] = 0;

            // Sockets with broadcast enabled send to the limited broadcast address on port 4320;
            // the others use the multicast group and port fields.
            if( sockets[mf.interfaceIndex].EnableBroadcast )
						{
							// create broadcast end point
							// ---------------------------
							IPEndPoint ep1 = new IPEndPoint(IPAddress.Broadcast,4320);

							// transmit to ALL weld machines
							// -----------------------------
              sockets[mf.interfaceIndex].SendTo(rq, ep1);
						}
						else
						{
							// transmit to ALL weld machines on multicast theAddress
							// -----------------------------------------------------
							// create multicast end point
							// ---------------------------
							IPEndPoint ep2 = new IPEndPoint( multicastIP, multicastPort );
              sockets[mf.interfaceIndex].SendTo(rq, 0, rq.Length, SocketFlags.None, ep2);
						}
        // A 5 ms pause separates the packets sent in the first pass.
        Thread.Sleep(5);
      }

			for( int i=0; i<theList.Items.Count; i++ )
      {
				// Only the row at itemIndex gets a second packet; -1 matches no row, so this pass
				// sends nothing.
				if( i==itemIndex )
				{
          if (theList.Items[i].Tag == null)
            continue;

          MachineFinderRecord mf = (MachineFinderRecord)theList.Items[i].Tag;
          if (mf.interfaceIndex == -1)
            continue;
          if (sockets[mf.interfaceIndex] == null)
            continue;
          
          byte [] rq = new byte[ 18 ];
          uint Header = 0x1234567A;
          Array.Copy(BitConverter.GetBytes(Functions.conv_endian(Header)), 0, rq, 0, 4);  //1

						// add MAC address
						// ---------------
						for( int j=0; j<6; j++ )
							rq[ j+4 ] = Convert.ToByte( Functions.MacToString(adapters[mf.interfaceIndex].adapterMAC).Substring( j*3, 2 ),16 );

						// add weld machine MAC address
						// ---------------
            Array.Copy(mf.machineMAC, 0, rq, 10, 6);

						// add command to pass
						rq[ 16 ] = 1;
						rq[ 17 ] = 0;

            if( sockets[mf.interfaceIndex].EnableBroadcast )
						{
							// create broadcast end point
							// ---------------------------
							IPEndPoint ep1 = new IPEndPoint(IPAddress.Broadcast,4320);

							// transmit to ALL weld machines
							// -----------------------------
							sockets[ mf.interfaceIndex ].SendTo( rq, ep1 );
						}
						else
						{
							// transmit to ALL weld machines on multicast theAddress
							// -----------------------------------------------------
							// create multicast end point
							// ---------------------------
							IPEndPoint ep2 = new IPEndPoint( multicastIP, multicastPort );
							sockets[ mf.interfaceIndex ].SendTo( rq, 0, rq.Length, SocketFlags.None, ep2 );
						}
				}
			}
    }

    /// <summary>
    /// Stops any blinking, releases the finder's sockets and aborts a running connect before
    /// deciding whether to save.
    /// </summary>
    private void ConnectForm_FormClosing(object sender, FormClosingEventArgs e)
    {
      SendBlinkRequest(-1);
      machineFinder.ResetSockets();
      if( connectThread != null )
      {
        connectThread.Abort();
        connectThread = null;
      }

      // typically this is set false in the event of a connection failure, since we do not know the model type
      if (resultConnection != null)
      {
        resultConnection.SaveConnectPropertiesToRegistry = SaveToRegistry;
      }
      else
      {
        SaveToRegistry = false;
      }

      try
      {
        if (SaveToRegistry)
        {
          // remember dialog settings in the registry
          // -------------------------------------

          RegistryKey rk = Registry.CurrentUser.OpenSubKey(@"Software\Zalberix Electric\WeldManager", true);

          // OpenSubKey returns null when the key doesn't exist yet, as on first run, so it is
          // created.
          if (rk == null)
          {
            // if subkey DNE, create it
            // ----------------------------
            rk = Registry.CurrentUser.CreateSubKey(@"Software\Zalberix Electric\WeldManager");
          }

          if (rememberIP)
          {
            rk.SetValue("ipAddress", comboIP.Text);
          }

          // remember connection type (serial or ethernet)
					// -------------------------------------------
					int rb_type = 0;
					// Only Serial stores 0; Ethernet and Bluetooth both store 1.
					if( !rbSerial.Checked )
						rb_type = 1;

          rk.SetValue("connectionType", rb_type, RegistryValueKind.DWord);

          // remember network addressing type
						// --------------------------------
					int rb_ipType = 0;
					if( !rbKnowIP.Checked )
						rb_ipType = 1;

          rk.SetValue("knowIP", rb_ipType, RegistryValueKind.DWord);  // default is 'Know IP'

          // remember all connection dialogs sizes
          // -------------------------------------
          rk.SetValue("connectFormWidth", this.Width, RegistryValueKind.DWord);
          rk.SetValue("connectFormHeight", this.Height, RegistryValueKind.DWord);

          // Stored in hundreds of milliseconds: 1000 is saved as 10, and the constructor
          // multiplies it back by 100.
          rk.SetValue("tbTimeout", (udTimeout.Value / 100 ), RegistryValueKind.DWord);
          rk.SetValue("tbRetries", (udRetries.Value), RegistryValueKind.DWord);

          // The bool is stored as a DWord 1 or 0, which the constructor reads back through an int
          // cast.
          rk.SetValue("useMulticast", ( chkUseMulticast.Checked), RegistryValueKind.DWord);

          if (rememberTcpUdp)
          {
            // rbTcp and rbUdp are stored as complements; the constructor reads only rbTcp.
            int usingTCP = 1;
            if (rbTCP.Checked == false) 
                usingTCP= 0;

            rk.SetValue("rbTcp", usingTCP , RegistryValueKind.DWord);

            int usingUDP = 1;
            if (rbTCP.Checked == true) 
                usingUDP = 0;

            rk.SetValue("rbUdp", usingUDP, RegistryValueKind.DWord);
          }



          rk.SetValue("comPort", txtComPort.Text);
                  
            rk.SetValue("numSavedMachines", (uint)udNumAddresses.Value, RegistryValueKind.DWord);
            // LastConnection0 is always the address in the box, and the other items follow without
            // it. For example, with items A, B, C, B typed and a limit of 5: entry 0 = B, entry 1
            // = A, entry 2 = C, and the loop stops when items run out.
            rk.SetValue("LastConnection0", comboIP.Text);

            int rkIndex = 1;
          for (int i = 0; i < udNumAddresses.Value; i++)
          {
            if (i >= comboIP.Items.Count) break;
            if (((String)comboIP.Items[i]) == comboIP.Text)
              continue;

            rk.SetValue("LastConnection" + rkIndex.ToString(), comboIP.Items[i]);
            rkIndex++;
          }

          if (lastKnownGoodPort != null)
            rk.SetValue("lastKnownGoodPort", lastKnownGoodPort);

          rk.Close();
        }

      }
			catch( Exception )
			{
			}
    }

    /// <summary>
    /// Runs on connectThread. Control values are read and the inputs locked inside one Invoke,
    /// because the worker can't touch controls directly. An exception thrown there, such as having
    /// no Bluetooth port, is rethrown on this thread and reported like any connect failure.
    /// </summary>
    void ConnectThread()
    {
      String errMessage;
      LEAL.LEAL_Connection tempConnection = null;
      String ipAddr = null;
      String comPort = null;
      try
      {
        int timeout = 1000;
        int retries = 5;

        bool serial = false;
        bool tcp = true;

        Invoke((MethodInvoker)delegate
        {
          ipAddr = comboIP.Text;
				    if( chkSpecifyCom.Checked )
            comPort = txtComPort.Text;
				    else if( rbSerial.Checked )
				    {
              if( cbSerialPort.Items.Count > 0 )
              {
                    comPort = ((LEAL_SerialConnection.SerialPortInfo)cbSerialPort.SelectedItem).ComPort;
              }
				    }
            else if (rbBluetooth.Checked)
            {
              if (cbBluetooth.Items.Count > 0)
              {
                comPort = ((LEAL_SerialConnection.SerialPortInfo)cbBluetooth.SelectedItem).ComPort;
              }
              else
              {
                throw new Exception(Localizer.GetLocalizedUIString("msg_NoBT"));
              }
            }
				    else
            comPort = null;

          // The timeout is the number of milliseconds shown in udTimeout; the 1000 and 5 defaults
          // above are replaced here.
          timeout = (int)udTimeout.Value;
          retries = (int)udRetries.Value;

          if (rbSerial.Checked || rbBluetooth.Checked)
          {
            serial = true;
          }
          else
          {
            if (rbUDP.Checked)
              tcp = false;
          }



          EnableControls(false);
        });

        if( serial )
        {
  				tempConnection = new LEAL_SerialConnection( false, false );
            ((LEAL_SerialConnection)tempConnection).BlueTooth = rbBluetooth.Checked;
        }
        else
        {
          bool isVirtualPort = false;

          if (ipAddr.Contains("127.0.0.1") || ipAddr.ToLower().Contains("localhost"))
          {
            ipAddr = "127.0.0.1";
            tcp = true;    // for the robot
            isVirtualPort = true;
          }

          // Without an alternate IP, the MAC comes from the finder's record whose IP matches the
          // typed text, or is null when none matches; with one, SetAlternateIPAddress has already
          // set it.
          if (!useAlternateIP)
            macAddress = ((MachineFinderRecord)machineFinder.Machines.FirstOrDefault(m => m.ip.ToString() == ipAddr))?.machineMAC;
          if( tcp )
          {
            tempConnection = new LEAL_TcpConnection(ipAddr, 4321, macAddress, keepConnectionAlive, autoReconnect,useAlternateIP);
            ((LEAL_TcpConnection)tempConnection).IsVirtualPort = isVirtualPort;
          }
          else
          {
            tempConnection = new LEAL_UdpConnection(ipAddr, 4321, macAddress, keepConnectionAlive, autoReconnect, useAlternateIP);
          }

        }
        // Settings are applied before Connect. SelectPort lets the connection ask the user to pick
        // a port through SelectRobotPort.
        tempConnection.Timeout = timeout;
        tempConnection.Retries = retries;
        tempConnection.SaveConnectPropertiesToRegistry = SaveToRegistry;

        tempConnection.SelectPort = SelectRobotPort;

  			// Blocks this worker until the connection is made or throws. comPort is null for
  			// network connections unless a COM port was specified.
  			tempConnection.Connect(comPort, false);
  			lastKnownGoodPort = tempConnection.ComPortName;

        // resultConnection is assigned on the UI thread and only after Connect returned, so the
        // form never sees a half-made result.
        Invoke((MethodInvoker)delegate
        {
          resultConnection = tempConnection;
          ConnectSuccess();
        });
        return;
      }
      catch (ThreadAbortException)
      {
        // An abort comes from Stop, Cancel or closing, which handle the UI themselves, so nothing
        // is shown here.
        return;
      }
      catch (ArcLinkError err)
      {
        errMessage = string.Format(Localizer.GetLocalizedUIString("Error_ArcLink"), Localizer.GetLocalizedEnumString(err.error));
      }
      catch( ServerException err )
      {
        // Server errors add the custom message and, for IP connections, the local and target
        // addresses.
        errMessage = String.Format( Localizer.GetLocalizedUIString( "Error_ConnectFailed" ), Localizer.GetLocalizedEnumString( err.error ) );

        if (err.customMessage != "")
            errMessage = errMessage + "\n(" + err.customMessage + ")";

        string connectedIP = string.Empty;
        LEAL_IpConnection ipInfo = tempConnection as LEAL_IpConnection;
        if (ipInfo != null)
        {
            connectedIP = ipInfo.LocalEndPointAddress;
        }
        errMessage += "\nHost IP: ";
        errMessage += string.IsNullOrEmpty(connectedIP) ? "empty address" : connectedIP;
        errMessage += "\nTarget IP: ";
        errMessage += string.IsNullOrEmpty(ipAddr) ? "empty address" : ipAddr;
      }
      catch( Exception err )
      {
        errMessage = err.Message;
      }

      // Every failure ends here on the UI thread: drop any connection, show the error, unlock the
      // inputs and raise OnEndConnect.
      Invoke((MethodInvoker)delegate
      {
        DropExistingConnection();
        MessageBox.Show(errMessage, Localizer.GetLocalizedUIString("Message_Error"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
        EnableControls(true);
        OnEndConnect?.Invoke();
      });
    }

    /// <summary>
    /// Disconnects and forgets a previous result, so a new attempt or a cancel doesn't leave an
    /// open connection behind.
    /// </summary>
    private void DropExistingConnection()
    {
      if (resultConnection != null)
      {
        resultConnection.Disconnect(false);
        resultConnection = null;
      }
    }

    /// <summary>
    /// Wires the dialog's prompts and port picker into the new connection. A top-level form sets
    /// DialogResult.OK, which closes it when shown with ShowDialog; a form hosted inside another
    /// control stays open, and the host learns the result through OnEndConnect.
    /// </summary>
    private void ConnectSuccess()
    {
      EnableControls( true );

      resultConnection.UserConfirmingPrompt = UserConfirmationPopup;
      resultConnection.UserMessagingPrompt = UserMessagingPopup;
      resultConnection.SelectPort = SelectRobotPort;

      if( Parent == null )
        DialogResult = DialogResult.OK;
      OnEndConnect?.Invoke();
    }

    public void ConnectForm_KeyDown(object sender, KeyEventArgs e)
    {
      // KeyPreview is on, so these keys reach the form from any control. Ctrl+Alt+Shift+F1
      // re-attaches the Advanced tab, unless disableAdvanced is set, and the MAC and adapter
      // columns removed in the constructor.
      if (e.Control && e.Alt && e.Shift && e.KeyCode == Keys.F1)
      {
        if (!disableAdvanced)
        {
          if (!tabControl1.TabPages.Contains(pageAdvanced))
            tabControl1.TabPages.Add(pageAdvanced);
        }
        if (!theList.Columns.Contains(columnMAC))
            theList.Columns.Add(columnMAC);

        if (!theList.Columns.Contains(columnAdapter))
            theList.Columns.Add(columnAdapter);

        if (!theList.Columns.Contains(columnAdapterIP))
            theList.Columns.Add(columnAdapterIP);
      }
      else if (e.KeyCode == Keys.Return)
      {
        if (connectThread == null || !connectThread.IsAlive)
          cmdConnect_Click(cmdConnect, new EventArgs());
      }
      else if (e.KeyCode == Keys.Escape)
      {
        this.DialogResult = DialogResult.Cancel;
      }
    }

    /// <summary>
    /// Validates on the UI thread, then starts ConnectThread. Per-attempt state is reset first, so
    /// an earlier alternate-IP setup can't carry into this attempt.
    /// </summary>
    private void cmdConnect_Click( object sender, System.EventArgs e )
    {
        try
        {
            DropExistingConnection();
            macAddress = null;
            useAlternateIP = false;
            rememberIP = true;

            int ifIndex = -1;
            if (rbEthernet.Checked)
            {
                bool isIPGood = false;

                if (adapters != null)
                {
                    for (int i = 0; i < adapters.Count; i++)
                    {
                        if (BitConverter.ToUInt32(IPAddress.Parse(adapters[i].adapterIP).GetAddressBytes(), 0) != 0)
                        {
                            isIPGood = true;
                            ifIndex = i;
                            break;
                        }

                    }
                }

                if (!isIPGood)
                {
                    if ((comboIP.Text != "localhost") && (comboIP.Text != "127.0.0.1"))
                    {
                        MessageBox.Show(Localizer.GetLocalizedUIString("Error_NetworkAdapterNotConnected"), Localizer.GetLocalizedUIString("Message_Error"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }
                }
            }

            if (rbEthernet.Checked && rbDontKnowIP.Checked)
            {
                if (theList.SelectedItems.Count == 0)
                {
                    MessageBox.Show(Localizer.GetLocalizedUIString("Error_MustSelectWelder"), Localizer.GetLocalizedUIString("Message_Error"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                MachineFinderRecord mf = (MachineFinderRecord)theList.SelectedItems[0].Tag;
                bool isIpValid = false;
                foreach (NetworkAdapter adapter in adapters)
                {
                    uint ifIp = BitConverter.ToUInt32(IPAddress.Parse(adapter.adapterIP).GetAddressBytes(), 0);
                    uint ifSubmask = BitConverter.ToUInt32(IPAddress.Parse(adapter.adapterSubnet).GetAddressBytes(), 0);
                    if (ifIp == 0) continue;
                    if (ifSubmask == 0) continue;
                    if ((ifIp & ifSubmask) == (BitConverter.ToUInt32(mf.ip.GetAddressBytes(), 0) & ifSubmask))
                    {
                        isIpValid = true;
                        break;
                    }
                }
                //if ip is not valid, but we are using remote machine finder, then subnet mask information has probably not been provided
                //So instead of checking if we are able to connect to address on current subnet. Lets just allow it to connect using the given IP
                if (!isIpValid && !_usingRemoteMachFinder) //we are not using remote mach finder and were not able to reach the target with available ip configuration, so lets setup an alternate ip address
                {
                    // With _usingRemoteMachFinder set, the subnet result is bypassed and mf.ip is
                    // used directly. Otherwise an unreachable machine needs alternate-IP support.
                    if (!mf.supportsAltIP)
                    {
                        MessageBox.Show(Localizer.GetLocalizedUIString("Error_NoAltIP"), Localizer.GetLocalizedUIString("Message_Error"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }
                    if (!SetAlternateIPAddress(mf))
                        return;
                }
                else
                {
                    // ConnectThread reads the target from comboIP, so the selected record's IP is
                    // copied there.
                    comboIP.Text = mf.ip.ToString();

                }
            }

            // A new thread is created for each attempt. OnBeginConnect fires after it starts; the
            // matching OnEndConnect comes from ConnectThread, Stop or Cancel.
            connectThread = new Thread(ConnectThread);
            connectThread.Start();
        OnBeginConnect?.Invoke();
      }
    catch (Exception ex)
    {
      // Failures here, such as an adapter address that doesn't parse, drop any connection and show
      // the raw message.
      this.DropExistingConnection();
      MessageBox.Show(ex.Message);
        }
    }

    /// <summary>
    /// Sets up the alternate IP address for the machine.
    /// Uses the machine's alternate IP if a local adapter is on its subnet,
    /// otherwise picks a free address in the subnet of the adapter that found the machine.
    /// </summary>
    /// <param name="mf"></param>
    /// <returns></returns>
    private bool SetAlternateIPAddress(MachineFinderRecord mf)
    {
        // First pass: if the machine's own altIp already lies in some adapter's subnet, it is used
        // as is.
        bool isIpValid = false;
        foreach (NetworkAdapter adapter in adapters)
        {
            uint ifIp = BitConverter.ToUInt32(IPAddress.Parse(adapter.adapterIP).GetAddressBytes(), 0);
            uint ifSubmask = BitConverter.ToUInt32(IPAddress.Parse(adapter.adapterSubnet).GetAddressBytes(), 0);
            if (ifIp == 0) continue;
            if (ifSubmask == 0) continue;
            if ((ifIp & ifSubmask) == (BitConverter.ToUInt32(mf.altIp.GetAddressBytes(), 0) & ifSubmask))
            {
                isIpValid = true;
                break;
            }
        }

        IPAddress ipAddr = null;
        if (!isIpValid)
        {
            int retries = 0;
            bool mustRetry = false;
            // No address can be generated for a machine that isn't tied to a local adapter, so the
            // caller's connect stops.
            if (mf.interfaceIndex == -1) return false;
            uint ifIp = BitConverter.ToUInt32(IPAddress.Parse(adapters[mf.interfaceIndex].adapterIP).GetAddressBytes(), 0);
            uint ifSubmask = BitConverter.ToUInt32(IPAddress.Parse(adapters[mf.interfaceIndex].adapterSubnet).GetAddressBytes(), 0);
            Random rnd = new Random();
            do
            {
                mustRetry = true;
                uint randomIP = (uint)rnd.Next();
                randomIP &= ~ifSubmask;
                randomIP |= ifIp & ifSubmask;

                // Rejects the adapter's own address and host parts that are all zeros or all ones.
                // continue jumps to the loop condition with mustRetry set, so another draw follows
                // while retries remain.
                if (randomIP == ifIp)
                    continue;
                if ((randomIP & ~ifSubmask) == 0)
                    continue;
                if ((randomIP & ~ifSubmask) == (uint.MaxValue & ~ifSubmask))
                    continue;

                mustRetry = false;
                ipAddr = new IPAddress(BitConverter.GetBytes(randomIP));
                Int64 mac64 = 0;
                int len = 6;
                // A zero return means some host answered for the address, so another draw is made;
                // retries++ < 10 allows at most 11 draws in all.
                if (SendARP(BitConverter.ToUInt32(ipAddr.GetAddressBytes(), 0), 0, ref mac64, ref len) == 0)
                {
                    mustRetry = true;
                }

            } while (mustRetry && (retries++ < 10)) ;
            if (ipAddr == null) return false;
        }
        else
        {
            ipAddr = mf.altIp;
        }

        // The connection will target the chosen address together with the machine's MAC.
        // rememberIP is cleared so FormClosing doesn't store this address as ipAddress.
        useAlternateIP = true;
        comboIP.Text = ipAddr.ToString();
        macAddress = new byte[6];
        Array.Copy(mf.machineMAC, macAddress, 6);
        rememberIP = false;

        return true;
    }

		/// <summary>
		/// Aborting skips ConnectThread's own error path, so OnEndConnect is raised here instead
		/// and the inputs are unlocked.
		/// </summary>
		private void btnStop_Click( object sender, EventArgs e )
		{
      if (connectThread != null)
      {
        connectThread.Abort();
        OnEndConnect?.Invoke();
        connectThread = null;
      }

      EnableControls(true);
		}

    /// <summary>
    /// Does the same abort as Stop, then drops any finished connection before closing, so the
    /// caller gets no result.
    /// </summary>
    private void cmdCancel_Click( object sender, System.EventArgs e )
    {
      if( connectThread != null )
      {
        connectThread.Abort();
        OnEndConnect?.Invoke();
        connectThread = null;
      }
      DropExistingConnection();
      Close();
    }

    private void btnConfigure_Click( object sender, EventArgs e )
    {
      if( theList.SelectedItems.Count == 0 )
      {
        MessageBox.Show( Localizer.GetLocalizedUIString( "Error_MustSelectWelder" ), Localizer.GetLocalizedUIString( "Message_Error" ), MessageBoxButtons.OK, MessageBoxIcon.Warning );
      }
      else
      {
        MachineFinderRecord mfRecord = (MachineFinderRecord)theList.SelectedItems[0].Tag;

        //form gateway is set to all 0s if we do not get a gateway back from remote machine finder
        IPAddress nullIp = IPAddress.Parse("0.0.0.0");
        if (_usingRemoteMachFinder && mfRecord.gateway.Equals(nullIp))
        {
            string message = "This dialog uses Remote Machine Finder which may not contain Subnet mask or gateway address, are you sure you want to continue?";
            message += Environment.NewLine + "Configuring connections with these missing entries like 0.0.0.0 can result in bad network settings and not being able to connect to your machine!";
            var result = MessageBox.Show(message, Application.ProductName, MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            if (result != DialogResult.Yes)
            {
                return;
            }
        }

        if (mfRecord.interfaceIndex == -1)
        {
          MessageBox.Show( Localizer.GetLocalizedUIString( "Error_NetworkAdapterNotConnected" ), Localizer.GetLocalizedUIString( "Message_Error" ), MessageBoxButtons.OK, MessageBoxIcon.Warning );
          return;
        }
        // The settings form gets the finder socket for the adapter that found the machine; TopMost
        // keeps it above other windows.
        using NetworkSettingsForm form = new NetworkSettingsForm(this,mfRecord,machineFinder.Sockets[mfRecord.interfaceIndex]) { TopMost = true };
        if(form.ShowDialog() == DialogResult.OK)
        {
          MessageBox.Show(Localizer.GetLocalizedUIString("enet_waitReset"), Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
      }
    }

    private void theList_DoubleClick( object sender, EventArgs e )
    {
      // A double-click takes the same path as the Connect button, including its checks.
      cmdConnect_Click( cmdConnect, new EventArgs() );
    }

    private void hlpConnecting_Click(object sender, EventArgs e)
    {
      // Opens the guide PDF through the shell when it exists under the application directory;
      // otherwise shows the troubleshooting text as a tooltip.
      if (File.Exists(AppContext.BaseDirectory + @"Doc\Help Me Connect Guide.pdf"))
      {
        Process.Start(AppContext.BaseDirectory + @"Doc\Help Me Connect Guide.pdf");
      }
      else
      {
        Point pointToValidate = ((Control)sender).PointToClient(Cursor.Position);
        pointToValidate.X += 4;
        pointToValidate.Y += 4;

        toolTip1.Show(Localizer.GetLocalizedUIString(Convert.ToString("msg_ConnectionTrouble")), (Control)sender, pointToValidate, 60000);
      }
    }
    #endregion Event Handlers

		#region CallBacks

    // Callback function
    public string SelectRobotPort( List<string> portChoices )
    {
      // Callback given to the connection as SelectPort. It lists the offered ports, marks those
      // whose text contains the localized no-port-captured message with image 1, preselects the
      // first, and returns the chosen port.
      using PortSelectForm psForm = new PortSelectForm();
      
      for (int i=0;i< portChoices.Count;i++)
      {
        string nextChoice = portChoices[i];
        psForm.lstPorts.Items.Add(nextChoice);
        if (nextChoice.Contains(Localizer.GetLocalizedUIString("ServerError_NoPortCaptured")))
        {
          psForm.lstPorts.Items[i].ImageIndex = 1;
        }
        else
        {
          psForm.lstPorts.Items[i].ImageIndex = 0;
        }
      }

      if(psForm.lstPorts.Items.Count > 0) psForm.lstPorts.Items[0].Selected = true;

      // Cancelling throws ServerException with ConnectionNotEstablished, which reaches whoever
      // called SelectPort.
      if (psForm.ShowDialog()== DialogResult.Cancel)
          throw new ServerException(ServerError.ConnectionNotEstablished);

      if ( psForm.lstPorts.Items.Count > 0 )
      {
          // Returns the text before the first '-'; for example, "COM3-Robot" gives "COM3". Text
          // without '-' is returned whole.
          if (psForm.lstPorts.SelectedItems[0].Text.Contains("-"))
              return psForm.lstPorts.SelectedItems[0].Text.Substring(0, psForm.lstPorts.SelectedItems[0].Text.IndexOf("-", StringComparison.Ordinal));
          else return psForm.lstPorts.SelectedItems[0].Text;
      }
      else throw new ServerException(ServerError.ConnectionNotEstablished);
    } 
		#endregion CallBacks

    private async void timer1_Tick(object sender, EventArgs e)
    {
        try
        {
            // One-shot: the timer disables itself, and btnRefreshList_Click re-arms it.
            timer1.Enabled = false;
            if (_enableRemoteMachineFinder)
            {
                // The remote finder is asked only when local discovery found nothing or it was
                // used before. The flag is set first, so later connect and configure steps treat
                // these records as lacking masks and gateways.
                if (machineFinder.Machines.Count == 0 || _usingRemoteMachFinder)
                {
                    _usingRemoteMachFinder = true;
                    var machines = await machineFinder.FindMachinesAsync(_txtRemoteMachUrl);
                    foreach (MachineFinderRecord machine in machines)
                    {
                        ListViewItem item = new ListViewItem() { Tag = machine, Text = machine.ip.ToString() };
                        item.SubItems.Add(machine.modelName);
                        item.SubItems.Add(machine.prodMonName);
                        item.SubItems.Add(Functions.MacToString(machine.machineMAC));
                        if (machine.interfaceIndex != -1)
                        {
                            item.SubItems.Add(adapters[machine.interfaceIndex].adapterDescription);
                            item.SubItems.Add(adapters[machine.interfaceIndex].adapterIP);
                        }
                        // Uses the same duplicate-MAC check as local discovery, so machines
                        // already listed are not added again; remote rows get no image key.
                        theList.Invoke((MethodInvoker)delegate
                        {
                            foreach (ListViewItem it in theList.Items)
                            {
                                MachineFinderRecord machine1 = (MachineFinderRecord)it.Tag;
                                MachineFinderRecord machine2 = (MachineFinderRecord)item.Tag;
                                Boolean foundmac = false;
                                for (int i = 0; i < 6; i++)
                                {
                                    if (machine1.machineMAC[i] != machine2.machineMAC[i])
                                    {
                                        foundmac = true;
                                        break;
                                    }
                                }
                                if (foundmac == false) return;
                            }
                            theList.Items.Add(item);
                        });
                    }
                }
            }
        }
        catch (Exception)
        {
            //If no connection is available, remote machine finder will throw exception for worker thread, so just catch it
            //and don't bother showing warning they know about already.
        }
    }
  }
}
