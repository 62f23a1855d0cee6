// Stand-in for a welding machine reached through the communication library (LEAL): an in-process simulated machine.
// The machines are described by the XML data file that the environment variable LEAL_SIM_CONFIG names
// (see stubs/sim-machine.xml); what changes (attributes, module memory, update state) is kept in "<datafile>.state.xml"
// beside it, so one run's update is seen by the next.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using LEAL.ArcLink;
using LEAL.FileOps;
using LEAL.LEALObjects;

namespace LEAL.Support
{
    /// <summary>What the data file says about one machine (for discovery).</summary>
    public class SimulatedMachineInfo
    {
        public string Address;
        public int Port;
        public string MacAddress;
        public string ModelName;
        public string ProductName;
        public string SerialPort;
        public bool Bluetooth;
    }

    internal class SimAttribute
    {
        public PropertyType Type;
        public string Value;
        public bool EE;
    }

    internal class SimObject
    {
        public int Id;
        public int ModuleId;
        public int Embedded;
        public ObjectClass Class;
        public int Vendor;
        public SortedDictionary<int, SimAttribute> Attributes = new SortedDictionary<int, SimAttribute>();
    }

    internal class SimRegion
    {
        public int Type;
        public uint Address;
        public uint Size;
        public string Name;
    }

    public sealed partial class SimulatedMachine
    {
        public const string ConfigVariable = "LEAL_SIM_CONFIG";

        private const int LicenceAction = 600;
        // Update objects: command attribute -> (state, completion, error) are the next ones around it.
        private static readonly int[] UpdateCommandAttributes = { 31 * 1024 + 1, 30593 };

        // Per region type: version and checksum attribute, whether they sit on the controller object.
        private static readonly Dictionary<int, int[]> InstallAttributes = new Dictionary<int, int[]>
        {
            { (int)FirmwareFileType.Boot, new[] { (int)Attributes.Module.BOOTREV, (int)Attributes.Module.FIRM_BCHKSUM, (int)Attributes.Module.LCS_SW_VERSION_ATTR, (int)Attributes.Module.BC_LDR_CHECKSUM_ATTR } },
            { (int)FirmwareFileType.Main, new[] { (int)Attributes.Module.MAINREV, (int)Attributes.Module.FIRM_MCHKSUM, (int)Attributes.General.VERSION } },
            { (int)FirmwareFileType.Param, new[] { (int)Attributes.Module.PARAMREV, (int)Attributes.Module.FIRM_PCHKSUM } },
            { (int)FirmwareFileType.FPGA, new[] { (int)Attributes.Module.FPGAVERST, (int)Attributes.Module.FPGACS } },
            { (int)FirmwareFileType.FGen, new[] { (int)Attributes.Module.INSTPROG_VERSTR, (int)Attributes.Module.INSTPROG_CSU } },
            { (int)FirmwareFileType.DSP, new[] { (int)Attributes.Module.DSPYNUM, 28755 } },
            { (int)FirmwareFileType.WeldSet, new[] { (int)Attributes.WeldController.USERWDATANAME, (int)Attributes.WeldController.USERWDATACKSUM } },
            { (int)FirmwareFileType.WeldSet2, new[] { (int)Attributes.WeldController.USERWDATA2NAME, (int)Attributes.WeldController.USERWDATA2CKSUM } },
            { (int)FirmwareFileType.WeldSetUser, new[] { (int)Attributes.WeldController.USERWDATALNAME, (int)Attributes.WeldController.USERWDATALCKSUM } },
        };

        // One lock for the data, every machine and the state file.
        private static readonly object loadLock = new object();
        // The machines of each data file loaded in this process.
        private static readonly Dictionary<string, List<SimulatedMachine>> loaded = new Dictionary<string, List<SimulatedMachine>>();

        private List<SimulatedMachine> group;
        private string statePath;

