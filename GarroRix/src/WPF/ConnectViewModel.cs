/*
 * Sets up and runs the connection to a welder, whether by serial port, Bluetooth port, or TCP or
 * UDP over the network, and reports the outcome through the ConnectComplete event. Initialize
 * creates the machine finder, sorts the serial ports into plain and Bluetooth lists, and restores
 * saved settings from the current user's registry key. RefreshAdapterList then loads the network
 * adapters and sizes the finder's sockets to match. Discovery fills Machines from the finder, the
 * robot finder or the remote finder, and SendBlinkRequest uses the same sockets. ConnectToMachine
 * resolves the target address on the caller's thread and hands the real connect to a worker
 * thread, which writes the settings back only after a successful connect.
 */
using LEAL;
using LEALSerial;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using SerialPortInfo = LEALSerial.LEAL_SerialConnection.SerialPortInfo;

namespace GarroRix.WPF
{
    /// <summary>
    /// Initialize must run before discovery, blinking, connecting or Shutdown, because it creates
    /// the machineFinder that those calls use. The adapters list, machineFinder.Sockets and each
    /// MachineFinderRecord.interfaceIndex share one index, so the adapter list and the socket array
    /// have to stay the same length.
    /// </summary>
    public class ConnectViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Datagrams go to this group and port when a finder socket is not broadcast-enabled.
        /// Broadcast sends also use multicastPort.
        /// </summary>
        public readonly IPAddress multicastIP = IPAddress.Parse("226.1.1.1");
        public readonly int multicastPort = 4320;
        /// <summary>
        /// Holds the record of the last machine that SendBlinkRequest blinked on. Unblink-only
        /// calls do not change it.
        /// </summary>
        public MachineFinderRecord resultMfRec;

        /// <summary>
        /// Sets how many LastConnectionN registry values are read and written.
        /// RestoreAdvancedSettings replaces the default with the stored numSavedMachines.
        /// </summary>
        private int numberOfSavedAddresses = 15;
        private bool isSerialConnection = false;
        private bool isBluetoothConnection = false;
        private bool isEthernetConnection = false;
        private string comPort;
        private int width;
        private int height;
        /// <summary>
        /// These are defaults used until RestoreAdvancedSettings reads tbTimeout and tbRetries. The
        /// registry keeps the timeout in units of 100, so a stored 10 gives 1000 here.
        /// </summary>
        private int timeout = 1000;
        private int retries = 5;
        private bool isUDP;
        private bool isTCP;
        /// <summary>
        /// Set in RestoreAdvancedSettings from Initialize's argument, and by the
        /// ProtocolSelectEnabled setter. It forces UDP and makes ProtocolSelectEnabled read false.
        /// </summary>
        private bool forcedUDP;
        /// <summary>
        /// Holds the port name the last successful connection reported. Initialize matches it
        /// against the port lists, and SaveSettingsToRegistry stores it.
        /// </summary>
        private string lastKnownGoodPort;
        private string remoteMachineURL;
        private bool useMulticast;
        private string selectedIP;
        /// <summary>
        /// knowIPAddress and dontKnowIpAddress are separate fields with separate setters. Setting
        /// one does not clear the other, so the bound view must keep them opposite.
        /// </summary>
        private bool knowIPAddress = true;
        /// <summary>
        /// ConnectToMachine clears this flag when it connects through a temporary alternate IP, so
        /// SaveSettingsToRegistry does not store that address as ipAddress.
        /// </summary>
        private bool rememberIP = true;
        private bool dontKnowIpAddress;
        private bool showHelpConnecting = true;
        private bool showConfigButton;
        private ObservableCollection<SerialPortInfo> serialPorts = new ObservableCollection<SerialPortInfo>();
        private ObservableCollection<SerialPortInfo> bluetoothPorts = new ObservableCollection<SerialPortInfo>();
        private bool serialOptionEnabled;
        private bool bluetoothOptionEnabled;
        private bool ethernetOptionEnabled;
        private bool knowIPOptionEnabled;
        private bool dontKnowIPOptionEnabled;
        private bool machineListEnabled;
        private bool showSerialCombo;
        private bool showBluetoothCombo;
        /// <summary>
        /// The worker running ConnectThread. It is set by ConnectToMachine and aborted by
        /// StopConnecting or Shutdown.
        /// </summary>
        private Thread connectThread;
        private bool showConfigAllowed;
        private bool enableRemoteMachineFinder;
        /// <summary>
        /// Becomes true the first time FindRemoteMachines queries the remote finder, and nothing in
        /// this class clears it. While it is true, ConnectToMachine skips the subnet and
        /// alternate-IP logic.
        /// </summary>
        private bool usingRemoteMachineFinder;
        private bool specifyCommPort;
        private Machine selectedMachine;
        private bool stopVisible;
        private bool showAdvancedOptions;
        /// <summary>
        /// Holds the selected machine's MAC when an alternate IP is used, and null otherwise.
        /// ConnectThread passes it to the IP connection.
        /// </summary>
        private byte[] altMacAddress;
        private Func<List<string>, string> selectPort;
        /// <summary>
        /// Entry i describes the adapter whose socket is machineFinder.Sockets[i]. A finder
        /// record's interfaceIndex points into both.
        /// </summary>
        private List<NetworkAdapter> adapters;
        private MachineFinder machineFinder;
        private SerialPortInfo selectedSerialPort;
        private SerialPortInfo selectedBluetoothPort;
        private bool useAlternateIP;
        internal bool KeepConnectionAlive = false;
        internal bool AutoReconnect = false;

        /// <summary>
        /// Win32 ARP lookup, called here only to test whether an address answers. It returns 0 when
        /// a MAC was resolved for dest, and both addresses are passed in network byte order packed
        /// into a UInt32.
        /// </summary>
        [DllImport("Iphlpapi.dll", EntryPoint = "SendARP")]
        private static extern Int32 SendARP(UInt32 dest, UInt32 host, ref Int64 mac, ref Int32 len);

        /// <summary>
        /// Raised at the end of every attempt that ConnectThread finishes. An empty string means
        /// success, any other string is the error text, and the handler runs on the worker thread.
        /// </summary>
        public event EventHandler<string> ConnectComplete;

        public LEAL_Connection ResultConnection { get; set; }

        public List<NetworkAdapter> Adapters { get => adapters; set => adapters = value; }

