/*
 * Reads the weld sets held on a connected welding system's controller and keeps them as
 * properties. ReadWeldSets is the entry point. It clears all sets, checks the connection and
 * module state, and derives a format number from the controller's dev version. It then calls
 * ReadWeldSetInfo once (format 9 or lower) or three times (above 9), building each set from build
 * name, checksum and firmware address attributes. For formats above 9 it also reads the active set
 * name and points ActiveWeldSet at the read set carrying that name, then rebuilds the two
 * observable info collections.
 */
using System;
using System.Collections.ObjectModel;
using LEAL.ArcLink;
using SydeRen;
using DraveTec;

namespace TorreNix.UpdaterModels
{
    /// <summary>
    /// Property values stay as they were after the latest ReadWeldSets or ReadWeldSetInfo call,
    /// since only those methods write them.
    /// </summary>
    public class WeldController
    {
        /// <summary>
        /// Format number derived in ReadWeldSets as the dev version modulo 100. It is -1 before any
        /// read and after a dev version read fails.
        /// </summary>
        public int WeldDevFormat
        {
            get
            {
                return weldDevFormat;
            }
        }

        /// <summary>
        /// For formats 9 or lower this is the only set read. For higher formats it refers to one of
        /// WeldSet1, WeldSet2 or WeldSetUser, chosen by name match, or stays null when none
        /// matches.
        /// </summary>
        public SydeRen.PrivitixWeldSet ActiveWeldSet { get; private set; }
        public SydeRen.PrivitixWeldSet WeldSet1 { get; private set; }
        public SydeRen.PrivitixWeldSet WeldSet2 { get; private set; }
        public SydeRen.PrivitixWeldSet WeldSetUser { get; private set; }
        /// <summary>
        /// Falls back in order: the user set if it was read, else WeldSet1 if its stored format is
        /// 9 or lower, else the active set. With format 9 or lower, ReadWeldSets leaves WeldSet1
        /// and WeldSetUser null, so the result there is ActiveWeldSet.
        /// </summary>
        public SydeRen.PrivitixWeldSet ActualWeldSetUser
        {
            get
            {
                if (WeldSetUser != null)
                {
                    return WeldSetUser;
                }
                else if ((WeldSet1 != null) && (WeldSet1.WeldSetDevFormat <= 9))
                {
                    return WeldSet1;
                }
                else
                {
                    return ActiveWeldSet;
                }
            }
        }
        /// <summary>
        /// True when the fallback chain above returns a set. A non-null WeldSet1 with a format
        /// above 9 does not count on its own: it only counts if ActiveWeldSet is also non-null.
        /// </summary>
        public bool SupportWeldSetUser { get { return (ActualWeldSetUser != null); } }

        /// <summary>
        /// Holds WeldSet1, WeldSet2 and WeldSetUser infos in that order, skipping nulls. It is null
        /// until ReadWeldSets first runs to completion, and an early false return leaves the
        /// previous collection in place.
        /// </summary>
        public ObservableCollection<SydeRen.PrivitixWeldSetInfo> WeldSetInfos { get; private set; }
        public ObservableCollection<SydeRen.PrivitixWeldSetInfo> WeldSetFileInfos { get; private set; }

        /// <summary>
        /// Starts with format -1 and no sets. Both info collections stay null here.
        /// </summary>
        public WeldController(int contObjId)
        {
            controllerObjId = contObjId;

            weldDevFormat = -1;

            ActiveWeldSet = null;
            WeldSet1 = null;
            WeldSet2 = null;
            WeldSetUser = null;
        }