        private readonly List<SimObject> objects = new List<SimObject>();
        private readonly Dictionary<int, List<SimRegion>> flash = new Dictionary<int, List<SimRegion>>();
        private readonly Dictionary<int, SortedDictionary<uint, byte[]>> memory = new Dictionary<int, SortedDictionary<uint, byte[]>>();
        private readonly SimulatedMachineInfo info;
        // {object, attribute} of the attributes that hold the machine address ("=address" in the data file).
        private readonly List<int[]> addressAttributes = new List<int[]>();
        private readonly double rebootSeconds;
        private readonly string ftpRoot;
        private readonly int httpPort;
        private DateTime offlineUntil = DateTime.MinValue;
        private bool pendingAfterReboot;

        private SimulatedMachine(XElement machine, string baseDir)
        {
            info = new SimulatedMachineInfo
            {
                Address = (string)machine.Attribute("address") ?? string.Empty,
                Port = (int?)machine.Attribute("port") ?? 0,
                MacAddress = (string)machine.Attribute("mac") ?? string.Empty,
                ModelName = (string)machine.Attribute("model") ?? string.Empty,
                ProductName = (string)machine.Attribute("product") ?? string.Empty,
                SerialPort = (string)machine.Attribute("serialPort"),
                Bluetooth = (bool?)machine.Attribute("bluetooth") ?? false,
            };
            Key = info.Address + ":" + info.Port + ":" + info.SerialPort;
            rebootSeconds = (double?)machine.Attribute("rebootSeconds") ?? 3;
            string ftp = (string)machine.Attribute("ftpRoot");
            ftpRoot = string.IsNullOrEmpty(ftp) ? null : Path.Combine(baseDir, ftp);
            httpPort = (int?)machine.Attribute("httpPort") ?? 0;

            foreach (XElement module in machine.Elements("module"))
            {
                int moduleId = objects.Count;
                int ssn = (int)ToNumber((string)module.Attribute("ssn"));
                int vendor = (int)ToNumber((string)module.Attribute("vendor") ?? LEALObject.ZALBERIX_VENDOR_ID.ToString());
                int node = (int)ToNumber((string)module.Attribute("node") ?? "1");
                foreach (XElement element in module.Elements("object"))
                {
                    var obj = new SimObject { Id = objects.Count, ModuleId = moduleId, Embedded = objects.Count - moduleId, Vendor = vendor };
                    string cls = (string)element.Attribute("class");
                    obj.Class = (ObjectClass)(Enum.TryParse(cls, out ObjectClass parsed) ? (int)parsed : (int)ToNumber(cls));
                    Set(obj, (int)Attributes.General.OBJ_CLASS, ((int)obj.Class).ToString(), PropertyType.PT_USHORT);
                    Set(obj, (int)Attributes.General.VENDOR_ID, vendor.ToString(), PropertyType.PT_USHORT);
                    Set(obj, (int)Attributes.General.SILICON_SERIAL_NUMBER, ssn.ToString(), PropertyType.PT_USHORT);
                    Set(obj, (int)Attributes.General.EMBEDDED_OBJECT_ID, obj.Embedded.ToString(), PropertyType.PT_UCHAR);
                    Set(obj, (int)Attributes.General.NodeAddress, node.ToString(), PropertyType.PT_USHORT);
                    foreach (XElement attr in element.Elements("attr"))
                    {
                        int id = AttributeId((string)attr.Attribute("id"));
                        bool isAddress = attr.Value.Trim() == "=address";
                        string value = isAddress ? AddressNumber(info.Address).ToString() : attr.Value.Trim();
                        string typeName = (string)attr.Attribute("type");
                        PropertyType type = typeName != null ? (PropertyType)Enum.Parse(typeof(PropertyType), typeName)
                            : (TryNumber(value, out _) ? PropertyType.PT_ULONG : PropertyType.PT_STRING);
                        Set(obj, id, value, type).EE = (bool?)attr.Attribute("ee") ?? false;
                        if (isAddress)
                        {
                            addressAttributes.Add(new[] { obj.Id, id });
                        }
                    }
                    objects.Add(obj);
                }
                flash[moduleId] = module.Elements("flash").Select(f => new SimRegion
                {
                    Type = (int)(Enum.TryParse((string)f.Attribute("type"), out FirmwareFileType t) ? (long)t : ToNumber((string)f.Attribute("type"))),
                    Address = (uint)ToNumber((string)f.Attribute("address")),
                    Size = (uint)ToNumber((string)f.Attribute("size")),
                    Name = (string)f.Attribute("name") ?? string.Empty,
                }).ToList();
                memory[moduleId] = new SortedDictionary<uint, byte[]>();
                foreach (XElement weldSet in module.Elements("weldset"))
                {
                    StoreWeldSet(moduleId, weldSet);
                }
            }
        }

