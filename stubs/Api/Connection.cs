// Stand-in for the machine communication library (LEAL): the connection classes. There is no wire protocol:
// a connection reaches the simulated machine (LEAL.Support.SimulatedMachine) that the data file named by
// LEAL_SIM_CONFIG lists under the connection's address and port (or serial port name).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using LEAL.ArcLink;
using LEAL.LEALObjects;
using LEAL.Support;

namespace LEAL
{
    public class LEAL_Connection
    {
        public delegate bool SendFileProgressHandler(double percent);
        public delegate bool ReadMemoryProgressHandler(double percent);

        public event SendFileProgressHandler OnSendFileProgress;
        public event ReadMemoryProgressHandler OnReadMemoryProgress;

        internal SimulatedMachine machine;
        private bool open;
        private string acquiredPort;

        protected LEAL_Connection(bool keepConnectionAlive, bool autoReconnect)
        {
            ModuleManager = new LEAL_ModuleManager(this);
        }

        public string Address { get; protected set; } = string.Empty;
        public int Port { get; protected set; }
        public string ComPortName { get; protected set; } = string.Empty;
        public bool Connected => open && machine != null && machine.Online;
        public int Timeout { get; set; } = 1000;
        public int Retries { get; set; } = 3;
        public int AutoReconnectAttempts { get; set; }
        public bool PauseKeepAlive { get; set; }
        public bool SaveConnectPropertiesToRegistry { get; set; }
        public Func<List<string>, string> SelectPort { get; set; }
        public Func<string, bool> UserConfirmingPrompt { get; set; }
        public Action<string> UserMessagingPrompt { get; set; }
        public LEAL_ModuleManager ModuleManager { get; }

        public void Connect()
        {
            Connect(null, false);
        }

        public virtual void Connect(string comPort, bool flag = false)
        {
            machine = SimulatedMachine.Find(Address, Port, comPort);
            if (!machine.Online)
            {
                throw new ServerException(ServerError.ConnectionNotEstablished, $"The machine at {Describe()} does not answer");
            }
            ComPortName = string.IsNullOrEmpty(comPort) ? "EN1" : comPort;
            open = true;
            machine.StartHttp();
        }

        protected string Describe() => string.IsNullOrEmpty(Address) ? ComPortName : $"{Address}:{Port}";

        public void Disconnect(bool flag = false)
        {
            open = false;
        }

        public void ResetConnection()
        {
            open = false;
            try { Connect(this is LEALSerial.LEAL_SerialConnection ? ComPortName : null, false); } catch (ServerException) { }
        }

        public string[] GetPortList() => new string[0];
        public void AcquirePort(string port) { acquiredPort = port; }
        public void ReleasePort() { acquiredPort = null; }

        private SimulatedMachine M
        {
            get
            {
                if (!Connected)
                {
                    throw new ArcLinkError(ALError.NotConnected, $"No connection to the machine at {Describe()}");
                }
                return machine;
            }
        }

