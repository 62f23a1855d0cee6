/*
 * Wraps one device connection for the updater. Every attribute read or write, memory read,
 * firmware download and bootstrap switch goes through a wrapper that first checks the system is
 * connected, then catches and logs exceptions and reports the outcome as a bool plus an out value.
 * Module discovery builds updater module lists keyed by silicon serial number, so a module can be
 * found again after its object ID moves during a restart. A background task started by
 * StartKeepingConnected polls the connection every 100 ms and turns changes of address, com port
 * or connected state into PropertyChanged notifications. The waits for reconnect, bus availability
 * and remapping block the calling thread with Thread.Sleep.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using LEAL;
using LEAL.ArcLink;
using LEAL.LEALObjects;
using SydeRen;
using DraveTec;

using static LEAL.ArcLink.Attributes;
using static LEAL.ArcLink.Attributes.General;
using static LEAL.ArcLink.Attributes.UserInterface;
using static LEAL.ArcLink.ObjectClass;

namespace TorreNix.UpdaterModels
{ 
    /// <summary>
    /// PropertyChanged can be raised from thread-pool threads (ResetConnectionAsync,
    /// WaitForBusAvailableAsync, the keep-connected task), so UI listeners must marshal to their
    /// own thread.
    /// </summary>
    public class SystemConnectModel : INotifyPropertyChanged
    {
        #region Definitions

        public delegate void ExtendedBuildModules(List<LEALModule> moduleList);

        /// <summary>
        /// Last direction requested by SetModuleBootstrap: true after asking a module into
        /// bootstrap, false after asking it out. It is not cleared when the switch finishes.
        /// </summary>
        private bool bootstrapCommand;
        private bool resetInProgress;
        private bool mappingInProgress;
        /// <summary>
        /// Serializes connection swaps in SetLEALConnection, status changes in SetLEALConnectStatus
        /// and the whole module scan in GetSystemModules. A scan that waits up to 40 seconds for
        /// objects therefore also delays a connection swap.
        /// </summary>
        private object lealConnectLock;
        /// <summary>
        /// Snapshot of Connected taken when a new connection is assigned, and cleared by Close.
        /// AnyModulesInBoot checks this flag, not the live link state.
        /// </summary>
        private bool lealConnected;
        private bool gRPC;
        private bool autoProcess;
        /// <summary>
        /// Monitor task. Its own loop sets this field to null when it ends, and
        /// StopKeepingConnected polls for that.
        /// </summary>
        private Task keepConnectedTask;
        private CancellationTokenSource keepConnectedTokenSource;
        /// <summary>
        /// Copy of the source's token. It stays default and never cancels until the monitor first
        /// starts. ResetConnectionAsync also runs under it.
        /// </summary>
        private CancellationToken keepConnectedToken;
        /// <summary>
        /// Cached object ID behind SystemSequencerId. -1 means the last lookup found nothing or the
        /// system was not connected.
        /// </summary>
        public int systemSequencerId;
        /// <summary>
        /// Cached object ID behind SystemControllerId, with the same -1 meaning as the sequencer
        /// cache.
        /// </summary>
        public int systemControllerId;
        /// <summary>
        /// Built lazily by SystemWeldController and dropped by Close.
        /// </summary>
        private WeldController systemWeldController;
        private LEAL_Connection lealConnection;
        private bool lealConnectStatus;
        /// <summary>
        /// Guards the three currentConnect fields. UpdateConnectionStatus holds it while calling
        /// SetLEALConnection, so it is taken before lealConnectLock and must never be taken while
        /// lealConnectLock is held.
        /// </summary>
        private object currentConnectLock;
        /// <summary>
        /// Address and com port last seen by UpdateConnectionStatus. A change in either is treated
        /// as a new connection endpoint.
        /// </summary>
        private string currentConnectAddress;
        private string currentConnectComport;
        private bool currentConnectedStatus;

        #endregion

        #region constructor
        public SystemConnectModel(LEAL_Connection lealConnection, bool gRPC = false, bool autoProcess = false)
        {
            // Both lock objects and the cached fields must exist before SetLEALConnection runs,
            // because that call takes lealConnectLock and fills the MAC fields for a non-loopback
            // IP connection.
            _ipAddressStr = String.Empty;
            _macAddressStr = String.Empty;
            systemSequencerId = -1;
            systemControllerId = -1;
            systemWeldController = null;
            lealConnectLock = new Object();
            currentConnectLock = new Object();
            currentConnectAddress = String.Empty;
            currentConnectComport = String.Empty;
            currentConnectedStatus = false;
            this.gRPC = gRPC;
            this.autoProcess = autoProcess;
            // With autoProcess set, this call sleeps five seconds and may start the arp tool, so
            // construction can block for that long.
            SetLEALConnection(lealConnection);
        }

        public void Close()
        {
            // Dropping the connection through the property raises PropertyChanged for
            // LEALConnection. Clearing the weld controller makes the next access rebuild it
            // against whatever connection is set then.
            lealConnected = false;
            LEALConnection = null;
            systemWeldController = null;
        }

        ~SystemConnectModel()
        {
            // Runs the same teardown as an explicit Close, including the LEALConnection
            // notification.
            Close();
        }
        #endregion

        #region Properties

        public int SystemSequencerId
        {
            // Each get re-validates the cached ID over the link. It first reads OBJ_CLASS at the
            // cached ID and keeps it when the class is 65535, 0 or 32768. Otherwise it scans every
            // object ID from the module manager and caches the first one with one of those
            // classes. Disconnection, no match or an exception all give -1.
            get
            {
                if (systemSequencerId < 0)
                {
                    // A previous miss left -1, so object 0 becomes the first guess before the full
                    // scan.
                    systemSequencerId = 0;
                }
                if (LEALConnection?.ModuleManager == null || !LEALConnection.ModuleManager.CheckSystemConnected())
                {
                    return systemSequencerId = -1;
                }
                try
                {
                    // A failed read here is not final; it falls through to the scan over all
                    // object IDs.
                    if (ReadShortAttribute(systemSequencerId, OBJ_CLASS, out UInt16 objClass))
                    {
                        if (objClass == 65535 || objClass == 0 || objClass == 32768)
                        {
                            return systemSequencerId;
                        }
                    }
                    var objIds = LEALConnection.ModuleManager.GetLEALObjectIds();
                    if (objIds!= null && objIds.Length > 0)
                    {
                        foreach (var objectId in objIds)
                        {
                            if (ReadShortAttribute(objectId, OBJ_CLASS, out objClass))
                            {
                                if (objClass == 65535 || objClass == 0 || objClass == 32768)
                                {
                                    return systemSequencerId = objectId;
                                }
                            }
                        }
                    }
                }
                catch (Exception exc)
                {
                    PrivitixLogger.Exception("System Connect", "SystemSequencerId caused an exception: ", exc);
                }

                return systemSequencerId = -1;
            }
        }

        public int SystemControllerId
        {
            get
            {
                // Default system controller is object 1
                if (systemControllerId < 0)
                {
                    systemControllerId = 1;
                }
                if (LEALConnection?.ModuleManager == null || !LEALConnection.ModuleManager.CheckSystemConnected())
                {
                    return systemControllerId = -1;
                }
                try
                {
                    if (ReadShortAttribute(systemControllerId, OBJ_CLASS, out UInt16 objClass))
                    {
                        if (objClass == 65535 || objClass == 1 || objClass == 32769)
                        {
                            return systemControllerId;
                        }
                    }
                    var objIds = LEALConnection.ModuleManager.GetLEALObjectIds();
                    if (objIds != null && objIds.Length > 0)
                    {
                        foreach (var objectId in objIds)
                        {
                            if (ReadShortAttribute(objectId, OBJ_CLASS, out objClass))
                            {
                                if (objClass == 65535 || objClass == 1 || objClass == 32769)
                                {
                                    return systemControllerId = objectId;
                                }
                            }
                        }
                    }
                }
                catch (Exception exc)
                {
                    PrivitixLogger.Exception("System Connect", "SystemSequencerId caused an exception: ", exc);
                }

                return systemControllerId = -1;
            }
        }

        public WeldController SystemWeldController
        {
            // Created once from the SystemControllerId of that moment and then reused. A later
            // move of the controller object is not picked up until Close clears it. If the lookup
            // gave -1 at creation, the controller is built with -1.
            get
            {
                if (systemWeldController != null)
                {
                    return systemWeldController;
                }
                return systemWeldController = new WeldController(SystemControllerId);
            }
        }

        public bool BootstrapCommand
        {
            get { return bootstrapCommand; }
            private set
            {
                // Raised by SetModuleBootstrap; listeners are notified only on an actual change.
                if (bootstrapCommand != value)
                {
                    bootstrapCommand = value;
                    NotifyPropertyChanged();
                }
            }
        }

        public bool ResetInProgress
        {
            get { return resetInProgress; }
            private set
            {
                // True for the whole of ResetConnection, including the search by MAC address.
                if (resetInProgress != value)
                {
                    resetInProgress = value;
                    NotifyPropertyChanged();
                }
            }
        }

        public bool MappingInProgress
        {
            get { return mappingInProgress; }
            // WaitForBusAvailableAsync sets and clears this. The public setter lets other code
            // mark its own remapping with the same flag.
            set
            {
                if (mappingInProgress != value)
                {
                    mappingInProgress = value;
                    NotifyPropertyChanged();
                }
            }
        }

        #endregion

        #region Attribute Read/Write

        public void ResetConnection()
        {
            // Resets the link. If it is still down on an IP connection, it searches for the device
            // by MAC in this order: the connection's own MAC (passing null), the MAC read from the
            // arp table, then the MAC read from the adapter attribute. Returns early without
            // touching ResetInProgress when there is no connection.
            PrivitixLogger.Debug("SystemConnectModel.ResetConnection");
            if (LEALConnection == null)
            {
                PrivitixLogger.Warn("LEAL Read", "ResetConnection failed due to null leal connection");
                return;
            }
            // Kept to detect whether the MAC search moved the device to another address, which
            // triggers the SystemIPAddressChanged notification below.
            string previousAddress = LEALConnection?.Address;
            try
            {
                PrivitixLogger.Info("System Connect", "Resetting the connection");
                ResetInProgress = true;
                LEALConnection.ResetConnection();
            }
            catch (Exception exc)
            {
                // A failed reset is only logged. The MAC search below still runs if the link is
                // down.
                PrivitixLogger.Exception("System Connect", "ResetConnection caused an exception. ", exc);
            }

            if (!LEALConnection.Connected && LEALConnection is LEAL_IpConnection ipConnection)
            {
                try
                {
                    if (!string.IsNullOrEmpty(ipConnection.MacAddress))
                    {
                        PrivitixLogger.Info("System Connect", "Find connection using MAC address " + ipConnection.MacAddress);
                        ipConnection.ResetConnectionByMAC(null);
                    }
                    else if (!string.IsNullOrEmpty(_macAddressStrARP))
                    {
                        PrivitixLogger.Info("System Connect", "Find connection using ARP MAC address " + _macAddressStrARP);
                        ipConnection.ResetConnectionByMAC(_macAddressStrARP);
                    }
                    else if (!string.IsNullOrEmpty(_macAddressStr))
                    {
                        PrivitixLogger.Info("System Connect", "Find connection using attribute MAC address " + _macAddressStr);
                        ipConnection.ResetConnectionByMAC(_macAddressStr);
                    }
                }
                catch (Exception exc)
                {
                    PrivitixLogger.Exception("System Connect", "ResetConnectionByMAC() caused an exception. ", exc);
                }

                // The comparison is against the live connection's address after the search. The
                // notification name matches no property, so only listeners that check for this
                // exact string react to it.
                if (previousAddress != LEALConnection?.Address)
                {
                    NotifyPropertyChanged("SystemIPAddressChanged");
                    PrivitixLogger.Info("System Connect", "IP Address changed: " + _ipAddressStr);
                }
            }
            // Reached on every path after the null check, because both risky calls above are
            // wrapped in catch blocks.
            ResetInProgress = false;
        }

        public Task ResetConnectionAsync()
        {
            // Runs on the thread pool under the monitor's token. Before StartKeepingConnected the
            // token never cancels. After StopKeepingConnected it is cancelled, so a task requested
            // then ends cancelled without running, and waiting on it throws.
            return Task.Run(() => ResetConnection(), keepConnectedToken);
        }

        public bool SearchObjects(out int[] objList)
        {
            // On any failure the out array is empty rather than null, so callers can iterate it
            // without a null check.
            if (!CheckSystemConnected(true))
            {
                PrivitixLogger.Warn("LEAL Read", "SearchObjects failed due to connection problem");
                objList = new int[0];
                return false;
            }
            try
            {
                objList = LEALConnection.SearchObjects();
                return true;
            }
            catch (Exception exc)
            {
                PrivitixLogger.Exception("LEAL Read", "SearchObjects caused an exception: ", exc);
            }
            objList = new int[0];
            return false;
        }

        public bool AttributeExists(int objectId, object attributeId)
        {
            // False covers both a missing attribute and an unreachable system. The log entry is
            // the only way to tell them apart.
            if (!CheckSystemConnected(true))
            {
                PrivitixLogger.Warn("LEAL Read", "AttributeExists object " + objectId.ToString() + " attribute " + attributeId?.ToString() + " failed due to connection problem");
                return false;
            }
            try
            {
                if (LEALConnection.AttributeExists(objectId, attributeId))
                {
                    return true;
                }
            }
            catch (Exception exc)
            {
                PrivitixLogger.Exception("LEAL Read", "AttributeExists object " + objectId.ToString() + " attribute " + attributeId?.ToString() + " caused an exception: ", exc);
            }
            return false;
        }

        public bool ReadBooleanAttribute(int objectId, object attributeId, out bool boolValue, bool log = true)
        {
            // Each read wrapper calls CheckSystemConnected(true) first, which queries the module
            // manager, so every read costs an extra round on the link. Callers must go by the
            // returned flag. The out value on failure is only a fallback: here true when the check
            // fails and false when the read throws. The log flag silences only the exception log,
            // not the connection warning.
            if (!CheckSystemConnected(true))
            {
                PrivitixLogger.Warn("LEAL Read", "ReadBooleanAttribute object " + objectId.ToString() + " attribute " + attributeId?.ToString() + " failed due to connection problem");
                boolValue = true;
                return false;
            }
            try
            {
                boolValue = LEALConnection.ReadBooleanAttribute(objectId, attributeId, true);
                return true;
            }
            catch (Exception exc)
            {
                if (log)
                {
                    PrivitixLogger.Exception("LEAL Read", "ReadBooleanAttribute object " + objectId.ToString() + " attribute " + attributeId?.ToString() + " caused an exception: ", exc);
                }
            }
            boolValue = false;
            return false;
        }

        public bool ReadByteAttribute(int objectId, object attributeId, out byte byteValue, bool log = true)
        {
            // Fallback out values: 0 when not connected, 0xFF when the read throws.
            if (!CheckSystemConnected(true))
            {
                PrivitixLogger.Warn("LEAL Read", "ReadByteAttribute object " + objectId.ToString() + " attribute " + attributeId?.ToString() + " failed due to connection problem");
                byteValue = 0;
                return false;
            }
            try
            {
                byteValue = LEALConnection.ReadByteAttribute(objectId, attributeId, true);
                return true;
            }
            catch (Exception exc)
            {
                if (log)
                {
                    PrivitixLogger.Exception("LEAL Read", "ReadByteAttribute object " + objectId.ToString() + " attribute " + attributeId?.ToString() + " caused an exception: ", exc);
                }
            }
            byteValue = 0xFF;
            return false;
        }

        public bool ReadShortAttribute(int objectId, object attributeId, out ushort uint16Value, bool log = true)
        {
            // Fallback out values: 0 when not connected, 0x8FFF when the read throws. The identity
            // lookups above treat a false return as not matching, whatever the out value holds.
            if (!CheckSystemConnected(true))
            {
                PrivitixLogger.Warn("LEAL Read", "ReadShortAttribute object " + objectId.ToString() + " attribute " + attributeId?.ToString() + " failed due to connection problem");
                uint16Value = 0;
                return false;
            }
            try
            {
                uint16Value = LEALConnection.ReadShortAttribute(objectId, attributeId, true);
                return true;
            }
            catch (Exception exc)
            {
                if (log)
                {
                    PrivitixLogger.Exception("LEAL Read", "ReadShortAttribute object " + objectId.ToString() + " attribute " + attributeId?.ToString() + " caused an exception: ", exc);
                }
            }
            uint16Value = 0x8FFF;
            return false;
        }

        public bool ReadLongAttribute(int objectId, object attributeId, out uint uint32Value, bool log = true)
        {
            // Same pattern as the other reads, with one exception below. An error whose message is
            // exactly the attribute-not-found text is turned into success with the value 201.
            if (!CheckSystemConnected(true))
            {
                PrivitixLogger.Warn("LEAL Read", "ReadLongAttribute object " + objectId.ToString() + " attribute " + attributeId?.ToString() + " failed due to connection problem");
                uint32Value = 0;
                return false;
            }
            try
            {
                uint32Value = LEALConnection.ReadLongAttribute(objectId, attributeId, true);
                return true;
            }
            catch (Exception exc)
            {
                if (log)
                {
                    PrivitixLogger.Exception("LEAL Read", "ReadLongAttribute object " + objectId.ToString() + " attribute " + attributeId?.ToString() + " caused an exception: ", exc);
                }
                // The match is on the whole message string and runs after logging, so this case
                // still appears in the log. Any change in the wording, object or attribute number
                // falls through to the 0x8FFF fallback.
                if (exc.Message.Equals("The specified attribute was not found (Obj: 1, Service: Read, Property: Value, ID: 30831, ALError: AttributeNotFound)"))
                {
                    uint32Value = 201;
                    return true;
                }
            }
            uint32Value = 0x8FFF;
            return false;
        }

        public bool ReadStringAttribute(int objectId, object attributeId, out string stringValue, bool log = true)
        {
            // Unlike the numeric reads, this call passes no third argument to the connection's
            // read.
            if (!CheckSystemConnected(true))
            {
                PrivitixLogger.Warn("LEAL Read", "ReadStringAttribute object " + objectId.ToString() + " attribute " + attributeId?.ToString() + " failed due to connection problem");
                stringValue = string.Empty;
                return false;
            }
            try
            {
                stringValue = LEALConnection.ReadStringAttribute(objectId, attributeId);
                return true;
            }
            catch (Exception exc)
            {
                if (log)
                {
                    PrivitixLogger.Exception("LEAL Read", "ReadStringAttribute object " + objectId.ToString() + " attribute " + attributeId?.ToString() + " caused an exception: ", exc);
                }
            }
            stringValue = string.Empty;
            return false;
        }

        public bool ReadMemory(int objectId, uint address, uint size, out byte[] byteArray)
        {
            // Reads size bytes from the object's memory starting at address. Failure gives an
            // empty array, never null.
            if (!CheckSystemConnected(true))
            {
                PrivitixLogger.Warn("LEAL Read", "ReadMemory object " + objectId.ToString() + " address " + address.ToString() + " failed due to connection problem");
                byteArray = new byte[0];
                return false;
            }
            try
            {
                byteArray = LEALConnection.ReadMemory(objectId, address, size);
                return true;
            }
            catch (Exception exc)
            {
                PrivitixLogger.Exception("LEAL Read", "ReadMemory object " + objectId.ToString() + " address " + address.ToString() + " caused an exception: ", exc);
            }
            byteArray = new byte[0];
            return false;
        }

        public bool ReadAttribute(int objectId, object attributeId, out string stringValue, bool log = true)
        {
            // Returns the attribute in the connection's text form. The out string is empty on
            // every failure path.
            if (!CheckSystemConnected(true))
            {
                PrivitixLogger.Warn("LEAL Read", "ReadAttribute object " + objectId.ToString() + " attribute " + attributeId?.ToString() + " failed due to connection problem");
                stringValue = string.Empty;
                return false;
            }
            try
            {
                stringValue = LEALConnection.ReadAttribute(objectId, attributeId);
                return true;
            }
            catch (Exception exc)
            {
                if (log)
                {
                    PrivitixLogger.Exception("LEAL Read", "ReadAttribute object " + objectId.ToString() + " attribute " + attributeId?.ToString() + " caused an exception: ", exc);
                }
                stringValue = string.Empty;
            }
            return false;
        }

        public bool ReadAttributeType(int objectId, object attributeId, out PropertyType attrPropertyType, bool log = true)
        {
            // The out value is PropertyType.Unknown on every failure path.
            if (!CheckSystemConnected(true))
            {
                PrivitixLogger.Warn("LEAL Read", "ReadAttributeType object " + objectId.ToString() + " attribute " + attributeId?.ToString() + " failed due to connection problem");
                attrPropertyType = PropertyType.Unknown;
                return false;
            }
            try
            {
                attrPropertyType = LEALConnection.ReadAttributeType(objectId, attributeId, true);
                return true;
            }
            catch (Exception exc)
            {
                if (log)
                {
                    PrivitixLogger.Exception("LEAL Read", "ReadAttributeType object " + objectId.ToString() + " attribute " + attributeId?.ToString() + " caused an exception: ", exc);
                }
                attrPropertyType = PropertyType.Unknown;
            }
            return false;
        }

        public bool WriteBooleanAttribute(int objectId, object attributeId, bool boolValue, bool log = true)
        {
            // The write wrappers follow the read pattern: connection check first, exceptions
            // logged unless log is false, and true only when the call returned without throwing.
            if (!CheckSystemConnected(true))
            {
                PrivitixLogger.Warn("LEAL Read", "WriteBooleanAttribute object " + objectId.ToString() + " attribute " + attributeId?.ToString() + " failed due to connection problem");
                return false;
            }
            try
            {
                LEALConnection.WriteBooleanAttribute(objectId, attributeId, boolValue);
                return true;
            }
            catch (Exception exc)
            {
                if (log)
                {
                    PrivitixLogger.Exception("LEAL Write", "WriteBooleanAttribute object " + objectId.ToString() + " attribute " + attributeId?.ToString() + " caused an exception: ", exc);
                }
            }
            return false;
        }

        public bool WriteLongAttribute(int objectId, object attributeId, uint value, bool log = true)
        {
            if (!CheckSystemConnected(true))
            {
                PrivitixLogger.Warn("LEAL Read", "WriteLongAttribute object " + objectId.ToString() + " attribute " + attributeId?.ToString() + " failed due to connection problem");
                return false;
            }
            try
            {
                LEALConnection.WriteLongAttribute(objectId, attributeId, value);
                return true;
            }
            catch (Exception exc)
            {
                if (log)
                {
                    PrivitixLogger.Exception("LEAL Write", "WriteLongAttribute object " + objectId.ToString() + " attribute " + attributeId?.ToString() + " caused an exception: ", exc);
                }
            }
            return false;
        }

        public bool WriteAttribute(int objectId, object attributeId, string strValue, bool log = true)
        {
            if (!CheckSystemConnected(true))
            {
                PrivitixLogger.Warn("LEAL Read", "WriteAttribute object " + objectId.ToString() + " attribute " + attributeId?.ToString() + " failed due to connection problem");
                return false;
            }
            try
            {
                // The attribute is read through ReadAttributeEE before the write, and the result
                // is discarded. If that read throws, the write is skipped and false is returned.
                LEALConnection.ReadAttributeEE(objectId, attributeId, false);
                LEALConnection.WriteAttribute(objectId, attributeId, strValue);
                return true;
            }
            catch (Exception exc)
            {
                if (log)
                {
                    PrivitixLogger.Exception("LEAL Write", "WriteAttribute object " + objectId.ToString() + " attribute " + attributeId?.ToString() + " caused an exception: ", exc);
                }
            }
            return false;
        }

        public bool GetFirmwareAddress(int moduleId, FirmwareFileType firmwareType, ref uint address, ref uint size, bool log = true)
        {
            // address and size are filled in by the connection. On failure they keep whatever
            // values the caller passed in.
            if (!CheckSystemConnected(true))
            {
                PrivitixLogger.Warn("LEAL Read", "GetFirmwareAddress module " + moduleId.ToString() + " firmwareType " + firmwareType.ToString() + " failed due to connection problem");
                return false;
            }
            try
            {
                LEALConnection.GetFirmwareAddress(moduleId, firmwareType, ref address, ref size);
                return true;
            }
            catch (Exception exc)
            {
                if (log)
                {
                    PrivitixLogger.Exception("LEAL Write", "GetFirmwareAddress object  firmwareType " + firmwareType.ToString() + " caused an exception: ", exc);
                }
            }
            return false;
        }

        public void SetModuleHeartBeatEnabled(int moduleId, bool enable)
        {
            // The attribute stores the inverse state (disabled), so a write is needed only when
            // disabled equals enable. For example, enable = true with disabled read as true writes
            // false, waits, and reads back to log whether the module took it. Modules without the
            // attribute are left alone, and a failed first read skips the write.
            try
            {
                if (!AttributeExists(moduleId, HEARTBEAT_DISABLE))
                {
                    return;
                }
                if (ReadBooleanAttribute(moduleId, HEARTBEAT_DISABLE, out bool disabled) && enable == disabled)
                {
                    WriteBooleanAttribute(moduleId, HEARTBEAT_DISABLE, !enable);
                    // Gives the module time to apply the change before the confirming read.
                    Thread.Sleep(500);
                    if (ReadBooleanAttribute(moduleId, HEARTBEAT_DISABLE, out disabled) && disabled != enable)
                    {
                        PrivitixLogger.Info("System Connect", $"Module {moduleId} heartbeat set to {(enable ? "enabled" : "disabled")}");
                    }
                    else
                    {
                        PrivitixLogger.Info("System Connect", $"Module {moduleId} failed to set the heartbeat to {(enable ? "enabled" : "disabled")}");
                    }
                }
            }
            catch (Exception exc)
            {
                PrivitixLogger.Info("System Update", "Failed to enable/disable heartbeat, error=" + exc.Message);
            }
        }

        public bool ModuleInBootstrap(int moduleId)
        {
            // Exceptions are not logged here, and the read's success flag is not used, so the
            // result is the out value as the wrapper left it.
            ReadBooleanAttribute(moduleId, BOOTSTRAP, out bool inBoot, false);
            PrivitixLogger.Debug("SystemConnect", "Module is " + (inBoot ? string.Empty : "not") + " in bootstrap.");
            return inBoot;
        }

        public void SetModuleBootstrap(int moduleId, bool toBoot)
        {
            // Acts only when the module is not already in the requested mode.
            if (toBoot != ModuleInBootstrap(moduleId))
            {
                BootstrapCommand = toBoot;
                int savedRetries = LEALConnection.Retries;
                // With retries at 0 the switch command is sent once and is not repeated against a
                // module that is restarting. The saved count is restored afterwards, which always
                // happens because the overload below never throws.
                LEALConnection.Retries = 0;
                PrivitixLogger.Info("System Connect", "Module " + moduleId.ToString() + " is changing to " + (toBoot ? "Bootstrap" : "Main"));
                SetModuleBootstrap(moduleId, BOOTSTRAP, toBoot, false);
                LEALConnection.Retries = savedRetries;
            }
        }

        public bool SetModuleBootstrap(int objectId, object attributeId, bool boolValue, bool log = true)
        {
            // Returns true even when the write throws; false only when the connection check fails.
            if (!CheckSystemConnected(true))
            {
                PrivitixLogger.Warn("LEAL Read", "WriteBooleanAttribute object " + objectId.ToString() + " attribute " + attributeId?.ToString() + " failed due to connection problem");
                return false;
            }
            try
            {
                LEALConnection.WriteBooleanAttribute(objectId, attributeId, boolValue);
            }
            catch (Exception)
            {
                // the module restarts while switching, so no reply is expected
            }
            return true;
        }

        public void SetProgramImage(int moduleId)
        {
            // Same zero-retry pattern as SetModuleBootstrap. WriteBooleanAttribute catches its own
            // exceptions, so the saved Retries is restored on every path after it.
            int savedRetries = LEALConnection.Retries;
            LEALConnection.Retries = 0;
            PrivitixLogger.Info("System Connect", "Module " + moduleId.ToString() + " is setting the ProgramImage");
            WriteBooleanAttribute(moduleId, PROGRAM_IMAGE, true, false);
            LEALConnection.Retries = savedRetries;
        }

        public bool UpdateAddressAndSize(int moduleId, PrivitixFirmware firmware)
        {
            if (!CheckSystemConnected(true))
            {
                PrivitixLogger.Error("System Connect", "UpdateAddressAndSize() failed due to no connection");
                return false;
            }
            try
            {
                // Both values start at the marker value. If the connection leaves them untouched,
                // the firmware object still receives the marker, and an exception sets the marker
                // explicitly. After the connection check, the firmware object is updated on every
                // path.
                uint address = PrivitixFirmware.NonExistAddressAndSize;
                uint size = PrivitixFirmware.NonExistAddressAndSize;
                LEALConnection.GetFirmwareAddress(moduleId, firmware.FirmwareFileType, ref address, ref size);
                firmware.UpdateAddressAndSize(address, size);
                return true;
            }
            catch (Exception exc)
            {
                firmware.UpdateAddressAndSize(PrivitixFirmware.NonExistAddressAndSize, PrivitixFirmware.NonExistAddressAndSize);
                PrivitixLogger.Exception("System Connect", "UpdateAddressAndSize() caused an exception: ", exc);
            }
            return false;
        }

        public bool ReadDeviceFirmwareParams(int moduleId, PrivitixFirmware firmware, uint address)
        {
            // Reads FirmwareHeaderSize bytes at address and hands them to the firmware object to
            // parse. SetSize(0) marks the firmware on every failure, including a failed connection
            // check.
            if (!CheckSystemConnected(true))
            {
                PrivitixLogger.Error("System Connect", "ReadDeviceFirmwareParams() failed due to no connection");
                firmware.SetSize(0);
                return false;
            }
            try
            {
                byte[] header = LEALConnection.ReadMemory(moduleId, address, (uint)firmware.FirmwareHeaderSize);
                firmware.SetDeviceFirmwareParams(header);
            }
            catch (Exception exc)
            {
                PrivitixLogger.Error("System Connect", "_lealConnection.Disconnect() caused an exception " + exc.Message);
                firmware.SetSize(0);
                return false;
            }
            return true;
        }

        public bool DownloadToTargetModule(int moduleId, PrivitixFirmware firmware)
        {
            if (!CheckSystemConnected(true))
            {
                PrivitixLogger.Error("System Connect", "DownloadToTargetModule() did not start due to no connection");
                return false;
            }
            // Serial links get double the timeout for the transfer. The finally block restores it
            // on the shared connection, so any other call made during the transfer also sees the
            // doubled value.
            int savedTimeout = LEALConnection.Timeout;
            try
            {
                if (IsSerialConnection)
                {
                    LEALConnection.Timeout *= 2;
                }
                LEALConnection.SendFile(moduleId, firmware.FileName, firmware.Address, -1, false, 1);
                return true;
            }
            catch (Exception exc)
            {
                PrivitixLogger.Error("System Connect", "DownloadToTargetModule() failed due to exception: " + exc.Message);
            }
            finally
            {
                LEALConnection.Timeout = savedTimeout;
            }
            return false;
        }

        public bool DownloadToTargetModuleWithToken(int moduleId, PrivitixFirmware firmware, CancellationToken cancelToken)
        {
            // Returns whatever SendFileWithToken reports. If the transfer fails with an
            // ArcLinkError whose ALID is 26, the target's file is closed with up to three tries.
            // The download then counts as successful if that close succeeds or the file was not
            // open. Any other exception gives false.
            PrivitixLogger.Debug("System Connect", "DownloadToTargetModuleWithToken()");
            if (!CheckSystemConnected(true))
            {
                PrivitixLogger.Error("System Connect", "DownloadToTargetModuleWithToken() did not start due to no connection");
                return false;
            }
            int savedTimeout = LEALConnection.Timeout;
            try
            {
                if (IsSerialConnection)
                {
                    LEALConnection.Timeout *= 2;
                }
                return LEALConnection.SendFileWithToken(cancelToken, moduleId, firmware.FileName, firmware.Address, -1, false);
            }
            catch (ArcLinkError exc)
            {
                PrivitixLogger.Exception("System Connect", "DownloadToTargetModuleWithToken()", exc);
                if (exc.ALID == 26 && RetryCloseFile(moduleId, 3))
                {
                    return true;
                }
            }
            catch (Exception exc)
            {
                PrivitixLogger.Exception("System Connect", "DownloadToTargetModuleWithToken() failed due to exception: ", exc);
            }
            finally
            {
                // Logged after the transfer has returned or failed, so a cancellation is recorded
                // even when it ended the transfer through an exception.
                if (cancelToken.IsCancellationRequested)
                {
                    PrivitixLogger.Info("System Connect", "DownloadToTargetModuleWithToken() has been cancelled.");
                }
                LEALConnection.Timeout = savedTimeout;
            }
            return false;
        }

        public async Task<bool> DownloadToTargetModuleAsync(int moduleId, PrivitixFirmware firmware, CancellationToken cancelToken)
        {
            // Same as the token variant, but the blocking send runs on the thread pool. If
            // cancelToken is already set when Task.Run is called, the task is cancelled without
            // sending, the await throws a cancellation exception and the general catch returns
            // false. The doubled timeout stays in place until the await completes.
            PrivitixLogger.Debug("System Connect", "DownloadToTargetModuleAsync()");
            if (!CheckSystemConnected(true))
            {
                PrivitixLogger.Error("System Connect", "DownloadToTargetModuleAsync() did not start due to no connection");
                return false;
            }
            int savedTimedOut = LEALConnection.Timeout;
            try
            {
                if (IsSerialConnection)
                {
                    LEALConnection.Timeout *= 2;
                }
                return await Task.Run(() => LEALConnection.SendFileWithToken(cancelToken, moduleId, firmware.FileName, firmware.Address, -1, false), cancelToken);
            }
            catch (ArcLinkError exc)
            {
                PrivitixLogger.Exception("System Connect", "DownloadToTargetModuleAsync()", exc);
                if (exc.ALID == 26 && RetryCloseFile(moduleId, 3))
                {
                    return true;
                }
            }
            catch (Exception exc)
            {
                PrivitixLogger.Exception("System Connect", "DownloadToTargetModuleAsync() failed due to exception: ", exc);
            }
            finally
            {
                if (cancelToken.IsCancellationRequested)
                {
                    PrivitixLogger.Info("System Connect", "DownloadToTargetModuleAsync() has been canceled.");
                }
                LEALConnection.Timeout = savedTimedOut;
            }
            return false;
        }

        private bool RetryCloseFile(int obj, int retries = 3)
        {
            // Sends CLOSE_FILE up to retries times, with 500 ms after each failure. FileNotOpen
            // counts as success because nothing is left to close. With the default of 3, the worst
            // case is three attempts and about 1.5 seconds. Exceptions other than ArcLinkError are
            // not caught here.
            int attempt = 0;
            while (attempt++ < retries)
            {
                try
                {
                    LEALConnection.Action(obj, Actions.General.CLOSE_FILE);
                    PrivitixLogger.Info("System Connect", "RetryCloseFile succeeded");
                    return true;
                }
                catch (ArcLinkError exc)
                {
                    if (exc.error == ALError.FileNotOpen)
                    {
                        PrivitixLogger.Info("System Connect", "RetryCloseFile: file not open. " + exc.Message);
                        return true;
                    }
                    PrivitixLogger.Error("System Connect", "RetryCloseFile: " + exc.Message);
                }
                Thread.Sleep(500);
            }
            return false;
        }

        public int GetNumberOfModules()
        {
            // Counts modules by watching the silicon serial number change between consecutive
            // objects, so a module's objects must be listed next to each other. For example, SSNs
            // 5, 5, 7, 7, 5 count as 3. Objects whose SSN read fails are skipped. Because lastSsn
            // starts at 0, an SSN of 0 on the first object is not counted.
            bool standalone = false;
            try
            {
                // If the class read throws, the board is treated as not standalone and the bus
                // wait below applies.
                standalone = IsStandaloneBoard();
            }
            catch (Exception exc)
            {
                PrivitixLogger.Exception("GetNumberOfModules", "IsStandaloneBoard() failed due to exception: ", exc);
            }
            // Unless object 0 reports a standalone board, the bus must become available within the
            // wait, or 0 is returned.
            if (!standalone && !WaitForBusAvailable(25))
            {
                return 0;
            }

            // Called directly on the connection, so a failure here throws to the caller.
            int[] objIds = LEALConnection.SearchObjects();
            ushort lastSsn = 0;
            int moduleCount = 0;
            foreach (int objectId in objIds)
            {
                if (ReadShortAttribute(objectId, SILICON_SERIAL_NUMBER, out UInt16 ssn) && ssn != lastSsn)
                {
                    lastSsn = ssn;
                    moduleCount++;
                }
            }
            return moduleCount;
        }

        private bool IsStandaloneBoard()
        {
            // Any class other than 65535 or 0 at object 0 counts as standalone. A failed read
            // throws.
            ushort objClass = LEALConnection.ReadShortAttribute(0, OBJ_CLASS, true);
            return objClass != 65535 && objClass != 0;
        }

        private bool IsBootstrapControlBoard()
        {
            // True only when object 0 reports class 65535 and is also in bootstrap.
            if (LEALConnection.ReadShortAttribute(0, OBJ_CLASS, true) != 65535)
            {
                return false;
            }
            return ModuleInBootstrap(0);
        }

        public bool IsBusAvailable()
        {
            // There is no wrapper here, so a failed read throws instead of returning false.
            return LEALConnection.ReadBooleanAttribute(0, BUS_AVAILABLE, true);
        }

        public Task<bool> WaitForBusAvailableAsync()
        {
            return Task.Run(() =>
            {
                // MappingInProgress stays true for the whole wait plus one more second, so the
                // flag drops a second after the bus is seen or the wait ends.
                MappingInProgress = true;
                bool available = WaitForBusAvailable(25);
                Thread.Sleep(1000);
                MappingInProgress = false;
                return available;
            });
        }

        public bool WaitForBusAvailable(int secondsToWait = 25)
        {
            // Polls object 0 once a second. The counter is checked after each failed poll's sleep,
            // and the loop ends once the counter exceeds secondsToWait. With the default of 25
            // this allows 27 reads and about 27 seconds. Link errors and ApplicationException
            // count as not available; other exceptions propagate.
            PrivitixLogger.Debug("WaitForBusAvailable");
            int seconds = 0;
            bool busAvailable = false;
            while (!busAvailable)
            {
                try
                {
                    busAvailable = LEALConnection.ReadBooleanAttribute(0, BUS_AVAILABLE, true);
                }
                catch (ArcLinkError)
                {
                    busAvailable = false;
                }
                catch (ApplicationException)
                {
                    busAvailable = false;
                }
                if (!busAvailable)
                {
                    Thread.Sleep(1000);
                }
                if (seconds++ > secondsToWait)
                {
                    break;
                }
            }
            return busAvailable;
        }

        public int? GetWifiModule()
        {
            // Converts the object the search returns into its module's object ID by subtracting
            // its embedded object ID. For example, object 12 with embedded ID 3 belongs to the
            // module at object 9. Returns null when the search gives 0 or less, or when any call
            // throws.
            int? moduleId = null;
            try
            {
                int objectId = LEALConnection.SearchForObject(1, ObjectClass.WIFI);
                if (objectId > 0)
                {
                    moduleId = objectId - LEALConnection.ReadByteAttribute(objectId, EMBEDDED_OBJECT_ID);
                }
            }
            catch (Exception)
            {
            }
            return moduleId;
        }

        public int? GetPFCModule()
        {
            // Same lookup as GetWifiModule, applied to the PFC class.
            int? moduleId = null;
            try
            {
                int objectId = LEALConnection.SearchForObject(1, ObjectClass.PFC);
                if (objectId > 0)
                {
                    moduleId = objectId - LEALConnection.ReadByteAttribute(objectId, EMBEDDED_OBJECT_ID);
                }
            }
            catch (Exception)
            {
            }
            return moduleId;
        }

        public int? GetAutomationInterfaceControllerModule()
        {
            // Same lookup as GetWifiModule, applied to the automation interface controller class.
            int? moduleId = null;
            try
            {
                int objectId = LEALConnection.SearchForObject(1, ObjectClass.AUTOMATION_INTERFACE_CONTROLLER);
                if (objectId > 0)
                {
                    moduleId = objectId - LEALConnection.ReadByteAttribute(objectId, EMBEDDED_OBJECT_ID);
                }
            }
            catch (Exception)
            {
            }
            return moduleId;
        }

        public int? GetAutomationInterfacePendantModule()
        {
            // Same lookup as GetWifiModule, applied to the automation interface pendant class.
            int? moduleId = null;
            try
            {
                int objectId = LEALConnection.SearchForObject(1, ObjectClass.AUTOMATION_INTERFACE_PENDANT);
                if (objectId > 0)
                {
                    moduleId = objectId - LEALConnection.ReadByteAttribute(objectId, EMBEDDED_OBJECT_ID);
                }
            }
            catch (Exception)
            {
            }
            return moduleId;
        }

        public bool IsEVCharger()
        {
            // True when any object has one of the three charger classes. Any exception counts as
            // false.
            try
            {
                var chargerClasses = new List<ObjectClass>
                {
                    ObjectClass.EV_CHARGER_CONTROLLER,
                    ObjectClass.EV_CHARGER_POWER,
                    ObjectClass.EV_CHARGER_INTERFACE
                };
                if (GetObjectIdList(chargerClasses).Count > 0)
                {
                    return true;
                }
            }
            catch (Exception)
            {
            }
            return false;
        }

        public List<int> GetObjectIdList(List<ObjectClass> classTypes)
        {
            // Reads each object's class once per requested class, so n objects and m classes cost
            // n × m reads. Results are grouped in the order of classTypes, and a class listed
            // twice adds its objects twice. Read failures throw to the caller.
            var objectIds = new List<int>();
            int[] objIds = LEALConnection.SearchObjects();
            foreach (var classType in classTypes)
            {
                for (int i = 0; i < objIds.Length; i++)
                {
                    if (LEALConnection.ReadShortAttribute(objIds[i], OBJ_CLASS) == (int)classType)
                    {
                        objectIds.Add(objIds[i]);
                    }
                }
            }
            return objectIds;
        }

        public List<int> GetHMIDisplays()
        {
            // Looks up one object of each user interface kind and keeps it only if it has
            // DISPLAY_TYPE. The list holds at most three IDs, in main, remote, pendant order.
            // Search and existence failures throw.
            var displays = new List<int>();
            int mainDisplay = LEALConnection.SearchForObject(0, ObjectClass.USER_INTERFACE);
            int remoteDisplay = LEALConnection.SearchForObject(0, ObjectClass.REMOTE_USER_INTERFACE);
            int pendantDisplay = LEALConnection.SearchForObject(0, ObjectClass.PENDANT_USER_INTERFACE);
            if (mainDisplay > 0 && LEALConnection.AttributeExists(mainDisplay, UserInterface.DISPLAY_TYPE))
            {
                displays.Add(mainDisplay);
            }
            if (remoteDisplay > 0 && LEALConnection.AttributeExists(remoteDisplay, UserInterface.DISPLAY_TYPE))
            {
                displays.Add(remoteDisplay);
            }
            if (pendantDisplay > 0 && LEALConnection.AttributeExists(pendantDisplay, UserInterface.DISPLAY_TYPE))
            {
                displays.Add(pendantDisplay);
            }
            return displays;
        }

        public int? GetEthernetObjectWithSSN(int ssn)
        {
            // Returns the first Ethernet object whose SSN equals ssn. Returns null when none
            // matches or any read throws. An ssn outside 0 to 65535 can never match the 16-bit
            // attribute.
            try
            {
                foreach (int objectId in GetObjectIdList(ObjectClass.ETHERNET))
                {
                    if (ssn == LEALConnection.ReadShortAttribute(objectId, SILICON_SERIAL_NUMBER))
                    {
                        return objectId;
                    }
                }
            }
            catch (Exception)
            {
            }
            return null;
        }

        public IPAddress GetALXTIPAddress(int obj)
        {
            // Attribute 63 is read as a 32-bit value. The byte swap followed by
            // BitConverter.GetBytes puts the value's most significant byte first on a
            // little-endian host, so 0x11223344 gives the octets 0x11, 0x22, 0x33, 0x44.
            ReadLongAttribute(obj, 63, out uint address);
            return new IPAddress(BitConverter.GetBytes(IPAddress.NetworkToHostOrder((int)address)));
        }

        public List<int> GetObjectIdList(ObjectClass classId)
        {
            // One class read per object. Unlike the wrappers above, a failure throws.
            var objectIds = new List<int>();
            int[] objIds = LEALConnection.SearchObjects();
            for (int i = 0; i < objIds.Length; i++)
            {
                if (LEALConnection.ReadShortAttribute(objIds[i], OBJ_CLASS) == (int)classId)
                {
                    objectIds.Add(objIds[i]);
                }
            }
            return objectIds;
        }

        #endregion

        #region Module Read/Write

        public List<LEALObject> GetSSNObjectList(int ssn)
        {
            // Disconnection and errors both give an empty list, the same result as a serial number
            // with no objects.
            if (LEALConnection?.ModuleManager == null || !LEALConnection.ModuleManager.CheckSystemConnected())
            {
                return new List<LEALObject>();
            }
            try
            {
                var lealObjects = LEALConnection.ModuleManager.GetLEALSSNObjects((UInt16)ssn);
                PrivitixLogger.Debug("System Connect", $"Found {lealObjects.Count} object(s) with SSN {ssn}");

                return lealObjects;
            }
            catch (Exception exc)
            {
                PrivitixLogger.Exception("System Connect", "UpdateSSNObjectList caused an exception: ", exc);
            }
            return new List<LEALObject>();
        }

        public List<PrivitixUpdaterModule> GetSystemModules(bool collectDetails = false)
        {
            // Builds one updater module per base object (embedded object ID 0) that has one of the
            // two accepted vendor IDs, keyed by its silicon serial number. With collectDetails,
            // each module also receives its base object and every embedded object whose SSN
            // matches, then checks its class and reads its info over the connection. A module
            // whose SSN read fails is left out. An exception returns the modules built so far.
            if (LEALConnection?.ModuleManager == null || !LEALConnection.ModuleManager.CheckSystemConnected())
            {
                return new List<PrivitixUpdaterModule>();
            }


            var privitixModules = new List<PrivitixUpdaterModule>();
            var embeddedObjects = new List<LEALObject>();
            try
            {
                lock (lealConnectLock)
                {
                    List<LEALObject> leObjs = null;

                    // An empty object list is retried. The loop condition allows three more
                    // fetches after the first, each followed by a 10-second sleep, so up to four
                    // fetches and 40 seconds pass before giving up, all while lealConnectLock is
                    // held.
                    int retries = 3;
                    do
                    {
                        leObjs = LEALConnection.ModuleManager.GetLEALObjectList();
                        if (leObjs != null && 0 < leObjs.Count)
                        {
                            break;
                        }
                        Thread.Sleep(10000);
                    } while (0 < retries-- && (leObjs == null || leObjs.Count == 0));

                    if (leObjs == null || 0 == leObjs.Count)
                    {
                        PrivitixLogger.Error("System Connect", $"GetSystemModules failed to get the any LEAL object");
                        return new List<PrivitixUpdaterModule>();
                    }

                    // Objects of other vendors are ignored entirely, both as modules and as
                    // embedded objects.
                    foreach ( var lo in leObjs.Where(
                                    (obj) => { return obj.VendorId == LEALObject.ZALBERIX_VENDOR_ID || obj.VendorId == LEALObject.ZALBERIX_EXTENDED_ID; }))
                    {
                        // Embedded ID 0 marks a module's base object. Other objects are attached
                        // to modules later, by SSN.
                        if (lo.EmbeddedObjectId == 0)
                        {
                            if (!ReadShortAttribute(lo.ObjectId, SILICON_SERIAL_NUMBER, out UInt16 ssn))
                            {
                                PrivitixLogger.Error("System Connect", $"GetSystemModules failed to get the SSN for {lo.ObjectId}");
                            }
                            else
                            {
                                var module = new PrivitixUpdaterModule(lo.ObjectId, lo.VendorId, ssn);
                                if (collectDetails)
                                {
                                    module.AddObject(lo);
                                }
                                privitixModules.Add(module);
                            }
                        }
                        else
                        {
                            if (collectDetails)
                            {
                                embeddedObjects.Add(lo);
                            }
                        }
                    }

                    // Matching runs in a second pass, so every base object is already in
                    // privitixModules no matter where the embedded objects appear in the list.
                    if (collectDetails && 0 < privitixModules.Count)
                    {
                        foreach (var obj in embeddedObjects)
                        {
                            if (!ReadShortAttribute(obj.ObjectId, SILICON_SERIAL_NUMBER, out UInt16 ssn))
                            {
                                PrivitixLogger.Error("System Connect", $"GetSystemModules failed to get the SSN for {obj.ObjectId}");
                                continue;
                            }

                            // Find returns the first module with that SSN. If two base objects
                            // share an SSN, the embedded objects go to the first one only.
                            PrivitixUpdaterModule module = privitixModules.Find(mod => mod.SiliconSerialNum == ssn);
                            if (module == null)
                            {
                                PrivitixLogger.Error("System Connect", $"GetSystemModules does not have a module with ssn {ssn}");
                                continue;
                            }
                            module.AddObject(obj);
                        }

                        foreach (var mod in privitixModules)
                        {
                            // Runs for every module only when details were collected, after all
                            // embedded objects have been attached.
                            mod.CheckModuleClass();
                            mod.ReadModuleInfo(LEALConnection);
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                PrivitixLogger.Exception("System Connect", "GetSystemModules caused an exception: ", exc);
            }
            var modIds = new StringBuilder();
            foreach (var m in privitixModules) modIds.Append(m.ModuleId.ToString() + " (" + m.SiliconSerialNum.ToString() + ") ");
            PrivitixLogger.Debug("System Connect", "GetSystemModules collected total of " + privitixModules.Count.ToString() + " modules: " + modIds);
            return privitixModules;
        }

        public List<PrivitixUpdaterModule> GetLEALModuleList()
        {
            // The as cast turns any entry that is not an updater module into null, so the returned
            // list can contain nulls.
            if (LEALConnection?.ModuleManager == null || !LEALConnection.ModuleManager.CheckSystemConnected())
            {
                return new List<PrivitixUpdaterModule>();
            }
            try
            {
                var LEALmodules = LEALConnection.ModuleManager.GetLEALModuleList();
                if (LEALmodules == null || LEALmodules.Count == 0)
                {
                    return new List<PrivitixUpdaterModule>();
                }
                return LEALmodules.Select(mod => mod as PrivitixUpdaterModule).ToList();
            }
            catch (Exception exc)
            {
                PrivitixLogger.Exception("System Connect", "GetLEALModuleList caused an exception: ", exc);
            }
            return new List<PrivitixUpdaterModule>();
        }

        public string IPAddressString
        {
            // Nothing in this class assigns IPAddress, so the string stays empty until other code
            // sets the property.
            get
            {
                if (IPAddress != null)
                    return IPAddress.ToString();
                return string.Empty;
            }
        }

        public string MACAddressString
        {
            // Empty until SetLEALConnection reads the adapter MAC for a non-loopback IP
            // connection.
            get
            {
                return _macAddressStr;
            }
        }

        public IPAddress IPAddress { get; set; }
        /// <summary>
        /// When true, the download methods double the connection timeout for the duration of the
        /// transfer.
        /// </summary>
        public bool IsSerialConnection { get; set; }

        #endregion

        #region Connect
        public event PropertyChangedEventHandler PropertyChanged;

        public LEAL_Connection LEALConnection
        {
            get { return lealConnection; }
            private set
            {
                // Reference comparison: assigning the same instance again raises nothing.
                if (lealConnection != value)
                {
                    lealConnection = value;
                    NotifyPropertyChanged();
                }
            }
        }

        public bool LEALConnectStatus
        {
            get { return lealConnectStatus; }
            // Public setter. SetLEALConnectStatus is the locked path the monitor uses.
            set
            {
                if (lealConnectStatus != value)
                {
                    lealConnectStatus = value;
                    NotifyPropertyChanged();
                }
            }
        }

        public bool LEALConnected
        {
            // Reads only the connection's Connected flag, skipping the module manager query that
            // the wrappers use.
            get { return CheckSystemConnected(false); }
        }

        public void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            // CallerMemberName fills in the calling property's name. Explicit names such as
            // SystemIPAddressChanged raise events that match no property.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public void SetLEALConnectStatus(bool connectStatus)
        {
            // With no connection the status is forced to false, whatever value is passed in.
            lock (lealConnectLock)
            {
                if (LEALConnection == null)
                {
                    if (LEALConnectStatus)
                    {
                        LEALConnectStatus = false;
                    }
                }
                else if (LEALConnectStatus != connectStatus)
                {
                    LEALConnectStatus = connectStatus;
                }
            }
        }

        /// <summary>
        /// This method only used when Updater first started or when target system is selected
        /// </summary>
        public void SetLEALConnection(LEAL_Connection cnx)
        {
            // Assigning the same instance again does nothing. A new instance is registered with
            // its module manager to produce updater modules, so it must have a ModuleManager. All
            // of this, including the optional sleep and the arp lookup, runs under
            // lealConnectLock, so module scans and status updates wait meanwhile.
            PrivitixLogger.Debug("SystemConnectModel.SetLEALConnection");
            lock (lealConnectLock)
            {
                if (cnx == null)
                {
                    if (LEALConnection != null)
                    {
                        LEALConnection = null;
                        NotifyPropertyChanged(nameof(LEALConnectStatus));
                    }
                }
                else if (LEALConnection != cnx)
                {
                    LEALConnection = cnx;
                    lealConnected = cnx.Connected;
                    LEALConnection.ModuleManager.SetConnectionModuleType(typeof(PrivitixUpdaterModule));
                    NotifyPropertyChanged(nameof(LEALConnectStatus));

                    // autoProcess adds a five-second pause before the MAC lookups.
                    if (autoProcess)
                    {
                        Thread.Sleep(5000);
                    }

                    // Both MACs are stored as fallbacks for ResetConnection's search by MAC.
                    // Loopback and non-IP connections leave them unchanged.
                    if (cnx is LEAL_IpConnection && !cnx.Address.Equals("127.0.0.1"))
                    {
                        PrivitixLogger.Info("System Connect", "MAC Address (Connection)=" + ((LEAL_IpConnection)cnx).MacAddress);
                        _macAddressStrARP = GetARPMacAddress();
                        _macAddressStr = ((LEAL_IpConnection)cnx).GetAdapterMACAddress();
                        PrivitixLogger.Info("System Connect", "MAC Address (Attribute)=" + _macAddressStr);
                    }
                }
            }
        }

        public string ConnectionStatus => SystemConnectionInfo;

        public string SystemConnectionInfo
        {
            get
            {
                // Three outcomes: "not selected" for no connection or an empty address, a
                // disconnected message naming the address, or the address followed by the com port
                // name. The connected check queries the module manager each time the text is read.
                if (LEALConnection == null || string.IsNullOrEmpty(LEALConnection.Address))
                {
                    return "Target not selected";
                }

                if (!CheckSystemConnected(true))
                {
                    return "Target " + LEALConnection.Address + " is disconnected";
                }
                return LEALConnection.Address + " " + LEALConnection.ComPortName;
            }
        }

        /// <summary>
        /// Adapter MAC from the connection's attribute; the third choice in ResetConnection's
        /// search.
        /// </summary>
        protected string _macAddressStr;

        /// <summary>
        /// MAC parsed from the arp table; the second choice in ResetConnection's search.
        /// </summary>
        protected string _macAddressStrARP;

        /// <summary>
        /// Logged by ResetConnection when the address changes. It is set to empty in the
        /// constructor.
        /// </summary>
        protected string _ipAddressStr;

        private string GetARPMacAddress()
        {
            // Runs the system arp tool for the connection address and pulls the MAC out of its
            // text by splitting on '-'. Returns null when disconnected or without an address.
            // Returns an empty string when the address is not an IP literal, when the output has
            // too few parts, or when anything throws.
            string ret = string.Empty;

            if (!CheckSystemConnected(true) || String.IsNullOrEmpty(LEALConnection.Address))
            {
                return null;
            }

            if (!IPAddress.TryParse(LEALConnection.Address, out _))
            {
                return ret;
            }

            try
            {
                using (Process pProcess = new Process())
                {
                    pProcess.StartInfo.FileName = "arp";
                    pProcess.StartInfo.Arguments = "-a " + LEALConnection.Address;
                    pProcess.StartInfo.UseShellExecute = false;
                    pProcess.StartInfo.RedirectStandardOutput = true;
                    pProcess.Start();
                    // The indices below expect three '-' characters ahead of the dashed MAC. Part
                    // 3 then ends with the first byte, parts 4 to 7 hold the middle four bytes,
                    // and part 8 starts with the last byte.
                    string[] strOutput = pProcess.StandardOutput.ReadToEnd().Split('-');
                    pProcess.WaitForExit();
                    PrivitixLogger.Debug("System Connect", $"GetMacAddressUsingARP: arp length = {strOutput.Length}");
                    if (8 <= strOutput.Length)
                    {
                        String addr = strOutput[3].Substring(Math.Max(0, strOutput[3].Length - 2)) + strOutput[4] + strOutput[5] + strOutput[6] + strOutput[7] + strOutput[8].Substring(0, 2);
                        ret = NormalizeStringMacAddress(addr);
                    }
                }
            }
            catch (Exception exc)
            {
                PrivitixLogger.Error("System Connect", "GetMacAddressUsingARP failed " + exc.Message);
            }
            return ret;
        }

        public string NormalizeConciseMacAddress(string macAddress)
        {
            // Takes the first 12 characters as six pairs joined by '-'. Null or empty gives an
            // empty string; fewer than 12 characters throws from Substring.
            StringBuilder sb = new StringBuilder();
            if (!string.IsNullOrEmpty(macAddress))
            {
                for (int i = 0; i < 6; i++)
                {
                    if (i != 0)
                    {
                        sb.Append("-");
                    }
                    sb.Append(macAddress.Substring(2 * i, 2));
                }
            }
            return sb.ToString();
        }

        public string NormalizeStringMacAddress(string macAddress)
        {
            // Upper-cases the input and strips everything except hex digits, '.' and '_'. Exactly
            // 12 characters must remain. Six colon-separated pairs, for example, lose their colons
            // and come back as six pairs joined by '-'. Any other length gives an empty string,
            // and a null input throws.
            var clonedString = Regex.Replace(macAddress.ToUpper(), "[^0-9A-F\\._]", string.Empty);
            if (string.IsNullOrEmpty(clonedString) || (12 != clonedString.Length))
            {
                return string.Empty;
            }
            return NormalizeConciseMacAddress(clonedString);
        }

        private string NormalizeByteMacAddress(byte[] macAddress)
        {
            // BitConverter.ToString already separates the bytes with '-'. The string path strips
            // the dashes and adds them back, so byte and text sources end in the same format.
            if (6 == macAddress.Length)
            {
                return NormalizeStringMacAddress(BitConverter.ToString(macAddress));
            }
            return string.Empty;
        }

        public bool CheckSystemConnected(bool reset = true)
        {
            // reset = true asks the module manager to verify the system, which every wrapper does
            // before each call. false reads only the Connected flag. Both need a module manager,
            // and any exception is logged and counts as disconnected.
            bool retVal;
            try
            {
                if (reset)
                {
                    retVal = (LEALConnection?.ModuleManager != null && LEALConnection.ModuleManager.CheckSystemConnected());
                }
                else
                {
                    retVal = (LEALConnection?.ModuleManager != null && LEALConnection.Connected);
                }
            }
            catch (Exception exc)
            {
                PrivitixLogger.Exception("System Connect", "CheckSystemConnected caused an exception: ", exc);
                return false;
            }
            return retVal;
        }

        public bool AnyModulesInBoot(List<PrivitixUpdaterModule> modList, out List<int> bootModules)
        {
            bootModules = new List<int>();
            // Relies on the cached lealConnected flag rather than a live check. A module whose
            // bootstrap read fails is not listed, so the result covers only modules that answered.
            if (LEALConnection == null || !lealConnected)
            {
                return false;
            }

            if (LEALConnection != null && modList != null && 0 < modList.Count)
            {
                foreach (var module in modList)
                {
                    if (ReadBooleanAttribute(module.ModuleId, BOOTSTRAP, out bool ret, false))
                    {
                        if (ret)
                        {
                            bootModules.Add(module.ModuleId);
                        }
                    }
                }
            }
            return (0 < bootModules.Count);
        }

        public bool UpdateModuleList(List<PrivitixUpdaterModule> systemModuleList, int waitSecond = 0)
        {
            // Re-maps modules by silicon serial number after their object IDs may have moved. If
            // every module still answers at its ID with its own SSN, it returns true at once.
            // Otherwise it scans all objects once a second, sets each matching module's new ID,
            // and succeeds once every nonzero SSN has been seen. When the wait runs out (after one
            // pass if it is 0), modules not seen are removed and false is returned.
            int waitMsec = waitSecond * 1000;

            if (systemModuleList == null
                || systemModuleList.Count == 0)
            {
                return false;
            }
            // Holds, per object index, the SSN matched in the latest scan, or 0 for anything else.
            // If no scan ever returned objects it stays empty, and then every module is removed at
            // the end.
            ushort[] ssns = new ushort[0];
            try
            {
                // Analyze if need update module id
                bool missingModule = false;
                foreach (var module in systemModuleList)
                {
                    if (ModuleMappingChanged(module))
                    {
                        missingModule = true;
                        break;
                    }
                }

                if (!missingModule)
                {
                    // all the modules IDs are the same.
                    return true;
                }

                var sw = new Stopwatch();
                sw.Restart();

                // One flag per module, so each missing SSN is logged only once across all passes.
                bool[] printModuleMissingWarnings = new bool[systemModuleList.Count];

                // any changed modules
                bool printObjIds = true;
                do
                {
                    // If this returns nothing, missingModule keeps its earlier true value, so the
                    // loop keeps waiting.
                    int[] objIds = LEALConnection.ModuleManager.GetLEALObjectIds();
                    if (objIds != null && objIds.Length > 0)
                    {
                        ssns = new ushort[objIds.Length];
                        for (int i = 0; i < objIds.Length; i++)
                        {
                            // Non-base objects, other vendors, failed reads and unmatched SSNs all
                            // stay 0 here.
                            ssns[i] = 0;
                            if (ReadShortAttribute(objIds[i], VENDOR_ID, out UInt16 id))
                            {
                                if (id == LEALObject.ZALBERIX_VENDOR_ID || id == LEALObject.ZALBERIX_EXTENDED_ID)
                                {
                                    if (ReadByteAttribute(objIds[i], EMBEDDED_OBJECT_ID, out byte embId)
                                        && embId == 0)
                                    {
                                        if (ReadShortAttribute(objIds[i], SILICON_SERIAL_NUMBER, out UInt16 ssn))
                                        {
                                            var module = systemModuleList.FirstOrDefault(
                                                (mod) => { return mod.SiliconSerialNum == ssn; });
                                            if (module != null)
                                            {
                                                ssns[i] = ssn;
                                                module.SetModuleId(objIds[i]);
                                            }
                                            else
                                            {
                                                PrivitixLogger.Info("System Connect", "UpdateModuleList found ssn (" + ssn.ToString() + ") not in the system list");
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        missingModule = false;
                        for (int i = 0; i < systemModuleList.Count; i++)
                        {
                            PrivitixUpdaterModule module = systemModuleList[i];
                            // A module with SSN 0 is never counted as missing.
                            if (!Array.Exists(ssns, (ssn) => { return ssn == module.SiliconSerialNum; })
                                && module.SiliconSerialNum != 0)
                            {
                                // report each missing module only once
                                if (!printModuleMissingWarnings[i])
                                {
                                    PrivitixLogger.Info("System Connect", "UpdateModuleList did not find module with ssn " + module.SiliconSerialNum.ToString());
                                    printModuleMissingWarnings[i] = true;
                                }
                                missingModule = true;
                            }
                        }
                    }
                    if (!missingModule)
                    {
                        return true;
                    }

                    // The detected objects are logged on the first miss, and again on each pass
                    // after the wait has run out.
                    if (printObjIds || (sw.ElapsedMilliseconds >= waitMsec))
                    {
                        var objIdsAndSSNs = new StringBuilder("Modules detected in system: ");
                        for (int i = 0; i < ssns.Length; ++i) 
                        {
                            if(ssns[i] > 0)
                            {
                                objIdsAndSSNs.Append($"object ID:{objIds[i]}\t ssn:{ssns[i]}");
                            }
                        }
                        PrivitixLogger.Debug("System Connect", objIdsAndSSNs.ToString());
                        printObjIds = false;
                    }
                    Thread.Sleep(1000);
                } while (missingModule && sw.ElapsedMilliseconds < waitMsec);
            }
            catch (Exception exc)
            {
                PrivitixLogger.Exception("System Connect", "UpdateModuleList caused an exception: ", exc);
            }
            PrivitixLogger.Debug("System Connect", "UpdateModuleList did not update all the modules' ID");
            RemoveMissingModules(systemModuleList, ssns);
            return false;
        }

        /// <summary>
        /// Remove the missed modules from the systemModuleList
        /// </summary>
        private void RemoveMissingModules(List<PrivitixUpdaterModule> systemModuleList, ushort[] ssnList)
        {
            // SSNs are collected first and removed afterwards because the list cannot change while
            // it is being enumerated. RemoveAll also drops every other module that shares a
            // missing SSN.
            List<int> missingModules = new List<int>();
            foreach (var module in systemModuleList)
            {
                bool found = false;
                foreach (var ssn in ssnList)
                {
                    if (module.SiliconSerialNum == ssn)
                    {
                        found = true;
                        break;
                    }
                }
                if (!found)
                {
                    missingModules.Add(module.SiliconSerialNum);
                }
            }
            foreach (var ssn in missingModules)
            {
                systemModuleList.RemoveAll((m) => { return m.SiliconSerialNum == ssn; });
            }
        }

        public bool ModuleMappingChanged(PrivitixUpdaterModule module)
        {

            // The mapping counts as changed unless the module's current ID still reports its SSN
            // and is a base object. Disconnection, read failures and exceptions all count as
            // changed.
            if (LEALConnection?.ModuleManager == null || !LEALConnection.ModuleManager.CheckSystemConnected())
            {
                return true;
            }

            try
            {
                if (ReadShortAttribute(module.ModuleId, SILICON_SERIAL_NUMBER, out UInt16 id, false)
                    && ReadByteAttribute(module.ModuleId, EMBEDDED_OBJECT_ID, out byte embId, false)
                    && id == module.SiliconSerialNum
                    && embId == 0)
                {
                    return false;
                }
            }
            catch (Exception exc)
            {
                PrivitixLogger.Exception("System Connect", "ModuleMappingChanged error ", exc);
            }

            return true;
        }

        public bool UpdateModuleId(PrivitixUpdaterModule module, int waitSecond = 0)
        {

            // Scans the object list once a second for a base object of the accepted vendors with
            // the module's SSN, and moves the module to it. At least one scan always runs; a
            // waitSecond of 5 allows about five scans.
            if (LEALConnection?.ModuleManager == null || !LEALConnection.ModuleManager.CheckSystemConnected())
            {
                return false;
            }

            try
            {
                var sw = new Stopwatch();
                sw.Restart();

                do
                {
                    List<LEALObject> lealObjs = LEALConnection.ModuleManager.GetLEALObjectList();
                    if (lealObjs != null && lealObjs.Count > 0)
                    {
                        foreach (var obj in lealObjs)
                        {
                            if (obj.VendorId == LEALObject.ZALBERIX_VENDOR_ID || obj.VendorId == LEALObject.ZALBERIX_EXTENDED_ID)
                            {
                                if (obj.EmbeddedObjectId == 0)
                                {
                                    if (!ReadShortAttribute(obj.ObjectId, SILICON_SERIAL_NUMBER, out UInt16 ssn, false))
                                    {
                                        PrivitixLogger.Error("System Connect", "UpdateModuleId failed to get the SSN for " + obj.ObjectId.ToString());
                                    }
                                    else if (ssn == module.SiliconSerialNum)
                                    {
                                        PrivitixLogger.Info("System Connect", "Module " + module.SiliconSerialNum.ToString()
                                            + " ID changing from " + module.ModuleId.ToString() + " to " + obj.ObjectId.ToString());
                                        module.SetModuleId(obj.ObjectId);
                                        return true;
                                    }
                                }
                            }
                        }
                    }
                    Thread.Sleep(1000);
                } while (sw.ElapsedMilliseconds < waitSecond * 1000);
            }
            catch (Exception exc)
            {
                PrivitixLogger.Exception("System Connect", "UpdateModuleId caused an exception: ", exc);
            }
            PrivitixLogger.Debug("System Connect", "UpdateModuleId did not find the module with ssn " + module.SiliconSerialNum.ToString());
            return false;
        }

        public bool UpdateSSNObjectList(PrivitixUpdaterModule mod)
        {
            // retries counts 5, 4, 3, 2, with a 5-second sleep after each empty result. At 1 the
            // list is stored as it is, even if empty, and true is returned. A module with no
            // objects therefore ends up with an empty list after about 20 seconds.
            var embeddedObjects = new List<LEALObject>();
            int retries = 6;
            while (retries-- > 0)
            {
                embeddedObjects = GetSSNObjectList(mod.SiliconSerialNum);
                PrivitixLogger.Debug("System Connect", $"Total objects = {embeddedObjects.Count}");
                if (1 > embeddedObjects.Count && 1 < retries)
                {
                    Thread.Sleep(5000);
                }
                else
                {
                    mod.SetEmbeddedObjects(embeddedObjects);
                    return true;
                }
            }
            return false;
        }

        public void Restart()
        {
            // Dropping the connection lets the keep-connected monitor see null on its next pass
            // and clear its cached address.
            SetLEALConnection(null);
        }

        public void ResetSystem()
        {
            // Writes RESTORE_DEFAULTS on object 0; the write's result is discarded.
            WriteBooleanAttribute(0, RESTORE_DEFAULTS, true);
        }
        #endregion

        #region Keep Connected

        public bool StartKeepingConnected()
        {
            // Any running monitor is stopped first, so only one loop polls the connection. The
            // return value reports whether a task was created.
            if (keepConnectedTask != null)
            {
                StopKeepingConnected();
            }
            keepConnectedTokenSource = new CancellationTokenSource();
            keepConnectedToken = keepConnectedTokenSource.Token;
            keepConnectedTask = Task.Factory.StartNew(() => { KeepLEALConnected(); }, keepConnectedToken);

            PrivitixLogger.Info("Keep Connected", "Connection monitor task " + (keepConnectedTask == null ? "failed to start" : "started"));
            return keepConnectedTask != null;
        }

        public bool StopKeepingConnected()
        {
            // Cancels, then waits up to 100 × 10 ms for the loop to clear keepConnectedTask in its
            // finally block. A pass stuck in a slow SetLEALConnection, such as the five-second
            // autoProcess pause, outlasts that second, so false can be returned while the task is
            // still ending.
            if (keepConnectedTask != null && keepConnectedTokenSource != null)
            {
                keepConnectedTokenSource.Cancel();
                int retries = 100;
                while (keepConnectedTask != null && 0 < retries--)
                {
                    Thread.Sleep(10);
                }
            }
            PrivitixLogger.Info("Keep Connected", "Connection monitor task " + (keepConnectedTask == null ? "is" : "failed to be") + " stopped");
            return keepConnectedTask == null;
        }

        private void KeepLEALConnected()
        {
            // Every 100 ms the current connection is handed to UpdateConnectionStatus, which turns
            // changes of address, com port or connected state into notifications. An exception
            // ends the loop for good. The finally block clears the field so that a later
            // StartKeepingConnected starts a fresh loop.
            try
            {
                while (!keepConnectedToken.IsCancellationRequested)
                {
                    Thread.Sleep(100);
                    UpdateConnectionStatus(LEALConnection);
                }
            }
            catch (Exception exc)
            {
                PrivitixLogger.Exception("Keep Connect", "KeepConnected thread has an exception: ", exc);
            }
            finally
            {
                keepConnectedTask = null;
            }
        }

        public string CurrentConnectAddress
        {
            // Locked reads of what the monitor last recorded.
            get { lock (currentConnectLock) return currentConnectAddress; }
        }

        public string CurrentConnectComport
        {
            get { lock (currentConnectLock) return currentConnectComport; }
        }

        public bool CurrentConnectedStatus
        {
            get { lock (currentConnectLock) return currentConnectedStatus; }
        }

        public void UpdateConnectionStatus(LEAL_Connection cnx)
        {
            // Compares cnx with the cached address, com port and state. A null connection clears
            // the cache once. A new address or com port reassigns the connection and refreshes the
            // cache. A change only in Connected updates LEALConnectStatus. The monitor passes
            // LEALConnection itself, so SetLEALConnection then sees the same instance and does
            // nothing.
            lock (currentConnectLock)
            {
                if (cnx == null)
                {
                    if (!string.IsNullOrEmpty(currentConnectAddress) || !string.IsNullOrEmpty(currentConnectComport))
                    {
                        PrivitixLogger.Info("System Connect", "Connection changing from address " + (string.IsNullOrEmpty(currentConnectAddress) ? "none" : currentConnectAddress) +
                                " and comport " + (string.IsNullOrEmpty(currentConnectComport) ? "none" : currentConnectComport) + " to NULL connection");
                        SetLEALConnection(null);
                        currentConnectAddress = string.Empty;
                        currentConnectComport = string.Empty;
                        currentConnectedStatus = false;
                    }
                }
                else
                {
                    if (currentConnectAddress != cnx.Address || currentConnectComport != cnx.ComPortName)
                    {
                        PrivitixLogger.Info("System Connect", "Connection changing from address " + (string.IsNullOrEmpty(currentConnectAddress) ? "none" : currentConnectAddress) +
                            " and com port " + (string.IsNullOrEmpty(currentConnectComport) ? "none" : currentConnectComport) +
                            " to new address " + (string.IsNullOrEmpty(cnx.Address) ? "none" : cnx.Address) + " and com port " +
                            (string.IsNullOrEmpty(cnx.ComPortName) ? "none" : cnx.ComPortName));
                        SetLEALConnection(cnx);
                        currentConnectAddress = cnx.Address;
                        currentConnectComport = cnx.ComPortName;
                        currentConnectedStatus = cnx.Connected;
                    }
                    else if (currentConnectedStatus != cnx.Connected)
                    {
                        SetLEALConnectStatus(cnx.Connected);
                        currentConnectedStatus = cnx.Connected;
                    }
                }
            }
        }

        public void SendBootstrapBurst(bool burst, List<int> excludedModules = null)
        {
            // The Wi-Fi and PFC modules are added to the exclusion list, which changes the
            // caller's list when one is passed in. If the module count is no larger than the
            // exclusions, nothing is sent. For example, a system with two modules that are the
            // Wi-Fi and PFC modules gets no burst. A bus timeout makes the count 0, which also
            // skips the burst.
            PrivitixLogger.Info("SystemConnectModel", "Send modules " + (burst ? "into" : "out of") + " bootstrap.");
            if (excludedModules == null)
            {
                excludedModules = new List<int>();
            }

            var wifiModule = GetWifiModule();
            if (wifiModule != null && !excludedModules.Contains((int)wifiModule))
            {
                excludedModules.Add((int)wifiModule);
            }

            var pfcModule = GetPFCModule();
            if (pfcModule != null && !excludedModules.Contains((int)pfcModule))
            {
                excludedModules.Add((int)pfcModule);
            }

            if (GetNumberOfModules() <= excludedModules.Count)
            {
                return;
            }

            LEALConnection.SendBootstrapBurst(burst, excludedModules);
        }

        public void WaitForModulesToRemap(int expectedModules, out bool mapped, int timeoutSeconds = 60)
        {
            // Polls the module count every 2 seconds, timeoutSeconds / 2 times; 60 gives 30 polls.
            // mapped is true when the count was reached, because breaking leaves retries at 0 or
            // more while running out leaves it at -1. A timeout under 2 seconds allows no polls,
            // and mapped is false.
            PrivitixLogger.Debug("SystemConnectModel", "WaitForModulesToRemap");
            int sleepMilliseconds = 2000;
            int retries = timeoutSeconds / (sleepMilliseconds / 1000);
            while (retries-- > 0)
            {
                var modules = GetNumberOfModules();
                if (modules >= expectedModules)
                    break;
                Thread.Sleep(sleepMilliseconds);
            }
            mapped = retries >= 0;
        }
        public void WaitForSystemToDisconnect(CancellationToken cancelUpdateToken, int timeoutSeconds = 10)
        {
            // Polls Connected every 100 ms, so the default 10 seconds gives 100 polls. It returns
            // on disconnect, or when the polls run out without reporting anything.
            PrivitixLogger.Debug("WaitForSystemToDisconnect", $"Waiting {timeoutSeconds} seconds.");
            int sleepMilliseconds = 100;
            int retries = (timeoutSeconds * 1000) / sleepMilliseconds;
            try
            {
                while (retries-- > 0)
                {
                    if (LEALConnection != null && LEALConnection.Connected)
                    {
                        Thread.Sleep(sleepMilliseconds);
                    }
                    else
                    {
                        PrivitixLogger.Info("WaitForSystemToDisconnect", "Disconnected");
                        break;
                    }
                }
            }
            catch (Exception exc)
            {
                PrivitixLogger.Exception("WaitForSystemToDisconnect", "WaitForSystemToDisconnect() caused an exception. ", exc);
            }
        }

        /// <summary>
        /// Token of the running update, set by ModuleUpdaterModel when the update starts.
        /// </summary>
        public CancellationToken CancelUpdateToken { get; set; }

        public void WaitForSystemConnectedAndBusAvailable(int timeoutSeconds)
        {
            // The reconnect wait already waits for the bus after a successful reset. This second
            // bus wait uses timeoutSeconds and returns after its first read if the bus is up.
            WaitForSystemToReconnect(CancelUpdateToken, timeoutSeconds);
            WaitForBusAvailable(timeoutSeconds);
        }

        public void WaitForSystemToReconnect(CancellationToken cancelUpdateToken, int timeoutSeconds = 60)
        {
            // Returns at once when connected. Otherwise up to max(5, timeoutSeconds / 2) resets
            // are tried two seconds apart, so 60 gives 30 tries and 4 gives 5. After a successful
            // reset it also waits for the bus before returning.
            PrivitixLogger.Debug("WaitForSystemToReconnect", $"Waiting {timeoutSeconds} seconds.");
            try
            {
                if (LEALConnection.Connected)
                {
                    PrivitixLogger.Debug("WaitForSystemToReconnect", "Already connected.");
                    return;
                }
                PrivitixLogger.Info("WaitForSystemToReconnect", "Connection lost.  Resetting connection.");

                int retrySeconds = 2;
                int retries = Math.Max(5, timeoutSeconds / retrySeconds);
                while (retries-- > 0)
                {
                    if (cancelUpdateToken.IsCancellationRequested) { break; }
                    try
                    {
                        // A cancelled Wait throws here. The exception is logged, and the loop goes
                        // round once more so the token check at its top can end it.
                        ResetConnectionAsync().Wait(cancelUpdateToken);
                    }
                    catch (Exception exc)
                    {
                        PrivitixLogger.Exception("WaitForSystemToReconnect", "ResetConnection() caused an exception ", exc);
                        // just continue retries
                    }
                    if (LEALConnection.Connected)
                    {
                        PrivitixLogger.Info("WaitForSystemToReconnect", "Reconnected to " + LEALConnection.Address + " (" + LEALConnection.ComPortName + ")");
                        WaitForBusAvailableAsync().Wait(cancelUpdateToken);
                        break;
                    }
                    Thread.Sleep(retrySeconds * 1000);
                }
            }
            catch (Exception exc)
            {
                PrivitixLogger.Exception("WaitForSystemToReconnect", "ResetConnection() caused an exception. ", exc);
            }
        }

        public void RestartAllModules(int maxWaitSeconds = 2, string csn = null)
        {
            // Sends every non-excluded module out of bootstrap, then polls every 2 seconds.
            // maxWaitSeconds is raised to at least 2 and divided by 2 for the poll budget, so the
            // default allows a single poll and 120 allows 60. The method ends when no listed
            // module reports bootstrap, or logs failure when the budget runs out.
            int minWaitSeconds = 2;
            int sleepMilliseconds = 2000;
            maxWaitSeconds = Math.Max(minWaitSeconds, maxWaitSeconds);

            int maxRetries = (maxWaitSeconds * 1000) / sleepMilliseconds;
            if (!LEALConnected)
            {
                return;
            }

            var modules = GetSystemModules();
            if (modules == null || 0 == modules.Count)
            {
                return;
            }

            PrivitixLogger.Debug("System Connect", "Taking all modules out of bootstrap.", csn);
            SendBootstrapBurst(false);

            //  wait until all the modules we burst are out of bootstrap, or give up after the specified wait time
            bool modulesInBoot = true;

            int retries = 0;
            while (modulesInBoot)
            {
                if (retries++ >= maxRetries)
                {
                    PrivitixLogger.Error("System Connect", "Failed to restart all modules.", csn);
                    return;   // failed
                }
                // With 2-second polls, every 30th poll marks another minute of waiting.
                if (retries % 30 == 0)
                {
                    PrivitixLogger.Info("System Connect", $"RestartAllModules, waited for {retries / 30} minute(s)", csn);
                }
                Thread.Sleep(sleepMilliseconds);

                var mods = GetSystemModules();
                if (mods == null || 0 == mods.Count)
                {
                    // An empty module list means the link was lost, so the connection is reset
                    // before the next poll.
                    ResetConnectionAsync().Wait();
                }
                else
                {
                    // Bootstrap is checked only once at least as many modules answer as before the
                    // burst. A smaller count means some are still restarting.
                    if (mods.Count >= modules.Count)
                    {
                        List<int> bootModules;
                        if (AnyModulesInBoot(modules, out bootModules))
                        {
                            // Only one module is switched per poll, because each switch restarts
                            // that module; the next poll re-reads the list before switching
                            // another.
                            SetModuleBootstrap(bootModules.First(), false);
                        }
                        else
                        {
                            modulesInBoot = false;  // stop the loop
                        }
                    }
                }
            }
        }

        #endregion
    }
}