        // The machine's name in the state file: its data file address, whatever address it was given since.
        private string Key { get; }
        internal string MacAddress => info.MacAddress;
        internal int ObjectCount { get { lock (loadLock) { return objects.Count; } } }

        /// <summary>True unless the machine is restarting.</summary>
        internal bool Online
        {
            get
            {
                lock (loadLock)
                {
                    if (DateTime.UtcNow < offlineUntil)
                    {
                        return false;
                    }
                    if (pendingAfterReboot)
                    {
                        pendingAfterReboot = false;
                        foreach (SimObject obj in objects)
                        {
                            foreach (int cmd in UpdateCommandAttributes.Where(c => obj.Attributes.ContainsKey(c)))
                            {
                                ResetUpdateObject(obj, cmd);
                            }
                        }
                        Save();
                    }
                    return true;
                }
            }
        }

        /// <summary>The machines of the data file named by LEAL_SIM_CONFIG (empty when it is unset).</summary>
        public static List<SimulatedMachineInfo> ListMachines()
        {
            return Load().Select(m => m.info).ToList();
        }

        internal static SimulatedMachine Find(string address, int port, string serialPort)
        {
            bool bySerialPort = string.IsNullOrEmpty(address) && !string.IsNullOrEmpty(serialPort);
            SimulatedMachine found = Load().FirstOrDefault(m => bySerialPort
                ? string.Equals(m.info.SerialPort, serialPort, StringComparison.OrdinalIgnoreCase)
                : !string.IsNullOrEmpty(address) && string.Equals(m.info.Address, address, StringComparison.OrdinalIgnoreCase) && (m.info.Port == 0 || m.info.Port == port));
            if (found == null)
            {
                string where = bySerialPort ? serialPort : address + ":" + port;
                throw new ServerException(ServerError.ConnectionNotEstablished, $"No machine answers at {where}");
            }
            return found;
        }

        private static List<SimulatedMachine> Load()
        {
            lock (loadLock)
            {
                string path = Environment.GetEnvironmentVariable(ConfigVariable);
                if (string.IsNullOrEmpty(path) || !File.Exists(path))
                {
                    return new List<SimulatedMachine>();
                }
                path = Path.GetFullPath(path);
                if (!loaded.TryGetValue(path, out List<SimulatedMachine> machines))
                {
                    // The HTTP upload endpoints follow the data file loaded last.
                    loaded.Values.SelectMany(g => g).ToList().ForEach(m => m.http?.Close());
                    string baseDir = Path.GetDirectoryName(path);
                    loaded[path] = machines = XDocument.Load(path).Root.Elements("machine").Select(m => new SimulatedMachine(m, baseDir)).ToList();
                    machines.ForEach(m => { m.group = machines; m.statePath = path + ".state.xml"; });
                    LoadState(machines, path + ".state.xml");
                    ListenForAssignments();
                }
                return machines;
            }
        }