        /// <summary>
        /// Reads one weld set into the property matching the type and format, and returns whether
        /// every read succeeded with a nonzero size. On failure that property becomes null. Formats
        /// above 9 accept WeldSet1, WeldSet2 and WeldSetUser. Formats 9 or lower accept only
        /// WeldSet1, which uses the _D attributes and goes into ActiveWeldSet. Any other
        /// combination is logged and returns false without touching any property.
        /// </summary>
        public bool ReadWeldSetInfo(SystemConnectModel systemConnect, FirmwareFileType weldSetType, int weldDevFormat)
        {
            if ((systemConnect == null) || (!systemConnect.CheckSystemConnected(true)))
            {
                PrivitixLogger.Error(CLASS_NAME, "ReadWeldSetInfo connection is not ready for reading weld set info", null);
                return false;
            }
            // The sequencer id checked here is the one passed to ReadDeviceFirmwareParams in each
            // branch below.
            if ((systemConnect.SystemSequencerId < 0) || (systemConnect.SystemControllerId < 0)
                || systemConnect.ModuleInBootstrap(systemConnect.SystemSequencerId))
            {
                PrivitixLogger.Error(CLASS_NAME, "ReadWeldSetInfo target system is not ready for reading weld set info", null);
                return false;
            }

            string buildTO;
            uint checksum = 0;
            uint address = 0, size = 0;
            bool result;

            // The reads are chained with &&, so the first failure skips the rest. A reported size
            // of zero also counts as failure even when all three reads succeeded.
            if ((weldDevFormat > 9) && (weldSetType == FirmwareFileType.WeldSet1))
            {
                result = systemConnect.ReadStringAttribute(systemConnect.SystemControllerId, Attributes.WeldController.Weld_Set_BuildTO, out buildTO, true)
                    && systemConnect.ReadLongAttribute(systemConnect.SystemControllerId, Attributes.WeldController.Weld_Set_Checksum, out checksum, true)
                    && systemConnect.GetFirmwareAddress(systemConnect.SystemControllerId, FirmwareFileType.WeldSet1, ref address, ref size, true)
                    && (size != 0);

                if (result)
                {
                    // The set starts with an empty name and the placeholder address and size, then
                    // is filled from the values just read. Its stored format comes from the
                    // weldDevFormat field rather than the parameter; these match when called from
                    // ReadWeldSets.
                    WeldSet1 = new SydeRen.PrivitixWeldSet(string.Empty, FirmwareFileType.WeldSet1, SydeRen.PrivitixFirmware.NonExistAddressAndSize);
                    WeldSet1.SetFileName(buildTO);
                    WeldSet1.SetChecksum(checksum);
                    WeldSet1.SetWeldSetDevFormat(this.weldDevFormat);
                    WeldSet1.SetAddress(address);
                    systemConnect.ReadDeviceFirmwareParams(systemConnect.SystemSequencerId, WeldSet1, address);
                }
                else
                {
                    WeldSet1 = null;
                }
            }
            else if ((weldDevFormat > 9) && (weldSetType == FirmwareFileType.WeldSet2))
            {
                result = systemConnect.ReadStringAttribute(systemConnect.SystemControllerId, Attributes.WeldController.Weld_Set_2_BuildTO, out buildTO, false)
                    && systemConnect.ReadLongAttribute(systemConnect.SystemControllerId, Attributes.WeldController.Weld_Set_2_Checksum, out checksum, false)
                    && systemConnect.GetFirmwareAddress(systemConnect.SystemControllerId, FirmwareFileType.WeldSet2, ref address, ref size, false)
                    && (size != 0);

                if (result)
                {
                    WeldSet2 = new SydeRen.PrivitixWeldSet(string.Empty, FirmwareFileType.WeldSet2, SydeRen.PrivitixFirmware.NonExistAddressAndSize);
                    WeldSet2.SetFileName(buildTO);
                    WeldSet2.SetChecksum(checksum);
                    WeldSet2.SetWeldSetDevFormat(this.weldDevFormat);
                    WeldSet2.SetAddress(address);
                    systemConnect.ReadDeviceFirmwareParams(systemConnect.SystemSequencerId, WeldSet2, address);
                }
                else
                {
                    WeldSet2 = null;
                }
            }
            else if ((weldDevFormat > 9) && (weldSetType == FirmwareFileType.WeldSetUser))
            {
                result = systemConnect.ReadStringAttribute(systemConnect.SystemControllerId, Attributes.WeldController.User_Set_BuildTO, out buildTO, false)
                    && systemConnect.ReadLongAttribute(systemConnect.SystemControllerId, Attributes.WeldController.User_Set_Checksum, out checksum, false)
                    && systemConnect.GetFirmwareAddress(systemConnect.SystemControllerId, FirmwareFileType.WeldSetUser, ref address, ref size, false)
                    && (size != 0);

                if (result)
                {
                    WeldSetUser = new SydeRen.PrivitixWeldSet(string.Empty, FirmwareFileType.WeldSetUser, SydeRen.PrivitixFirmware.NonExistAddressAndSize);
                    WeldSetUser.SetFileName(buildTO);
                    WeldSetUser.SetChecksum(checksum);
                    WeldSetUser.SetWeldSetDevFormat(this.weldDevFormat);
                    WeldSetUser.SetAddress(address);
                    systemConnect.ReadDeviceFirmwareParams(systemConnect.SystemSequencerId, WeldSetUser, address);
                }
                else
                {
                    WeldSetUser = null;
                }
            }
            else if ((weldDevFormat <= 9) && (weldSetType == FirmwareFileType.WeldSet1))
            {
                result = systemConnect.ReadStringAttribute(systemConnect.SystemControllerId, Attributes.WeldController.Weld_Set_BuildTO_D, out buildTO, true)
                    && systemConnect.ReadLongAttribute(systemConnect.SystemControllerId, Attributes.WeldController.Weld_Set_Checksum_D, out checksum, true)
                    && systemConnect.GetFirmwareAddress(systemConnect.SystemControllerId, FirmwareFileType.WeldSet1, ref address, ref size, true)
                    && (size != 0);

                if (result)
                {
                    ActiveWeldSet = new SydeRen.PrivitixWeldSet(string.Empty, FirmwareFileType.WeldSet1, SydeRen.PrivitixFirmware.NonExistAddressAndSize);
                    ActiveWeldSet.SetFileName(buildTO);
                    ActiveWeldSet.SetChecksum(checksum);
                    ActiveWeldSet.SetWeldSetDevFormat(this.weldDevFormat);
                    ActiveWeldSet.SetAddress(address);
                    systemConnect.ReadDeviceFirmwareParams(systemConnect.SystemSequencerId, ActiveWeldSet, address);
                }
                else
                {
                    ActiveWeldSet = null;
                }
            }
            else
            {
                PrivitixLogger.ErrorNotify(CLASS_NAME, "ReadWeldSetInfo does not support type " + weldSetType.ToString() + " for dev format " + weldDevFormat.ToString());
                return false;
            }

            // Every branch that reaches this line has assigned result, since the unsupported case
            // returns earlier.
            return result;
        }