        public int[] SearchObjects() => Enumerable.Range(0, M.ObjectCount).ToArray();
        public int SearchForObject(int startId, ObjectClass classId) => M.SearchForObject(startId, classId);
        public bool AttributeExists(int objectId, object attributeId) => M.AttributeExists(objectId, Convert.ToInt32(attributeId));
        public string ReadAttribute(int objectId, object attributeId) => M.Read(objectId, Convert.ToInt32(attributeId));
        public string ReadStringAttribute(int objectId, object attributeId, bool flag = false) => ReadAttribute(objectId, attributeId);
        public bool ReadBooleanAttribute(int objectId, object attributeId, bool flag = false) => SimulatedMachine.ToNumber(ReadAttribute(objectId, attributeId)) != 0;
        public byte ReadByteAttribute(int objectId, object attributeId, bool flag = false) => (byte)SimulatedMachine.ToNumber(ReadAttribute(objectId, attributeId));
        public ushort ReadShortAttribute(int objectId, object attributeId, bool flag = false) => (ushort)SimulatedMachine.ToNumber(ReadAttribute(objectId, attributeId));
        public uint ReadLongAttribute(int objectId, object attributeId, bool flag = false) => (uint)SimulatedMachine.ToNumber(ReadAttribute(objectId, attributeId));
        public PropertyType ReadAttributeType(int objectId, object attributeId, bool flag = false) => M.Attribute(objectId, Convert.ToInt32(attributeId)).Type;
        public AttributeEE ReadAttributeEE(int objectId, object attributeId, bool flag = false) => M.Attribute(objectId, Convert.ToInt32(attributeId)).EE ? AttributeEE.RE : AttributeEE.RAM;
        public void WriteAttribute(int objectId, object attributeId, string value) => M.Write(objectId, Convert.ToInt32(attributeId), value, PropertyType.PT_STRING);
        public void WriteBooleanAttribute(int objectId, object attributeId, bool value) => M.Write(objectId, Convert.ToInt32(attributeId), value ? "1" : "0", PropertyType.PT_BOOL);
        public void WriteByteAttribute(int objectId, object attributeId, byte value) => M.Write(objectId, Convert.ToInt32(attributeId), value.ToString(), PropertyType.PT_UCHAR);
        public void WriteLongAttribute(int objectId, object attributeId, uint value) => M.Write(objectId, Convert.ToInt32(attributeId), value.ToString(), PropertyType.PT_ULONG);
        public void SaveFlashAttributes(int objectId, bool flag) => M.Save();
        public byte[] Action(int objectId, object actionId, byte[] data = null) => M.Action(objectId, Convert.ToInt32(actionId), data);
        public void ResetSystem(int seconds) => M.Restart(null, false);
        public void SendBootstrapBurst(bool burst, List<int> excludedModules) => M.Restart(excludedModules, burst);

        public void GetFirmwareAddress(int moduleId, FirmwareFileType type, ref uint address, ref uint size)
        {
            M.FindRegion(moduleId, (int)type, ref address, ref size);
        }

        public void GetDefaultAddressAndSize(int moduleId, FirmwareFileType type, ref uint address, ref uint size)
        {
            M.FindRegion(moduleId, (int)type, ref address, ref size);
        }

        public byte[] ReadMemory(int objectId, uint address, uint size)
        {
            byte[] bytes = M.ReadMemory(objectId, address, size);
            for (int step = 1; step <= 10; step++)
            {
                OnReadMemoryProgress?.Invoke(step * 10.0);
            }
            return bytes;
        }

        public void SendFile(int moduleId, string fileName, uint address, int size, bool flag, int retries)
        {
            SendFileWithToken(CancellationToken.None, moduleId, fileName, address, size, flag);
        }

        public bool SendFileWithToken(CancellationToken token, int moduleId, string fileName, uint address, int size, bool flag)
        {
            byte[] bytes = File.ReadAllBytes(fileName);
            SimulatedMachine target = M;
            for (int step = 1; step <= 10; step++)
            {
                if (token.IsCancellationRequested)
                {
                    return false;
                }
                OnSendFileProgress?.Invoke(step * 10.0);
            }
            target.StoreFile(moduleId, address, bytes, fileName);
            return true;
        }
    }

    /// <summary>Module list of the connected machine.</summary>
    public class LEAL_ModuleManager
    {
        private readonly LEAL_Connection connection;
        private Type moduleType = typeof(LEALModule);

        internal LEAL_ModuleManager(LEAL_Connection connection)
        {
            this.connection = connection;
        }

        /// <summary>True when the link is up and the machine answers; connects first when not yet connected.</summary>
        public bool CheckSystemConnected()
        {
            if (!connection.Connected && connection.machine == null)
            {
                try { connection.ResetConnection(); } catch (Exception) { }
            }
            return connection.Connected;
        }

        public void SetConnectionModuleType(Type type)
        {
            moduleType = type;
        }

        public int[] GetLEALObjectIds() => connection.SearchObjects();

        public List<LEALObject> GetLEALObjectList() => connection.Connected ? connection.machine.Objects() : new List<LEALObject>();

        public List<LEALObject> GetLEALSSNObjects(ushort ssn) => GetLEALObjectList().Where(o => connection.ReadShortAttribute(o.ObjectId, Attributes.General.SILICON_SERIAL_NUMBER) == ssn).ToList();