        /// <summary>
        /// Builds the finder and both port lists, restores saved settings, and then picks default
        /// selections. A saved last-good port takes precedence over the first port in each list.
        /// </summary>
        public void Initialize(bool isForcedUDP, bool showConfigAllowed)
        {
            this.showConfigAllowed = showConfigAllowed;

            machineFinder = new MachineFinder();

            // The port lists have to exist before the selections below are made. Settings are
            // restored before SelectedIP is chosen, so that the saved ipAddress is the first entry
            // of IPAddresses.
            SetBluetoothPorts();
            SetSerialPorts();
            RestoreAdvancedSettings(isForcedUDP);

            EthernetOptionEnabled = true;
            // Ethernet is always enabled as an option. SelectedIP stays null when the registry
            // gave no addresses.
            SelectedIP = IPAddresses.FirstOrDefault();
            if (SerialPorts.Count > 0)
            {
                SelectedSerialPort = SerialPorts.First();
            }

            if (BluetoothPorts.Count > 0)
            {
                SelectedBluetoothPort = BluetoothPorts.First();
            }

            // Matches by substring of each entry's display text. For example, a saved port of
            // "COM4" selects the first entry whose text contains "COM4", replacing the first-entry
            // default above.
            if (lastKnownGoodPort != null)
            {
                foreach (SerialPortInfo sp in SerialPorts)
                {
                    if (sp.ToString().Contains(lastKnownGoodPort))
                    {
                        SelectedSerialPort = sp;
                        break;
                    }
                }

                foreach (SerialPortInfo sp in BluetoothPorts)
                {
                    if (sp.ToString().Contains(lastKnownGoodPort))
                    {
                        SelectedBluetoothPort = sp;
                        break;
                    }
                }
            }
        }

        public ObservableCollection<string> IPAddresses { get; set; } = new ObservableCollection<string>();

        public ObservableCollection<Machine> Machines { get; set; } = new ObservableCollection<Machine>();

        public bool SaveToRegistry { get; set; } = true;

        public event PropertyChangedEventHandler PropertyChanged;

        public string SelectedIP
        {
            get => selectedIP;
            set
            {
                if (selectedIP != value)
                {
                    selectedIP = value;
                    NotifyPropertyChanged();
                }
            }
        }

        public SerialPortInfo SelectedSerialPort
        {
            get => selectedSerialPort;
            set
            {
                if (selectedSerialPort != value)
                {
                    selectedSerialPort = value;
                    NotifyPropertyChanged();
                }
            }
        }

        public SerialPortInfo SelectedBluetoothPort
        {
            get => selectedBluetoothPort;
            set
            {
                if (selectedBluetoothPort != value)
                {
                    selectedBluetoothPort = value;
                    NotifyPropertyChanged();
                }
            }
        }

        public ObservableCollection<SerialPortInfo> SerialPorts { get => serialPorts; set => serialPorts = value; }

        public ObservableCollection<SerialPortInfo> BluetoothPorts { get => bluetoothPorts; set => bluetoothPorts = value; }

        public bool ConnectInProgress { get; private set; }