        private static void LoadState(List<SimulatedMachine> machines, string statePath)
        {
            if (!File.Exists(statePath))
            {
                return;
            }
            foreach (XElement element in XDocument.Load(statePath).Root.Elements("machine"))
            {
                SimulatedMachine m = machines.FirstOrDefault(x => x.Key == (string)element.Attribute("key"));
                if (m == null || element.Elements("object").Count() != m.objects.Count)
                {
                    continue;
                }
                m.info.Address = (string)element.Attribute("address") ?? m.info.Address;
                foreach (XElement o in element.Elements("object"))
                {
                    SimObject obj = m.objects[(int)o.Attribute("id")];
                    obj.Attributes.Clear();
                    foreach (XElement a in o.Elements("attr"))
                    {
                        m.Set(obj, (int)a.Attribute("id"), a.Value, (PropertyType)Enum.Parse(typeof(PropertyType), (string)a.Attribute("type"))).EE = (bool)a.Attribute("ee");
                    }
                }
                foreach (SortedDictionary<uint, byte[]> segments in m.memory.Values)
                {
                    segments.Clear();
                }
                foreach (XElement s in element.Elements("memory"))
                {
                    m.memory[(int)s.Attribute("module")][(uint)s.Attribute("address")] = Convert.FromBase64String(s.Value);
                }
            }
        }

        /// <summary>Writes the state of every machine of the data file beside it.</summary>
        internal void Save()
        {
            lock (loadLock)
            {
                var root = new XElement("state");
                foreach (SimulatedMachine m in group)
                {
                    root.Add(new XElement("machine", new XAttribute("key", m.Key), new XAttribute("address", m.info.Address),
                        m.objects.Select(o => new XElement("object", new XAttribute("id", o.Id),
                            o.Attributes.Select(a => new XElement("attr", new XAttribute("id", a.Key), new XAttribute("type", a.Value.Type), new XAttribute("ee", a.Value.EE), a.Value.Value)))),
                        m.memory.SelectMany(mod => mod.Value.Select(s => new XElement("memory", new XAttribute("module", mod.Key), new XAttribute("address", s.Key), Convert.ToBase64String(s.Value))))));
                }
                new XDocument(root).Save(statePath);
            }
        }

        internal List<LEALObject> Objects()
        {
            lock (loadLock)
            {
                return objects.Select(o => new LEALObject(o.Id, o.Vendor, o.Embedded, o.Class)).ToList();
            }
        }

        internal int SearchForObject(int startId, ObjectClass classId)
        {
            lock (loadLock)
            {
                SimObject found = objects.FirstOrDefault(o => o.Id >= startId && LEALObject.NormalizeClass(o.Class) == LEALObject.NormalizeClass(classId));
                return found == null ? -1 : found.Id;
            }
        }

        internal bool AttributeExists(int objectId, int attributeId)
        {
            lock (loadLock)
            {
                return Object(objectId).Attributes.ContainsKey(attributeId);
            }
        }

        internal SimAttribute Attribute(int objectId, int attributeId)
        {
            lock (loadLock)
            {
                if (!Object(objectId).Attributes.TryGetValue(attributeId, out SimAttribute attribute))
                {
                    throw new ArcLinkError(ALError.AttributeNotFound,
                        $"The specified attribute was not found (Obj: {objectId}, Service: Read, Property: Value, ID: {attributeId}, ALError: {ALError.AttributeNotFound})");
                }
                return attribute;
            }
        }

        internal string Read(int objectId, int attributeId)
        {
            lock (loadLock)
            {
                SimAttribute attribute = Attribute(objectId, attributeId);
                int command = UpdateCommandAttributes.FirstOrDefault(c => c + 1 == attributeId);
                if (command != 0 && attribute.Value != "100")
                {
                    // The completion of an update rises while the update object receives or installs.
                    int state = (int)ToNumber(Attribute(objectId, command - 1).Value);
                    if (state == 1 || state == 2)
                    {
                        attribute.Value = Math.Min(100, ToNumber(attribute.Value) + 20).ToString();
                    }
                }
                return attribute.Value;
            }
        }