        public List<LEALModule> GetLEALModuleList()
        {
            var modules = new List<LEALModule>();
            foreach (LEALObject baseObject in GetLEALObjectList().Where(o => o.EmbeddedObjectId == 0))
            {
                int ssn = connection.ReadShortAttribute(baseObject.ObjectId, Attributes.General.SILICON_SERIAL_NUMBER);
                var module = (LEALModule)Activator.CreateInstance(moduleType, baseObject.ObjectId, baseObject.VendorId, ssn, -1);
                foreach (LEALObject obj in GetLEALSSNObjects((ushort)ssn))
                {
                    module.AddObject(obj);
                }
                module.ReadModuleInfo(connection);
                modules.Add(module);
            }
            return modules;
        }
    }

    public class LEAL_IpConnection : LEAL_Connection
    {
        protected LEAL_IpConnection(string host, int port, byte[] mac, bool keepConnectionAlive, bool autoReconnect) : base(keepConnectionAlive, autoReconnect)
        {
            Address = host;
            Port = port;
            MacAddress = mac == null ? null : BitConverter.ToString(mac);
        }

        public string MacAddress { get; private set; }
        public bool IsVirtualPort { get; set; }

        /// <summary>The local address the route to the machine's address leaves from.</summary>
        public string LocalEndPointAddress
        {
            get
            {
                try
                {
                    using (var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
                    {
                        socket.Connect(Address, Port > 0 ? Port : 1);
                        return ((IPEndPoint)socket.LocalEndPoint).Address.ToString();
                    }
                }
                catch (Exception)
                {
                    return string.Empty;
                }
            }
        }

        public string GetAdapterMACAddress() => Connected ? machine.MacAddress : string.Empty;

        /// <summary>Reconnects to the machine with that MAC address (the data file's); null keeps the last known one.</summary>
        public void ResetConnectionByMAC(string macAddress)
        {
            string wanted = SimulatedMachine.MacHex(macAddress ?? MacAddress);
            SimulatedMachineInfo found = SimulatedMachine.ListMachines().FirstOrDefault(m => wanted.Length > 0 && SimulatedMachine.MacHex(m.MacAddress) == wanted);
            if (found != null)
            {
                Address = found.Address;
                Port = found.Port;
                MacAddress = found.MacAddress;
            }
            ResetConnection();
        }
    }

    public class LEAL_TcpConnection : LEAL_IpConnection
    {
        public const int DefaultPort = 4321;

        public LEAL_TcpConnection(string host, int port, bool keepConnectionAlive, bool autoReconnect) : base(host, port, null, keepConnectionAlive, autoReconnect) { }
        public LEAL_TcpConnection(string host, int port, byte[] mac, bool keepConnectionAlive, bool autoReconnect, bool useAlternateIP) : base(host, port, mac, keepConnectionAlive, autoReconnect) { }
    }

    public class LEAL_UdpConnection : LEAL_IpConnection
    {
        public LEAL_UdpConnection(string host, int port, bool keepConnectionAlive, bool autoReconnect) : base(host, port, null, keepConnectionAlive, autoReconnect) { }
        public LEAL_UdpConnection(string host, int port, byte[] mac, bool keepConnectionAlive, bool autoReconnect, bool useAlternateIP) : base(host, port, mac, keepConnectionAlive, autoReconnect) { }
    }
}

namespace LEALSerial
{
    using LEAL;

    public class LEAL_SerialConnection : LEAL_Connection
    {
        public LEAL_SerialConnection(bool keepConnectionAlive, bool autoReconnect) : base(keepConnectionAlive, autoReconnect) { }

        public int BaudRate { get; set; } = 115200;
        public bool BlueTooth { get; set; }

        /// <summary>The serial ports the data file gives its machines.</summary>
        public static List<SerialPortInfo> GetSerialPortList()
        {
            return SimulatedMachine.ListMachines().Where(m => !string.IsNullOrEmpty(m.SerialPort))
                .Select(m => new SerialPortInfo(m.SerialPort, m.Bluetooth)).ToList();
        }

        public class SerialPortInfo
        {
            public SerialPortInfo(string comPort, bool bluetooth)
            {
                ComPort = comPort;
                Bluetooth = bluetooth;
            }

            public string ComPort { get; }
            public bool Bluetooth { get; }
            public override string ToString() => Bluetooth ? ComPort + " (Bluetooth)" : ComPort;
        }
    }
}