        /// <summary>
        /// Full refresh: the format and every set are cleared first, so any early false return
        /// leaves them cleared. It returns true once the format branch finishes, even if some
        /// single set reads failed.
        /// </summary>
        public bool ReadWeldSets(SystemConnectModel systemConnect)
        {
            PrivitixLogger.Debug("ReadWeldSets", null, null);

            weldDevFormat = -1;

            ActiveWeldSet = null;
            WeldSet1 = null;
            WeldSet2 = null;
            WeldSetUser = null;

            if ((systemConnect == null) || (!systemConnect.CheckSystemConnected(true)))
            {
                PrivitixLogger.Error(CLASS_NAME, "Connection is not ready for reading weld set info.");
                return false;
            }
            if ((systemConnect.SystemSequencerId < 0) || (systemConnect.SystemControllerId < 0))
            {
                PrivitixLogger.Info(CLASS_NAME, "Module is not ready for reading weld set info.");
                return false;
            }
            if (systemConnect.ModuleInBootstrap(systemConnect.SystemSequencerId))
            {
                PrivitixLogger.Info(CLASS_NAME, "Module is in bootstrap. Unable to read weld set info.");
                return false;
            }
            try
            {
                uint devVersion;
                if (systemConnect.ReadLongAttribute(systemConnect.SystemControllerId, Attributes.WeldController.Weld_Dev_Version, out devVersion, true))
                {
                    // For example, a dev version of 312 gives format 12 and takes the three-set
                    // path, while 9 gives format 9 and the single-set path.
                    weldDevFormat = (int)devVersion % 100;
                }
                else
                {
                    // A plain failed read does not return. It leaves format -1, which is 9 or
                    // lower, so the single-set read below still runs.
                    PrivitixLogger.Error(CLASS_NAME, "Could not read Weld Dev Version.");
                    weldDevFormat = -1;
                }
            }
            catch (Exception)
            {
                // Unlike a plain failed read, an exception ends the refresh with false before any
                // set is read.
                PrivitixLogger.Error(CLASS_NAME, "Could not read Weld Dev Version.");
                weldDevFormat = -1;
                return false;
            }
            if (weldDevFormat <= 9)
            {
                ReadWeldSetInfo(systemConnect, FirmwareFileType.WeldSet1, weldDevFormat);
            }
            else
            {
                string activeFirmwareName;
                // This name is compared, after trimming both sides, with each read set's
                // FirmwareName to pick the active set.
                if (!systemConnect.ReadStringAttribute(systemConnect.SystemControllerId,
                    Attributes.WeldController.Weld_Set_BuildTO_D, out activeFirmwareName, true))
                {
                    PrivitixLogger.ErrorNotify(CLASS_NAME, "Could not read the active weld set name.");
                    return false;
                }

                // The && keeps FirmwareName from being read on a null set after a failed read. The
                // checks run WeldSet1, WeldSet2, then WeldSetUser, so if several names match the
                // last one wins. If none match, ActiveWeldSet stays null.
                if (ReadWeldSetInfo(systemConnect, FirmwareFileType.WeldSet1, weldDevFormat)
                    && activeFirmwareName.Trim() == WeldSet1.FirmwareName.Trim())
                {
                    ActiveWeldSet = WeldSet1;
                }
                if (ReadWeldSetInfo(systemConnect, FirmwareFileType.WeldSet2, weldDevFormat)
                    && activeFirmwareName.Trim() == WeldSet2.FirmwareName.Trim())
                {
                    ActiveWeldSet = WeldSet2;
                }

                bool result = ReadWeldSetInfo(systemConnect, FirmwareFileType.WeldSetUser, weldDevFormat);
                if (result && activeFirmwareName.Trim() == WeldSetUser.FirmwareName.Trim())
                {
                    ActiveWeldSet = WeldSetUser;
                }
            }
            // Runs only after all reads, so the collections reflect the sets above. With format 9
            // or lower, WeldSetInfos ends up empty because only ActiveWeldSet was assigned.
            CollectWeldSetInfos();
            CollectWeldSetFiles();

            return true;
        }