        internal void Write(int objectId, int attributeId, string value, PropertyType type)
        {
            lock (loadLock)
            {
                SimObject obj = Object(objectId);
                Set(obj, attributeId, value, obj.Attributes.TryGetValue(attributeId, out SimAttribute old) ? old.Type : type);
                switch (attributeId)
                {
                    case (int)Attributes.General.BOOTSTRAP:
                        GoOffline();
                        break;
                    case (int)Attributes.General.LCS_MOD_COLD_RESET_ATTR:
                    case (int)Attributes.General.PROGRAM_IMAGE:
                        SetBootstrap(obj.ModuleId, false);
                        GoOffline();
                        break;
                    case (int)Attributes.General.RESTORE_DEFAULTS:
                        GoOffline();
                        break;
                }
                if (UpdateCommandAttributes.Contains(attributeId))
                {
                    UpdateCommand(obj, attributeId, (int)ToNumber(value));
                }
                Save();
            }
        }

        /// <summary>Restart of the machine; every module except the excluded ones enters or leaves bootstrap.</summary>
        internal void Restart(List<int> excludedModules, bool bootstrap)
        {
            lock (loadLock)
            {
                foreach (int moduleId in flash.Keys.Where(id => excludedModules == null || !excludedModules.Contains(id)))
                {
                    SetBootstrap(moduleId, bootstrap);
                }
                GoOffline();
                Save();
            }
        }

        internal void FindRegion(int objectId, int type, ref uint address, ref uint size)
        {
            lock (loadLock)
            {
                SimRegion region = flash[Object(objectId).ModuleId].FirstOrDefault(r => r.Type == type);
                if (region != null)
                {
                    address = region.Address;
                    size = region.Size;
                }
            }
        }

        /// <summary>The module's memory at that address (0xFF where nothing was written).</summary>
        internal byte[] ReadMemory(int objectId, uint address, uint size)
        {
            lock (loadLock)
            {
                byte[] bytes = Enumerable.Repeat((byte)0xFF, (int)size).ToArray();
                foreach (KeyValuePair<uint, byte[]> segment in memory[Object(objectId).ModuleId])
                {
                    long from = Math.Max(address, segment.Key);
                    long to = Math.Min((long)address + size, (long)segment.Key + segment.Value.Length);
                    if (from < to)
                    {
                        Array.Copy(segment.Value, from - segment.Key, bytes, from - address, to - from);
                    }
                }
                return bytes;
            }
        }

        /// <summary>Stores a file sent to the module and installs it: the region's version and checksum attributes take the file's.</summary>
        internal void StoreFile(int objectId, uint address, byte[] bytes, string fileName)
        {
            lock (loadLock)
            {
                int moduleId = Object(objectId).ModuleId;
                SortedDictionary<uint, byte[]> segments = memory[moduleId];
                foreach (uint start in segments.Keys.Where(s => s < address + (uint)bytes.Length && s + (uint)segments[s].Length > address).ToList())
                {
                    segments.Remove(start);
                }
                segments[address] = bytes;
                SimRegion region = flash[moduleId].FirstOrDefault(r => address >= r.Address && address < (long)r.Address + r.Size);
                if (region != null)
                {
                    Install(moduleId, region.Type, bytes, fileName);
                }
                Save();
            }
        }

        internal byte[] Action(int objectId, int actionId, byte[] data)
        {
            lock (loadLock)
            {
                SimObject obj = Object(objectId);
                switch (actionId)
                {
                    case (int)Actions.General.FLASHRECORDBYTABLE:
                        return FlashRecords(obj.ModuleId, data == null || data.Length == 0 ? 0 : data[0]);
                    case (int)Actions.General.CLOSE_FILE:
                        return new byte[0];
                    case LicenceAction when data != null && data.Length >= 16:
                        return Licence(obj, data);
                }
                throw new ArcLinkError(ALError.ActionNotFound, $"The specified action was not found (Obj: {objectId}, ID: {actionId}, ALError: {ALError.ActionNotFound})", actionId);
            }
        }