        public Machine SelectedMachine
        {
            get => selectedMachine;
            set
            {
                if (selectedMachine != value)
                {
                    selectedMachine = value;
                    NotifyPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Also turns the config button on when the user switches away from knowing the IP,
        /// provided config is allowed. It does not touch DontKnowIPAddress.
        /// </summary>
        public bool KnowIPAddress
        {
            get => knowIPAddress;
            set
            {
                if (knowIPAddress != value)
                {
                    knowIPAddress = value;
                    ShowConfigButton = !knowIPAddress && showConfigAllowed;
                    NotifyPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Choosing discovery mode enables the machine list and, where allowed, the config button.
        /// </summary>
        public bool DontKnowIPAddress
        {
            get => dontKnowIpAddress;
            set
            {
                if (dontKnowIpAddress != value)
                {
                    dontKnowIpAddress = value;
                    ShowConfigButton = value && showConfigAllowed;
                    MachineListEnabled = value;
                    NotifyPropertyChanged();
                }
            }
        }

        public bool EthernetOptionEnabled
        {
            get => ethernetOptionEnabled;
            set
            {
                if (ethernetOptionEnabled != value)
                {
                    ethernetOptionEnabled = value;
                    NotifyPropertyChanged();
                }
            }
        }

        public bool SerialOptionEnabled
        {
            get => serialOptionEnabled;
            set
            {
                if (serialOptionEnabled != value)
                {
                    serialOptionEnabled = value;
                    NotifyPropertyChanged();
                }
            }
        }

        public bool ShowSerialCombo
        {
            get => showSerialCombo;
            set
            {
                if (showSerialCombo != value)
                {
                    showSerialCombo = value;
                    NotifyPropertyChanged();
                }
            }
        }

        public bool BluetoothOptionEnabled
        {
            get => bluetoothOptionEnabled;
            set
            {
                if (bluetoothOptionEnabled != value)
                {
                    bluetoothOptionEnabled = value;
                    NotifyPropertyChanged();
                }
            }
        }

        public bool ShowBluetoothCombo
        {
            get => showBluetoothCombo;
            set
            {
                if (showBluetoothCombo != value)
                {
                    showBluetoothCombo = value;
                    NotifyPropertyChanged();
                }
            }
        }

        public bool ShowHelpConnecting
        {
            get => showHelpConnecting;
            set
            {
                if (showHelpConnecting != value)
                {
                    showHelpConnecting = value;
                    NotifyPropertyChanged();
                }
            }
        }

        public bool ShowConfigButton
        {
            get => showConfigButton;
            set
            {
                if (showConfigButton != value)
                {
                    showConfigButton = value;
                    NotifyPropertyChanged();
                }
            }
        }

        public bool KnowIPOptionEnabled
        {
            get => knowIPOptionEnabled;
            set
            {
                if (knowIPOptionEnabled != value)
                {
                    knowIPOptionEnabled = value;
                    NotifyPropertyChanged();
                }
            }
        }

        public bool DontKnowIPOptionEnabled
        {
            get => dontKnowIPOptionEnabled;
            set
            {
                if (dontKnowIPOptionEnabled != value)
                {
                    dontKnowIPOptionEnabled = value;
                    NotifyPropertyChanged();
                }
            }
        }

        public bool MachineListEnabled
        {
            get => machineListEnabled;
            set
            {
                if (machineListEnabled != value)
                {
                    machineListEnabled = value;
                    NotifyPropertyChanged();
                }
            }
        }

        public bool StopVisible
        {
            get => stopVisible;
            set
            {
                if (stopVisible != value)
                {
                    stopVisible = value;
                    NotifyPropertyChanged();
                }
            }
        }

        /// <summary>
        /// ShowHelpConnecting is worked out from the Ethernet and Bluetooth flags, so the help is
        /// hidden whenever only serial is chosen. The combo is shown only if at least one
        /// non-Bluetooth port exists.
        /// </summary>
        public bool IsSerialConnection
        {
            get => isSerialConnection;
            set
            {
                if (isSerialConnection != value)
                {
                    isSerialConnection = value;
                    ShowSerialCombo = isSerialConnection && serialPorts.Count > 0;
                    ShowHelpConnecting = isEthernetConnection || isBluetoothConnection;
                    NotifyPropertyChanged();
                }
            }
        }

        public bool IsBluetoothConnection
        {
            get => isBluetoothConnection;
            set
            {
                if (isBluetoothConnection != value)
                {
                    isBluetoothConnection = value;
                    ShowBluetoothCombo = isBluetoothConnection && bluetoothPorts.Count > 0;
                    ShowHelpConnecting = isEthernetConnection || isBluetoothConnection;
                    NotifyPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Switching to Ethernet enables both the know-IP and the don't-know-IP choices, and
        /// switching away disables them.
        /// </summary>
        public bool IsEthernetConnection
        {
            get => isEthernetConnection;
            set
            {
                if (isEthernetConnection != value)
                {
                    isEthernetConnection = value;
                    KnowIPOptionEnabled = DontKnowIPOptionEnabled = value;
                    NotifyPropertyChanged();
                }
            }
        }

        public int NumberOfSavedAddresses
        {
            get => numberOfSavedAddresses;
            set
            {
                if (numberOfSavedAddresses != value)
                {
                    numberOfSavedAddresses = value;
                    NotifyPropertyChanged();
                }
            }
        }

        public bool ShowAdvancedOptions
        {
            get => showAdvancedOptions;
            set
            {
                if (showAdvancedOptions != value)
                {
                    showAdvancedOptions = value;
                    NotifyPropertyChanged();
                }
            }
        }

        public int Width
        {
            get => width;
            set
            {
                if (width != value)
                {
                    width = value;
                    NotifyPropertyChanged();
                }
            }
        }

        public int Height
        {
            get => height;
            set
            {
                if (height != value)
                {
                    height = value;
                    NotifyPropertyChanged();
                }
            }
        }

        public int Timeout
        {
            get => timeout;
            set
            {
                if (timeout != value)
                {
                    timeout = value;
                    NotifyPropertyChanged();
                }
            }
        }

        public int Retries
        {
            get => retries;
            set
            {
                if (retries != value)
                {
                    retries = value;
                    NotifyPropertyChanged();
                }
            }
        }

        public string ComPort
        {
            get => comPort;
            set
            {
                if (comPort != value)
                {
                    comPort = value;
                    NotifyPropertyChanged();
                }
            }
        }

        public bool IsUDP
        {
            get => isUDP;
            set
            {
                if (isUDP != value)
                {
                    isUDP = value;
                    NotifyPropertyChanged();
                }
            }
        }

        public bool IsTCP
        {
            get => isTCP;
            set
            {
                if (isTCP != value)
                {
                    isTCP = value;
                    NotifyPropertyChanged();
                }
            }
        }

        public bool RememberTcpUdp { get; set; }

        /// <summary>
        /// Reads as the inverse of forcedUDP, so protocol selection is disabled whenever UDP was
        /// forced at Initialize.
        /// </summary>
        public bool ProtocolSelectEnabled
        {
            get => !forcedUDP;
            set
            {
                if (value != !forcedUDP)
                {
                    forcedUDP = !value;
                    NotifyPropertyChanged();
                }
            }
        }

        public bool UseMulticast
        {
            get => useMulticast;
            set
            {
                if (useMulticast != value)
                {
                    useMulticast = value;
                    NotifyPropertyChanged();
                }
            }
        }

        public bool SpecifyCommPort
        {
            get => specifyCommPort;
            set
            {
                if (specifyCommPort != value)
                {
                    specifyCommPort = value;
                    NotifyPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Loads the adapters only if none are cached. Failures while loading are ignored and lead
        /// to the not-connected message. Otherwise the first adapter's IP is put into the localized
        /// explanation text.
        /// </summary>
        public string GetIPHelpTipText()
        {
            try
            {
                if (Adapters == null || Adapters.Count == 0)
                    Adapters = Functions.GetNetworkAdapters();
            }
            catch { }

            if (Adapters != null)
            {
                if (Adapters.Count > 0)
                {
                    return string.Format(Localizer.GetLocalizedUIString("Message_WhatIsIPAddress"), Adapters[0].adapterIP);
                }
                else
                {
                    return Localizer.GetLocalizedUIString("Error_NetworkAdapterNotConnected");
                }
            }
            else
            {
                return Localizer.GetLocalizedUIString("Error_NetworkAdapterNotConnected");
            }
        }

        /// <summary>
        /// CallerMemberName fills in the calling property's name, so each setter raises the event
        /// for itself.
        /// </summary>
        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Keeps only the ports flagged as Bluetooth. It assigns the backing field, so no change is
        /// raised for BluetoothPorts itself. If enumeration throws, the old list and option state
        /// are kept.
        /// </summary>
        private void SetBluetoothPorts()
        {
            try
            {
                List<SerialPortInfo> ports = LEAL_SerialConnection.GetSerialPortList();
                bluetoothPorts = new ObservableCollection<SerialPortInfo>(ports.Where(p => p.Bluetooth));
                BluetoothOptionEnabled = bluetoothPorts.Count > 0;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Builds the complement of SetBluetoothPorts from a second enumeration: every port not
        /// flagged as Bluetooth.
        /// </summary>
        private void SetSerialPorts()
        {
            try
            {
                List<SerialPortInfo> ports = LEAL_SerialConnection.GetSerialPortList();
                serialPorts = new ObservableCollection<SerialPortInfo>(ports.Where(p => !p.Bluetooth));
                SerialOptionEnabled = serialPorts.Count > 0;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Reads the values in a fixed order inside one try. If the key is missing, or any value
        /// that is cast to int is missing, an exception stops the method there and every later
        /// setting keeps its default. Only the multicast and remote-finder flags have their own
        /// fallbacks.
        /// </summary>
        private void RestoreAdvancedSettings(bool isForcedUDP)
        {
            forcedUDP = isForcedUDP;
            try
            {
                // The key is opened read-only. When it does not exist, key is null and the next
                // line throws into the outer catch.
                RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Zalberix Electric\WeldManager");
                IPAddresses.Add((string)key.GetValue("ipAddress"));
                NumberOfSavedAddresses = (int)key.GetValue("numSavedMachines");
                // Adds the saved slots 0 to N-1 after the ipAddress entry and skips duplicates. So
                // if ipAddress and LastConnection0 hold the same address, it appears only once.
                for (int i = 0; i < NumberOfSavedAddresses; i++)
                {
                    string ip = (string)key.GetValue("LastConnection" + i);
                    if (ip != null)
                    {
                        if (!IPAddresses.Contains(ip))
                        {
                            IPAddresses.Add(ip);
                        }
                    }
                }

                // The stored value 0 means serial. Any other value selects Ethernet, and Bluetooth
                // is never restored here.
                int connectionType = (int)key.GetValue("connectionType");
                if (connectionType == 0)
                {
                    IsSerialConnection = true;
                }
                else
                {
                    IsEthernetConnection = true;
                }

                Width = (int)key.GetValue("connectFormWidth");
                Height = (int)key.GetValue("connectFormHeight");
                // The stored timeout is multiplied by 100. SaveSettingsToRegistry divides by 100,
                // so a timeout of 1050 is saved as 10 and comes back as 1000.
                Timeout = (System.Convert.ToInt32((int)key.GetValue("tbTimeout")) * 100);
                Retries = (System.Convert.ToInt32((int)key.GetValue("tbRetries")));
                ComPort = (string)key.GetValue("comPort");
                // The fields are written directly, so no PropertyChanged is raised for IsUDP or
                // IsTCP. A nonzero rbTcp selects TCP unless UDP was forced.
                if (isForcedUDP)
                {
                    isUDP = true;
                }
                else
                {
                    if ((int)key.GetValue("rbTcp") != 0)
                    {
                        isTCP = true;
                    }
                    else
                    {
                        isUDP = true;
                    }
                }

                lastKnownGoodPort = (string)key.GetValue("lastKnownGoodPort");
                try
                {
                    UseMulticast = Convert.ToBoolean((int)key.GetValue("useMulticast"));
                }
                catch
                {
                    UseMulticast = false;
                }

                remoteMachineURL = (string)key.GetValue("remoteMachineFinderURL");
                try
                {
                    enableRemoteMachineFinder = Convert.ToBoolean((int)key.GetValue("enableRemMachineFinder"));
                }
                catch
                {
                    enableRemoteMachineFinder = false;
                }

                key.Close();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Reloads the adapter list, and adapterError reports why no usable adapter was found. The
        /// error starts as the not-connected message, is replaced with details when enumeration
        /// throws, and is cleared only when some adapter has an address other than 0.0.0.0.
        /// </summary>
        public void RefreshAdapterList(out string adapterError)
        {
            adapterError = Localizer.GetLocalizedUIString("Error_NetworkAdapterNotConnected");
            try
            {
                adapters = new List<NetworkAdapter>();
                Functions.GetAdapterFromNetworkInterface(ref adapters);
            }
            catch (ManagementException m)
            {
                adapterError = m.Message;
                adapterError += Environment.NewLine;
                adapterError += m.ErrorCode.ToString();
                adapterError += Environment.NewLine;

                if (m.ErrorInformation != null)
                {
                    adapterError += "Description: " + m.ErrorInformation["Description"]?.ToString();
                    adapterError += Environment.NewLine;
                    adapterError += "Operation: " + m.ErrorInformation["Operation"]?.ToString();
                    adapterError += Environment.NewLine;
                    adapterError += "ParameterInfo: " + m.ErrorInformation["ParameterInfo"]?.ToString();
                    adapterError += Environment.NewLine;
                    adapterError += "ProviderName: " + m.ErrorInformation["ProviderName"]?.ToString();
                    adapterError += Environment.NewLine;
                    adapterError += "StatusCode: " + String.Format("{0:x}", m.ErrorInformation["StatusCode"]);
                    adapterError += Environment.NewLine;
                    adapterError += "ErrorCode: " + String.Format("{0:x}", m.ErrorCode);
                    adapterError += Environment.NewLine;
                }
            }
            catch (UnauthorizedAccessException ua)
            {
                adapterError = Localizer.GetLocalizedUIString("ErrorCode_EthernetAccessDenied");
                adapterError += Environment.NewLine;
                adapterError += ua.Message;
                adapterError += Environment.NewLine;
                if (ua.HelpLink != null)
                    adapterError += "\n(" + ua.HelpLink + ")";
            }
            catch (Exception e)
            {
                adapterError = e.ToString();
            }

            if (adapters == null)
                return;

            // Keeps the finder's socket array the same length as the adapter list, so that
            // interfaceIndex values from later searches point at matching entries.
            if (adapters.Count != machineFinder?.Sockets.Length)
            {
                machineFinder.InitSockets(adapters.Count);
            }

            // One adapter with a real address is enough to clear the error. Adapters that have no
            // address stay in the list.
            foreach (NetworkAdapter n in adapters)
            {
                if (n.adapterIP != "0.0.0.0")
                {
                    adapterError = string.Empty;
                    break;
                }
            }
        }

        /// <summary>
        /// Checks whether any running process name contains "csacontrol", using a case-sensitive
        /// substring match.
        /// </summary>
        public bool CiscoAgentRunning()
        {
            Process[] processes = Process.GetProcesses();
            foreach (Process p in processes)
            {
                if (p.ProcessName.Contains("csacontrol"))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Rebuilds Machines from scratch: optional robots first, then welders from the local
        /// finder, keeping the first entry for each MAC text. Any exception stops the search and
        /// leaves whatever was already added. The remote finder is consulted only when nothing was
        /// found locally.
        /// </summary>
        public async Task FindMachines(bool includeRobots)
        {
            List<MachineFinderRecord> mfRecords = new List<MachineFinderRecord>();
            try
            {
                Machines.Clear();
                if (includeRobots)
                {
                    FanucFinder ff = new FanucFinder();
                    List<FanucFinderRecord> robots = ff.FindRobots();
                    foreach (FanucFinderRecord robot in robots)
                    {
                        Machine m = new Machine();

                        MachineFinderRecord mf = robot.ToMachineFinderRecord();
                        m.MFRecord = mf;
                        m.ImageKey = "imgRobot";
                        m.IPAddress = mf.ip.ToString();
                        m.ModelName = mf.modelName;
                        m.Name = mf.prodMonName;
                        m.MACAddress = string.Empty;
                        Machines.Add(m);
                    }
                }

                // Blocks until the finder returns its records for the current adapters.
                // UseMulticast chooses how the finder searches.
                mfRecords = await machineFinder.FindMachinesAsync(adapters, UseMulticast);
                foreach (MachineFinderRecord mfRecord in mfRecords)
                {
                    Machine m = new Machine
                    {
                        MFRecord = mfRecord,
                        IPAddress = mfRecord.ip.ToString(),
                        ModelName = mfRecord.modelName,
                        Name = mfRecord.prodMonName,
                        MACAddress = Functions.MacToString(mfRecord.machineMAC)
                    };

                    // An interfaceIndex of -1 marks a record with no local adapter. Such records
                    // get no adapter details and the default image.
                    if (mfRecord.interfaceIndex != -1)
                    {
                        m.NetworkAdapter = adapters[mfRecord.interfaceIndex].adapterDescription;
                        m.AdapterIP = adapters[mfRecord.interfaceIndex].adapterIP;
                    }

                    if (mfRecord.interfaceIndex != -1)
                    {
                        m.ImageKey = adapters[mfRecord.interfaceIndex].interfaceType == NetworkInterfaceType.Wireless80211 ? "imgWIFI" : "img455M";
                    }
                    else
                    {
                        m.ImageKey = "img455M";
                    }

                    // Duplicates are dropped by MAC text. Robots carry an empty MAC, so a finder
                    // record whose MAC text is also empty would be skipped.
                    if (Machines.Any(s => s.MACAddress == m.MACAddress)) { continue; }
                    Machines.Add(m);
                }
            }
            catch
            {
            }

            // The remote search also runs after a failed local search, as long as no machines were
            // added before the failure.
            if (Machines.Count == 0)
            {
                await FindRemoteMachines();
            }
        }

        /// <summary>
        /// Does nothing unless the registry enabled the remote finder. It appends records from
        /// remoteMachineURL with the same MAC de-duplication as FindMachines, and errors are
        /// swallowed.
        /// </summary>
        public async Task FindRemoteMachines()
        {
            if (!enableRemoteMachineFinder)
            {
                return;
            }

            try
            {
                // Once a remote search has run, later calls keep querying remotely even when
                // Machines already has entries.
                if ((Machines.Count == 0) || usingRemoteMachineFinder)
                {
                    usingRemoteMachineFinder = true;
                    List<MachineFinderRecord> mfRecords = await machineFinder.FindMachinesAsync(remoteMachineURL);
                    foreach (MachineFinderRecord mfRecord in mfRecords)
                    {
                        Machine m = new Machine
                        {
                            MFRecord = mfRecord,
                            IPAddress = mfRecord.ip.ToString(),
                            ModelName = mfRecord.modelName,
                            Name = mfRecord.prodMonName,
                            MACAddress = Functions.MacToString(mfRecord.machineMAC)
                        };

                        if (mfRecord.interfaceIndex != -1)
                        {
                            m.NetworkAdapter = adapters[mfRecord.interfaceIndex].adapterDescription;
                            m.AdapterIP = adapters[mfRecord.interfaceIndex].adapterIP;
                        }

                        if (Machines.Any(s => s.MACAddress == m.MACAddress)) { continue; }
                        Machines.Add(m);
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Sends an 18-byte frame with flag 0 to every discovered machine that has a local socket,
        /// then, unless unblinkOnly is set, a frame with flag 1 to the selected machine only.
        /// Layout: bytes 0 to 3 hold s_r after conv_endian, 4 to 9 the adapter MAC, 10 to 15 the
        /// machine MAC, 16 the flag, and 17 zero.
        /// </summary>
        public void SendBlinkRequest(bool unblinkOnly = false)
        {
            MachineFinderRecord mf;
            byte[] outBuff = new byte[18];
            UInt32 s_r = 0x1234567A;

            Socket[] sockets = machineFinder.Sockets;

            // Machines without a finder record, such as robots with no record, or without a local
            // adapter or socket cannot be addressed and are skipped.
            foreach (Machine m in Machines)
            {
                mf = m.MFRecord;
                if (mf == null)
                {
                    continue;
                }

                if (mf.interfaceIndex == -1)
                {
                    continue;
                }

                if (sockets[mf.interfaceIndex] == null)
                {
                    continue;
                }

                Array.Copy(BitConverter.GetBytes(Functions.conv_endian(s_r)), 0, outBuff, 0, 4);
                // Parses the adapter MAC back out of its text form. Each byte is read as two hex
                // digits at offsets 0, 3, 6 and so on, so the text must put one separator between
                // pairs.
                for (int i = 0; i < 6; i++)
                    outBuff[i + 4] = Convert.ToByte(Functions.MacToString(adapters[mf.interfaceIndex].adapterMAC).Substring(i * 3, 2), 16);
                Array.Copy(mf.machineMAC, 0, outBuff, 10, 6);
                outBuff[16] = 0; outBuff[17] = 0;

                if (sockets[mf.interfaceIndex].EnableBroadcast)
                {
                    IPEndPoint endPoint = new IPEndPoint(IPAddress.Broadcast, multicastPort);
                    sockets[mf.interfaceIndex].SendTo(outBuff, endPoint);
                }
                else
                {
                    IPEndPoint multicastEndPoint = new IPEndPoint(multicastIP, multicastPort);
                    sockets[mf.interfaceIndex].SendTo(outBuff, 0, outBuff.Length, SocketFlags.None, multicastEndPoint);
                }

                // Leaves 5 ms between successive frames.
                Thread.Sleep(5);
            }
            // The loop above already sent flag 0 to everyone, so returning here leaves every
            // machine unblinked. Shutdown relies on this.
            if (unblinkOnly || selectedMachine == null)
            {
                return;
            }

            mf = selectedMachine.MFRecord;
            if (mf.interfaceIndex == -1)
            {
                return;
            }

            if (sockets[mf.interfaceIndex] == null)
            {
                return;
            }

            Array.Copy(BitConverter.GetBytes(Functions.conv_endian(s_r)), 0, outBuff, 0, 4);
            for (int i = 0; i < 6; i++) outBuff[i + 4] = Convert.ToByte(Functions.MacToString(adapters[mf.interfaceIndex].adapterMAC).Substring(i * 3, 2), 16);
            Array.Copy(mf.machineMAC, 0, outBuff, 10, 6);
            // Flag 1 is sent only to the selected machine, after the reset pass, so at most one
            // machine is left blinking.
            outBuff[16] = 1; outBuff[17] = 0;

            if (sockets[mf.interfaceIndex].EnableBroadcast)
            {
                IPEndPoint endPoint = new IPEndPoint(IPAddress.Broadcast, multicastPort);
                sockets[mf.interfaceIndex].SendTo(outBuff, endPoint);
            }
            else
            {
                IPEndPoint multicastEndPoint = new IPEndPoint(multicastIP, multicastPort);
                sockets[mf.interfaceIndex].SendTo(outBuff, 0, outBuff.Length, SocketFlags.None, multicastEndPoint);
            }

            // Records which machine was blinked for the caller.
            resultMfRec = selectedMachine.MFRecord;
        }

        /// <summary>
        /// Disconnects and forgets any previous result, so that ResultConnection is only ever a
        /// connection from the latest successful attempt.
        /// </summary>
        private void DropExistingConnection()
        {
            if (ResultConnection != null)
            {
                ResultConnection.Disconnect(false);
                ResultConnection = null;
            }
        }

        /// <summary>
        /// Kills the worker and restores the controls. Nothing in this method raises
        /// ConnectComplete.
        /// </summary>
        public void StopConnecting()
        {
            if (connectThread != null)
            {
                connectThread.Abort();
                connectThread = null;
            }
            EnableControls(true);
        }

        /// <summary>
        /// Runs on the caller's thread. It resets the per-attempt state, checks the adapter, and in
        /// discovery mode works out which address to dial before starting ConnectThread. Validation
        /// failures throw to the caller after dropping any existing connection, and later failures
        /// arrive through ConnectComplete.
        /// </summary>
        public void ConnectToMachine(Func<List<string>, string> portSelectFunc)
        {
            useAlternateIP = false;
            selectPort = portSelectFunc;
            try
            {
                DropExistingConnection();
                altMacAddress = null;

                // Reset on each attempt. Only the alternate-IP branch below turns it off again.
                rememberIP = true;

                if (!HaveGoodEthernetAdapter())
                {
                    throw new InvalidOperationException(Localizer.GetLocalizedUIString("Error_NetworkAdapterNotConnected"));
                }

                if (IsEthernetConnection && DontKnowIPAddress)
                {
                    if (SelectedMachine == null)
                    {
                        throw new InvalidOperationException(Localizer.GetLocalizedUIString("Error_MustSelectWelder"));
                    }

                    MachineFinderRecord mfRec = SelectedMachine.MFRecord;
                    // A machine on the same subnet as an adapter, or one found through the remote
                    // finder, is dialed at its reported address. Anything else needs the machine's
                    // alternate-IP support.
                    if (!SelectedIPWithinSubnet() && !usingRemoteMachineFinder)
                    {
                        if (!mfRec.supportsAltIP)
                        {
                            throw new InvalidOperationException(Localizer.GetLocalizedUIString("Error_NoAltIP"));
                        }
                        // find out if in any adapter's network range...
                        bool found = false;
                        // Uses the machine's own alternate address when it falls inside any
                        // adapter's network. Adapters with a zero IP or mask are ignored.
                        foreach (NetworkAdapter na in adapters)
                        {
                            UInt32 hostIP = BitConverter.ToUInt32(IPAddress.Parse(na.adapterIP).GetAddressBytes(), 0);
                            UInt32 hostSubnet = BitConverter.ToUInt32(IPAddress.Parse(na.adapterSubnet).GetAddressBytes(), 0);
                            if (hostIP == 0 ||
                                hostSubnet == 0)
                            {
                                continue;
                            }

                            if ((hostIP & hostSubnet) == (BitConverter.ToUInt32(mfRec.altIp.GetAddressBytes(), 0) & hostSubnet))
                            {
                                found = true;
                                break;
                            }
                        }

                        IPAddress guessedIP = null;
                        if (!found)
                        {
                            int iterations = 0;
                            bool haveIP = true;

                            // Without a local adapter there is nothing to guess from. The attempt
                            // ends here with no thread started and no ConnectComplete raised.
                            if (mfRec.interfaceIndex == -1)
                            {
                                return;
                            }

                            UInt32 hostIP = BitConverter.ToUInt32(IPAddress.Parse(adapters[mfRec.interfaceIndex].adapterIP).GetAddressBytes(), 0);
                            UInt32 hostSubnet = BitConverter.ToUInt32(IPAddress.Parse(adapters[mfRec.interfaceIndex].adapterSubnet).GetAddressBytes(), 0);
                            Random rand = new Random();
                            //try to guess the IP, return first one that is not in the ARP table
                            do
                            {
                                UInt32 tmp = (UInt32)rand.Next();
                                tmp &= ~hostSubnet;
                                tmp |= (hostIP & hostSubnet);
                                if (tmp == hostIP)
                                {   //if it's the same as our adapters address, try again
                                    continue;
                                }

                                if ((tmp & ~hostSubnet) == 0)
                                {                               //if network address, try again
                                    continue;
                                }

                                if ((tmp & ~hostSubnet) == (UInt32.MaxValue & ~hostSubnet))
                                {           //if broadcast address, try again
                                    continue;
                                }

                                // A candidate that passes the filters counts as free unless the
                                // ARP lookup below answers.
                                haveIP = false;

                                guessedIP = new IPAddress(BitConverter.GetBytes(tmp));
                                Int64 macAddr = 0;
                                Int32 macAddrLen = 6;
                                // A successful ARP reply means some host already owns the address,
                                // so haveIP stays true and the loop tries again.
                                if (SendARP(BitConverter.ToUInt32(guessedIP.GetAddressBytes(), 0), 0, ref macAddr, ref macAddrLen) == 0)
                                {
                                    haveIP = true;
                                }
                            }
                            // The counter also advances on every rejected candidate, because
                            // continue in a do-while jumps to this test. That gives at most 11
                            // passes, after which the last candidate is kept even if it was taken.
                            while (haveIP &&
                                  (iterations++ < 10));
                        }
                        else
                        {
                            guessedIP = mfRec.altIp;
                        }

                        // From here on the connection is made to the temporary address, with the
                        // machine's MAC supplied explicitly. rememberIP is cleared so that this
                        // address is not saved as ipAddress.
                        useAlternateIP = true;
                        SelectedIP = guessedIP.ToString();

                        altMacAddress = new byte[6];
                        Array.Copy(mfRec.machineMAC, altMacAddress, 6);
                        rememberIP = false;
                    }
                    else
                    {
                        // The machine is reachable at the address it reported, so that address is
                        // dialed normally.
                        SelectedIP = mfRec.ip.ToString();
                    }
                }

                connectThread = new Thread(new ThreadStart(ConnectThread));
                connectThread.Start();
            }
            catch (Exception)
            {
                // Any failure before the thread starts is passed on to the caller unchanged, after
                // making sure no stale connection remains.
                DropExistingConnection();
                throw;
            }
        }

        /// <summary>
        /// Worker body. It picks the port and transport from the current selections, connects, and
        /// always finishes by raising ConnectComplete, except when the thread is aborted. Controls
        /// are disabled only once the port and transport have been worked out.
        /// </summary>
        private void ConnectThread()
        {
            LEAL_Connection conn = null;
            string ipAddr = null;
            string strError;
            try
            {
                bool serialConn = false;
                bool tcpConn = true;

                ipAddr = SelectedIP;
                // Priority order: an explicitly specified port, then the selected serial port,
                // then the selected Bluetooth port, otherwise no port. With Bluetooth chosen but
                // no Bluetooth ports, the attempt fails with the localized message.
                if (SpecifyCommPort)
                {
                    comPort = ComPort;
                }
                else if (IsSerialConnection)
                {
                    if (SerialPorts.Count > 0)
                    {
                        comPort = SelectedSerialPort.ComPort;
                    }
                }
                else if (IsBluetoothConnection)
                {
                    if (BluetoothPorts.Count > 0)
                    {
                        comPort = SelectedBluetoothPort.ComPort;
                    }
                    else
                    {
                        throw new Exception(Localizer.GetLocalizedUIString("msg_NoBT"));
                    }
                }
                else
                {
                    comPort = null;
                }

                // Serial and Bluetooth both use the serial connection type. For IP, TCP is the
                // default unless IsUDP is set.
                if (IsSerialConnection || IsBluetoothConnection)
                {
                    serialConn = true;
                }
                else
                {
                    if (IsUDP)
                        tcpConn = false;
                }

                byte[] mac = altMacAddress;
                EnableControls(false);
                if (serialConn)
                {
                    conn = new LEAL_SerialConnection(KeepConnectionAlive, AutoReconnect);
                    ((LEAL_SerialConnection)conn).BlueTooth = IsBluetoothConnection;
                }
                else
                {
                    bool isVirtualPort = false;
                    if (ipAddr.Contains("127.0.0.1") || ipAddr.ToLower().Contains("localhost"))
                    {
                        ipAddr = "127.0.0.1";
                        tcpConn = true;
                        isVirtualPort = true;
                    }

                    // Normally the MAC comes from the finder's last results, looked up by exact IP
                    // text, and it is null if the machine was never discovered. In alternate-IP
                    // mode the MAC captured in ConnectToMachine is kept.
                    if (!useAlternateIP)
                    {
                        mac = machineFinder.Machines.FirstOrDefault(m => m.ip.ToString() == ipAddr)?.machineMAC;
                    }

                    if (tcpConn)
                    {
                        conn = new LEAL_TcpConnection(ipAddr, 4321, mac, KeepConnectionAlive, AutoReconnect, useAlternateIP);
                        ((LEAL_IpConnection)conn).IsVirtualPort = isVirtualPort;
                    }
                    else
                    {
                        conn = new LEAL_UdpConnection(ipAddr, 4321, mac, KeepConnectionAlive, AutoReconnect, useAlternateIP);
                    }
                }

                // All settings have to be applied before Connect, which uses them during the
                // connect itself.
                conn.Timeout = Timeout;
                conn.Retries = Retries;
                conn.SaveConnectPropertiesToRegistry = SaveToRegistry;
                conn.SelectPort = selectPort;
                conn.Connect(comPort, false);

                // The port name the connection reports is remembered, and SaveSettingsToRegistry
                // stores it below.
                lastKnownGoodPort = conn.ComPortName;

                ResultConnection = conn;
                ConnectSuccess();
                // Settings are saved only after a successful connect, so a failed attempt never
                // overwrites the stored settings.
                SaveSettingsToRegistry(); //we only want to save this info if connection was successful and shutdown is normal...
                OnConnectComplete(string.Empty);
                return;
            }
            catch (ArcLinkError e)
            {
                strError = string.Format(Localizer.GetLocalizedUIString("Error_ArcLink"), Localizer.GetLocalizedEnumString(e.error));
            }
            catch (ServerException e)
            {
                strError = string.Format(Localizer.GetLocalizedUIString("Error_ConnectFailed"), Localizer.GetLocalizedEnumString(e.error));
                if (e.customMessage != "")
                    strError += "\n(" + e.customMessage + ")";

                // For IP connections, the local and target addresses are added to the server error
                // text to help diagnose it.
                string clientIP = string.Empty;
                if (conn is LEAL_IpConnection)
                {
                    clientIP = ((LEAL_IpConnection)conn).LocalEndPointAddress;
                }

                strError += "\nHost IP: ";
                strError += string.IsNullOrEmpty(clientIP) ? "empty address" : clientIP;
                strError += "\nTarget IP: ";
                strError += string.IsNullOrEmpty(ipAddr) ? "empty address" : ipAddr;
            }
            catch (Exception e)
            {
                strError = e.Message;
            }

            // Shared failure path. It drops any partly built result, re-enables the controls, and
            // reports the error text.
            DropExistingConnection();
            EnableControls(true);
            OnConnectComplete(strError);
        }

        private void ConnectSuccess()
        {
            EnableControls(true);
        }

        /// <summary>
        /// Serial and Bluetooth always pass. For Ethernet, any adapter with a nonzero IP passes,
        /// and so does a loopback target even when no adapter is usable.
        /// </summary>
        public bool HaveGoodEthernetAdapter()
        {
            if (!IsEthernetConnection)
                return true;

            if (adapters != null)
            {
                foreach (NetworkAdapter n in adapters)
                {
                    if (BitConverter.ToUInt32(IPAddress.Parse(n.adapterIP).GetAddressBytes(), 0) != 0)
                    {
                        return true;
                    }
                }
            }

            if (SelectedIP == "localhost" ||
                SelectedIP == "127.0.0.1")
            {
                return true;
            }

            return false;
        }

        public bool SelectedIPWithinSubnet()
        {
            if (!IsEthernetConnection)
                return true;

            if (DontKnowIPAddress)
            {
                MachineFinderRecord mfRec = SelectedMachine.MFRecord;
                foreach (NetworkAdapter na in adapters)
                {
                    UInt32 hostIP = BitConverter.ToUInt32(IPAddress.Parse(na.adapterIP).GetAddressBytes(), 0);
                    UInt32 hostSubnet = BitConverter.ToUInt32(IPAddress.Parse(na.adapterSubnet).GetAddressBytes(), 0);
                    if (hostIP == 0 ||
                        hostSubnet == 0)
                    {
                        continue;
                    }

                    if ((hostIP & hostSubnet) == (BitConverter.ToUInt32(mfRec.ip.GetAddressBytes(), 0) & hostSubnet))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Stops any blinking, releases the finder sockets and kills a pending worker. It then
        /// saves settings only when a connection exists and SaveToRegistry is still true. With no
        /// connection, SaveToRegistry is forced to false.
        /// </summary>
        public void Shutdown()
        {
            SendBlinkRequest(true);
            machineFinder.ResetSockets();

            if (connectThread != null)
            {
                connectThread.Abort();
                connectThread = null;
            }

            // The connection receives the same save preference, so that it handles its own connect
            // properties the same way.
            if (ResultConnection != null)
            {
                ResultConnection.SaveConnectPropertiesToRegistry = SaveToRegistry;
            }
            else
            {
                SaveToRegistry = false;
            }

            if (SaveToRegistry)
            {
                SaveSettingsToRegistry();
            }
        }

        /// <summary>
        /// Opens the key for writing, creating it if it is missing, and writes every setting. All
        /// failures are swallowed, so a partial write can leave some values updated and others not.
        /// </summary>
        public void SaveSettingsToRegistry()
        {
            try
            {
                RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Zalberix Electric\WeldManager", true) ?? Registry.CurrentUser.CreateSubKey(@"Software\Zalberix Electric\WeldManager");
                // Only addresses that were actually dialed, not temporary alternate IPs, become
                // the restored default.
                if (rememberIP && SelectedIP != null)
                {
                    key.SetValue("ipAddress", SelectedIP);
                }

                key.SetValue("connectionType", IsSerialConnection ? 0 : 1, RegistryValueKind.DWord);
                key.SetValue("knowIP", KnowIPAddress ? 0 : 1, RegistryValueKind.DWord);
                key.SetValue("connectFormWidth", Width, RegistryValueKind.DWord);
                key.SetValue("connectFormHeight", Height, RegistryValueKind.DWord);
                // Stored in units of 100, mirroring the multiplication in RestoreAdvancedSettings.
                // The division truncates, so 1099 is saved as 10.
                key.SetValue("tbTimeout", Timeout / 100, RegistryValueKind.DWord);
                key.SetValue("tbRetries", Retries, RegistryValueKind.DWord);
                key.SetValue("useMulticast", useMulticast, RegistryValueKind.DWord);
                // ForceProtocol turns this off, so a forced protocol never overwrites the user's
                // saved choice.
                if (RememberTcpUdp)
                {
                    key.SetValue("rbTcp", IsTCP ? 1 : 0, RegistryValueKind.DWord);
                    key.SetValue("rbUdp", IsUDP ? 1 : 0, RegistryValueKind.DWord);
                }

                if (comPort != null)
                {
                    key.SetValue("comPort", ComPort);
                }

                // Slot 0 always holds the current address, and the other addresses follow from
                // slot 1 without it. With IPAddresses [A, B, C] and B selected, the slots are 0=B,
                // 1=A, 2=C. Older slots beyond those written are left unchanged.
                if (SelectedIP != null)
                {
                    key.SetValue("LastConnection0", SelectedIP);
                }

                key.SetValue("numSavedMachines", NumberOfSavedAddresses, RegistryValueKind.DWord);

                int index = 1;
                for (int i = 0; i < NumberOfSavedAddresses; i++)
                {
                    if (i >= IPAddresses.Count)
                    {
                        break;
                    }

                    if (IPAddresses[i] == SelectedIP)
                    {
                        continue;
                    }

                    key.SetValue("LastConnection" + (index), IPAddresses[i]);
                    index++;
                }
                // If no connection has succeeded and nothing was restored, this value is null.
                if (lastKnownGoodPort != null)
                {
                    key.SetValue("lastKnownGoodPort", lastKnownGoodPort);
                }
                key.Close();
            }
            catch
            {
            } //this is really NOT a fatal error, so just return
        }

        /// <summary>
        /// Lists the connection's ports, each mapped to whether it could be probed. Zero ports give
        /// a single "EN1" entry and one port gives that port, both true and without probing.
        /// Otherwise each port becomes a "port-model" key.
        /// </summary>
        public Dictionary<string, bool> GetPorts(LEAL_Connection conn)
        {
            Dictionary<string, bool> result = new Dictionary<string, bool>();
            string[] ports = conn.GetPortList();
            if (ports.Length == 0)
            {
                result.Add("EN1", true);
            }
            else if (ports.Length == 1)
            {
                result.Add(ports[0], true);
            }

            if (result.Count == 1)
            {
                return result;
            }

            // Each port is taken, connected, read, disconnected and released in turn. A port is
            // marked true only when the whole sequence finished without throwing.
            foreach (string port in ports)
            {
                bool portAcquired = false;
                bool releaseGood = false;
                string moduleModelNumber = string.Empty;
                try
                {
                    conn.AcquirePort(port);
                    portAcquired = true;
                    conn.Connect(port, false);
                    bool test = conn.Connected;
                    // A connected port that cannot report its model number is still counted as
                    // good, and it is labeled with the localized unknown text.
                    try // If Connecting Portal is not set to any device/module this will throw an error
                    {
                        if (test)
                            moduleModelNumber = conn.ReadStringAttribute(0, LEAL.ArcLink.Attributes.General.ModuleModelNumber);
                    }
                    catch (Exception)
                    {
                        moduleModelNumber = Localizer.GetLocalizedUIString("msg_Unknown");
                    }

                    conn.Disconnect(false);
                    conn.ReleasePort();
                    releaseGood = true;
                }
                catch (Exception)
                {
                    if (portAcquired)
                    {
                        try
                        {
                            conn.ReleasePort();
                        }
                        catch
                        {
                        }
                    }
                    portAcquired = releaseGood = false;
                    moduleModelNumber = Localizer.GetLocalizedUIString("ServerError_NoPortCaptured");
                }

                // For example, port "P2" whose acquire throws becomes "P2-" followed by the
                // no-port-captured text, mapped to false.
                string moduleString = port + "-" + moduleModelNumber;
                if (portAcquired && releaseGood)
                {
                    result.Add(moduleString, true);
                }
                else
                {
                    result.Add(moduleString, false);
                }
            }

            return result;
        }

        /// <summary>
        /// Called with false when a worker begins connecting and with true when it ends or is
        /// stopped. StopVisible and ConnectInProgress always hold the opposite of the option flags.
        /// </summary>
        public void EnableControls(bool enable)
        {
            EthernetOptionEnabled = enable;
            SerialOptionEnabled = enable;
            BluetoothOptionEnabled = enable;
            KnowIPOptionEnabled = enable;
            DontKnowIPOptionEnabled = enable;
            MachineListEnabled = enable;
            StopVisible = !enable;
            ConnectInProgress = !enable;
        }

        /// <summary>
        /// Passing true selects UDP. It also clears RememberTcpUdp, so SaveSettingsToRegistry
        /// leaves the saved rbTcp and rbUdp values untouched.
        /// </summary>
        public void ForceProtocol(bool proto)
        {
            IsUDP = proto;
            ProtocolSelectEnabled = false;
            RememberTcpUdp = false;
        }

        public bool UsingRemoteMachineFinderWithNoGateway()
        {
            return usingRemoteMachineFinder && SelectedMachine.MFRecord.gateway.Equals(IPAddress.Parse("0.0.0.0"));
        }

        /// <summary>
        /// Indexes the finder's sockets with the selected machine's interfaceIndex. The machine
        /// must have a record whose index lies within the socket array.
        /// </summary>
        public Socket GetSelectedMachineSocket()
        {
            return machineFinder.Sockets[selectedMachine.MFRecord.interfaceIndex];
        }

        /// <summary>
        /// Invokes the handlers on whatever thread calls it, which is the worker thread when the
        /// call comes from ConnectThread.
        /// </summary>
        protected virtual void OnConnectComplete(string e)
        {
            if (ConnectComplete != null)
            {
                ConnectComplete(this, e);
            }
        }
    }
}