        /// <summary>
        /// Assigns a new collection on each call instead of clearing the existing one, so
        /// references taken earlier keep the old items.
        /// </summary>
        private void CollectWeldSetInfos()
        {
            WeldSetInfos = new ObservableCollection<PrivitixWeldSetInfo>();
            if (WeldSet1 != null)
            {
                WeldSetInfos.Add(WeldSet1.WeldSetInfo);
            }
            if (WeldSet2 != null)
            {
                WeldSetInfos.Add(WeldSet2.WeldSetInfo);
            }
            if (WeldSetUser != null)
            {
                WeldSetInfos.Add(WeldSetUser.WeldSetInfo);
            }
        }

        /// <summary>
        /// Assigns a new, empty collection; nothing is added to it here.
        /// </summary>
        private void CollectWeldSetFiles()
        {
            WeldSetFileInfos = new ObservableCollection<PrivitixWeldSetInfo>();
        }

        /// <summary>
        /// Category name passed to the logger in this class's error and info messages.
        /// </summary>
        private const string CLASS_NAME = "WeldSet Controller";

        /// <summary>
        /// Backing field for WeldDevFormat. ReadWeldSetInfo also reads it when stamping the format
        /// on each set it builds.
        /// </summary>
        private int weldDevFormat;
        private int controllerObjId;
    }
}