        /// <summary>One page of the flash map: u16 count, then count records {u16 type, u32 address, u32 size, char[15] name}, big-endian.</summary>
        private byte[] FlashRecords(int moduleId, int page)
        {
            List<SimRegion> records = flash[moduleId].Skip(page * 10).Take(10).ToList();
            var bytes = new List<byte>(BitConverter.GetBytes(Functions.conv_endian((ushort)records.Count)));
            foreach (SimRegion r in records)
            {
                bytes.AddRange(BitConverter.GetBytes(Functions.conv_endian((ushort)r.Type)));
                bytes.AddRange(BitConverter.GetBytes(Functions.conv_endian(r.Address)));
                bytes.AddRange(BitConverter.GetBytes(Functions.conv_endian(r.Size)));
                byte[] name = new byte[15];
                Encoding.ASCII.GetBytes(r.Name, 0, Math.Min(r.Name.Length, 14), name, 0);
                bytes.AddRange(name);
            }
            return bytes.ToArray();
        }

        /// <summary>
        /// Licence request: u16 licence id, u16 flags, u32 date MMDDYY, u32 time HHMMSS, u32 expiry MMDDYY (big-endian).
        /// The licence's day counter becomes the days from the date to the expiry.
        /// </summary>
        private byte[] Licence(SimObject obj, byte[] data)
        {
            int id = Functions.conv_endian(BitConverter.ToUInt16(data, 0));
            int daysAttribute = id == 0x7E00 ? 0x7E02 : id == 0x7E03 ? 0x7E04 : id;
            int authorizedAttribute = daysAttribute == 0x7E02 ? 0x7E00 : 0x7E03;
            if (!obj.Attributes.ContainsKey(daysAttribute))
            {
                throw new ArcLinkError(ALError.ActionNotFound, $"The specified action was not found (Obj: {obj.Id}, ID: {LicenceAction}, ALError: {ALError.ActionNotFound})", LicenceAction);
            }
            DateTime date = FromMMDDYY(Functions.conv_endian(BitConverter.ToUInt32(data, 4)));
            DateTime expiry = FromMMDDYY(Functions.conv_endian(BitConverter.ToUInt32(data, 12)));
            if (expiry < date)
            {
                throw new ArcLinkError((ALError)129, $"The licence time limit is exceeded (Obj: {obj.Id}, ID: {LicenceAction})", LicenceAction);
            }
            Set(obj, daysAttribute, ((int)(expiry - date).TotalDays).ToString(), PropertyType.PT_USHORT);
            if (obj.Attributes.ContainsKey(authorizedAttribute))
            {
                Set(obj, authorizedAttribute, "1", PropertyType.PT_BOOL);
            }
            Save();
            return new byte[0];
        }

        private static DateTime FromMMDDYY(uint value)
        {
            return new DateTime(2000 + (int)(value % 100), (int)(value / 10000), (int)(value / 100 % 100));
        }

        private SimObject Object(int objectId)
        {
            if (objectId < 0 || objectId >= objects.Count)
            {
                throw new ArcLinkError(ALError.ObjectNotFound, $"The specified object was not found (Obj: {objectId}, ALError: {ALError.ObjectNotFound})");
            }
            return objects[objectId];
        }

        private SimAttribute Set(SimObject obj, int attributeId, string value, PropertyType type)
        {
            if (!obj.Attributes.TryGetValue(attributeId, out SimAttribute attribute))
            {
                obj.Attributes[attributeId] = attribute = new SimAttribute();
            }
            attribute.Value = value;
            attribute.Type = type;
            return attribute;
        }

        private void SetBootstrap(int moduleId, bool on)
        {
            Set(objects[moduleId], (int)Attributes.General.BOOTSTRAP, on ? "1" : "0", PropertyType.PT_BOOL);
        }

        private void GoOffline()
        {
            offlineUntil = DateTime.UtcNow.AddSeconds(rebootSeconds);
        }

        /// <summary>Writes the region's version and checksum attributes from the file: its LE header, else its VERSION_CHECKSUM name.</summary>
        private void Install(int moduleId, int type, byte[] bytes, string fileName)
        {
            if (!InstallAttributes.TryGetValue(type, out int[] attributes))
            {
                return;
            }
            string name = Path.GetFileNameWithoutExtension(fileName ?? string.Empty);
            string version = string.Empty;
            uint checksum = 0;
            if (bytes.Length >= 64 && bytes[0] == 0x4C && bytes[1] == 0x45)
            {
                var header = new FileHeader();
                header.SetBytes(bytes);
                version = header.version;
                checksum = header.checksum;
            }
            string[] parts = name.Split('_');
            if (string.IsNullOrEmpty(version))
            {
                version = parts[0];
            }
            if (checksum == 0 && parts.Length >= 2)
            {
                uint.TryParse(parts[1], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out checksum);
            }
            SimObject target = objects[moduleId];
            if (string.IsNullOrEmpty(version))
            {
                return;
            }
            if (type == (int)FirmwareFileType.WeldSet || type == (int)FirmwareFileType.WeldSet2 || type == (int)FirmwareFileType.WeldSetUser)
            {
                // A weld set is named by its file name; its attributes sit on the module's controller object.
                version = name;
                target = objects.FirstOrDefault(o => o.ModuleId == moduleId && LEALObject.NormalizeClass(o.Class) == ObjectClass.Controller) ?? target;
            }
            for (int i = 0; i < attributes.Length; i++)
            {
                Set(target, attributes[i], i % 2 == 0 ? version : checksum.ToString(), i % 2 == 0 ? PropertyType.PT_STRING : PropertyType.PT_ULONG);
            }
        }

        /// <summary>A weld set of the data file: an LE header (type, payload size, byte-sum checksum) in front of its text.</summary>
        private void StoreWeldSet(int moduleId, XElement weldSet)
        {
            byte[] payload = Encoding.ASCII.GetBytes(weldSet.Value);
            var header = new FileHeader
            {
                type = (FileType)Enum.Parse(typeof(FileType), (string)weldSet.Attribute("format")),
                size = (uint)payload.Length,
                checksum = (uint)payload.Sum(b => b),
            };
            int type = (int)(FirmwareFileType)Enum.Parse(typeof(FirmwareFileType), (string)weldSet.Attribute("type"));
            SimRegion region = flash[moduleId].First(r => r.Type == type);
            memory[moduleId][region.Address] = header.GetBytes().Concat(payload).ToArray();
            Install(moduleId, type, memory[moduleId][region.Address], (string)weldSet.Attribute("name"));
        }

        private static int AttributeId(string name)
        {
            foreach (Type group in typeof(Attributes).GetNestedTypes().Concat(new[] { typeof(A15_DataGroups) }))
            {
                if (Enum.GetNames(group).Contains(name))
                {
                    return (int)Enum.Parse(group, name);
                }
            }
            return (int)ToNumber(name);
        }

        private static uint AddressNumber(string address)
        {
            byte[] b = System.Net.IPAddress.Parse(address).GetAddressBytes();
            return (uint)(b[0] << 24 | b[1] << 16 | b[2] << 8 | b[3]);
        }

        private static bool TryNumber(string text, out long value)
        {
            text = (text ?? string.Empty).Trim();
            if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            {
                return long.TryParse(text.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out value);
            }
            if (bool.TryParse(text, out bool flag))
            {
                value = flag ? 1 : 0;
                return true;
            }
            return long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>A MAC address as its hex digits, upper case ("02-00-00-00-00-01" and "02:00:00:00:00:01" read alike).</summary>
        internal static string MacHex(string mac)
        {
            return new string((mac ?? string.Empty).Where(Uri.IsHexDigit).ToArray()).ToUpperInvariant();
        }

        /// <summary>An attribute's text as a number (decimal, 0x hex, or true/false).</summary>
        internal static long ToNumber(string text)
        {
            if (!TryNumber(text, out long value))
            {
                throw new ArcLinkError(ALError.BadValue, $"The attribute value '{text}' is not a number (ALError: {ALError.BadValue})");
            }
            return value;
        }
    }
}
