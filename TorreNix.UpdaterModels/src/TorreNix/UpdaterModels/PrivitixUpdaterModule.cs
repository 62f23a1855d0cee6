/*
 * Represents one module on a LEAL connection for the firmware updater. ReadModuleInfo pulls
 * identity, version, checksum and weld-set attributes from the module. CheckModuleClass sets the
 * WiFi, PFC, controller and sequencer flags from the embedded object list, and
 * ReadFirmwareFlashRecords pages through the module's flash record table into a cached dictionary
 * keyed by firmware type. HardwareMatchConfig tests the hardware revision against up to three
 * revision entries of a config record, while the action pair (current and default) decides whether
 * the module is updated, skipped or left alone. CheckModuleClass must run before ReadModuleInfo
 * for the weld-set values to be read, because those reads depend on IsController.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using SydeRen;
using DraveTec;
using LEAL;
using LEAL.ArcLink;
using LEAL.LEALObjects;

namespace TorreNix.UpdaterModels {
    /// <summary>
    /// Specific LEALModule class to deal with specifics about PrivitixWeld Modules
    /// </summary>
    public class PrivitixUpdaterModule : LEALModule, INotifyPropertyChanged {
        #region Members
        /// <summary>
        /// Set only by CheckModuleClass and combined with IsSEQ into IsController, which gates the
        /// weld-set reads in ReadModuleInfo.
        /// </summary>
        private bool isCONT;                                                //Embedded object controller or 65535
        /// <summary>
        /// The action the updater proposes for this module; CanBeUpdated and ToggleActionEnum test
        /// it, and ToggleActionEnum restores it when leaving Action_SKIP.
        /// </summary>
        private UpdaterActionEnum _defaultActionEnum;
        /// <summary>
        /// Backing field for UpdateProcessStatus; the constructor writes it directly, so no
        /// PropertyChanged event is raised there.
        /// </summary>
        private SystemUpdateStatus updateProcessStatus;             // Update process status, if module is in updating process
        /// <summary>
        /// Extra dash suffixes accepted by checkHwRevMatches when the module's base revision equals
        /// the config's base revision.
        /// </summary>
        private string _hwRevOverride;
        /// <summary>
        /// Cleared with the other per-run state by the constructor and by Reset.
        /// </summary>
        private string _updatingFile;
        /// <summary>
        /// Null means no config record is chosen; GetUpdaterModuleInfo then reports an empty new
        /// version and no firmware list, and Reset sets it back to null.
        /// </summary>
        private PrivitixConfigRecord _configRecord;
        /// <summary>
        /// Cache filled by ReadFirmwareFlashRecords; null or empty makes the next call read the
        /// module again.
        /// </summary>
        private Dictionary<int, PrivitixFirmwareFlashRecord> firmwareFlashRecords;
        /// <summary>
        /// Current action, which can differ from the default while the user has chosen to skip the
        /// update.
        /// </summary>
        private UpdaterActionEnum actionEnum;
        #endregion
        #region PropChanged

        /// <summary>
        /// In this class only the UpdateProcessStatus setter raises this event.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        public void NotifyPropertyChanged(string propertyName = "") {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion
        #region Properties

        /// <summary>
        /// Null until ReadModuleInfo or SetSoftwareVersion sets it; ModuleInfoString shows "xxxx"
        /// in that case.
        /// </summary>
        public string SoftwareVersion { get; private set; } = null;

        public string HardwareRevision { get; private set; } = null;

        public string BootCodeVersion { get; private set; } = null;
        /// <summary>
        /// Checksums stay 0 until read; for the main code, FPGA and FGEN values, 0 is also what
        /// ReadModuleInfo stores when the read fails.
        /// </summary>
        public uint BootCodeChecksum { get; private set; } = 0;

        public string MainCodeVersion { get; private set; } = null;
        public uint MainCodeChecksum { get; private set; } = 0;

        public string ParameterVersion { get; private set; } = null;
        public uint ParameterChecksum { get; private set; } = 0;

        public string DSPYNumber { get; private set; } = null;

        public string FPGAVersion { get; private set; } = null;
        public uint FPGAChecksum { get; private set; } = 0;

        public string FGENVersion { get; private set; } = null;
        public uint FGENChecksum { get; private set; } = 0;

        /// <summary>
        /// Weld-set names and checksums are empty and 0 for modules that are not controllers, or
        /// when their read fails.
        /// </summary>
        public string WeldSet1Name { get; private set; } = null;
        public uint WeldSet1Checksum { get; private set; } = 0;
        public string WeldSet2Name { get; private set; } = null;
        public uint WeldSet2Checksum { get; private set; } = 0;
        public string UserWeldSetName { get; private set; } = null;
        public uint UserWeldSetChecksum { get; private set; } = 0;
        public bool BackUpSW { get; set; } = false;

        /// <summary>
        /// DownloadInApplication returns this flag.
        /// </summary>
        public bool IsWIFI { get; private set; } = false;
        public bool IsPFC { get; private set; } = false;
        /// <summary>
        /// True when CheckModuleClass found either a controller-class or a sequencer-class embedded
        /// object.
        /// </summary>
        public bool IsController => isCONT || IsSEQ;
        public bool IsSEQ { get; private set; } = false;
        public int WeldDevFormat { get; set; } = 0;

        public bool UpdateBootFirst { get; set; }
        /// <summary>
        /// These override and skip settings are passed unchanged into the info object built by
        /// GetUpdaterModuleInfo; BypassUpdateAllowed is reported there as SkipUpdateAllowed.
        /// </summary>
        public bool HardwareOverrideAllowed { get; set; }
        public bool HardwareOverride { get; set; }
        public bool BypassUpdateAllowed { get; set; }
        public bool SkipUpdate { get; set; }
        public string BootCodeBinHash { get; set; }
        public string MainCodeBinHash { get; set; }
        public string CPU2BootCodeBinHash { get; set; }
        public string CPU2MainCodeBinHash { get; set; }
        public string OverrideVersion { get; set; }
        public List<string> OverrideSNumbers { get; set; }
        /// <summary>
        /// The setter is internal and raises no PropertyChanged event, so listeners must re-read it
        /// themselves.
        /// </summary>
        public UpdaterActionEnum ActionEnum {
            get { return actionEnum; }
            internal set {
                actionEnum = value;
            }
        }

        /// <summary>
        /// Assigning a different value also resets ActionEnum to it; assigning the same value
        /// leaves ActionEnum alone, so a chosen skip survives.
        /// </summary>
        public UpdaterActionEnum DefaultActionEnum {
            get { return _defaultActionEnum; }
            private set {
                if (value != _defaultActionEnum) {
                    _defaultActionEnum = value;
                    ActionEnum = _defaultActionEnum;
                }
            }

        }

        /// <summary>
        /// Reset and the constructor put this back to UpdateStepEnum.None.
        /// </summary>
        public UpdateStepEnum UpdateStep { get; set; }

        public SystemUpdateStatus UpdateProcessStatus {
            get { return updateProcessStatus; }
            set {
                updateProcessStatus = value;
                // FinishRebooting is stored but announced to no listener; every other status
                // raises PropertyChanged.
                if (value != SystemUpdateStatus.FinishRebooting) {
                    NotifyPropertyChanged("UpdateProcessStatus");
                }
            }
        }
        /// <summary>
        /// Stores the given list reference as it is, null included; CheckModuleClass returns early
        /// on a null or empty list.
        /// </summary>
        public void SetEmbeddedObjects(List<LEALObject> objList) {
            _embeddedObjects = objList;
        }

        public void SetSoftwareVersion(String newVersion) {
            SoftwareVersion = newVersion;
        }

        /// <summary>
        /// ReadModuleInfo addresses attributes at ModuleId and, for weld sets, at ModuleId + 1, so
        /// this changes both targets.
        /// </summary>
        public void SetModuleId(int newModuleId) {
            ModuleId = newModuleId;
        }

        public void SetActionEnum(UpdaterActionEnum newActionEnum) {
            ActionEnum = newActionEnum;
        }
        /// <summary>
        /// Unlike the DefaultActionEnum setter, this always overwrites ActionEnum, even when the
        /// default is unchanged, so a chosen skip is discarded.
        /// </summary>
        public void SetDefaultActionEnum(UpdaterActionEnum newDefaultActionEnum) {
            _defaultActionEnum = newDefaultActionEnum;
            ActionEnum = _defaultActionEnum;
        }

        /// <summary>
        /// Builds a snapshot of the module's identity, versions, actions and override settings;
        /// UserActionEnabled is always false here.
        /// </summary>
        public PrivitixUpdaterModuleInfo GetUpdaterModuleInfo() {
            PrivitixUpdaterModuleInfo info = new PrivitixUpdaterModuleInfo {
                ModuleId = ModuleId,
                SiliconSerialNum = SiliconSerialNum,
                ModuleModelName = ModuleModelName,
                ModuleModelNumber = ModuleModelNumber,
                HardwareRevision = HardwareRevision,
                SoftwareVersion = SoftwareVersion,
                UpdaterAction = ActionEnum,
                DefaultAction = DefaultActionEnum,
                NewSoftwareVersion = _configRecord?.SfPage == null ? string.Empty : _configRecord.SfPage.SwVersion,
                UserActionEnabled = false,
                HardwareOverrideAllowed = HardwareOverrideAllowed,
                HardwareOverride = HardwareOverride,
                SkipUpdateAllowed = BypassUpdateAllowed,
                SkipUpdate = SkipUpdate,
                OverrideSNumbers = OverrideSNumbers,
                OverrideVersion = OverrideVersion
            };

            // The firmware list is only created when the config record has one; otherwise
            // Firmwares keeps the info object's own default.
            if (_configRecord?.SfPage?.Firmwares != null) {
                // A new collection holds the same firmware objects as the config record, so later
                // edits to those objects show in both.
                info.Firmwares = new ObservableCollection<PrivitixFirmware>();
                foreach (PrivitixFirmware iFirmware in _configRecord?.SfPage?.Firmwares) {
                    info.Firmwares.Add(iFirmware);
                }
            }

            return info;
        }

        /// <summary>
        /// Missing parts are shown as "xxxx", e.g. hardware "A100-2" with no software version gives
        /// "HW:A100-2 SW:xxxx SSN:" followed by the serial number.
        /// </summary>
        public string ModuleInfoString => "HW:" + (string.IsNullOrEmpty(HardwareRevision) ? "xxxx" : HardwareRevision) +
                                          " SW:" + (string.IsNullOrEmpty(SoftwareVersion) ? "xxxx" : SoftwareVersion) +
                                          " SSN:" + (string.IsNullOrEmpty(SiliconSerialNum.ToString()) ? "xxxx" : SiliconSerialNum.ToString());

        /// <summary>
        /// No placeholder here: a null HardwareRevision leaves only the part in parentheses.
        /// </summary>
        public string ModuleInfoShortString => $"{HardwareRevision} (SSN:{SiliconSerialNum})";

        /// <summary>
        /// Constructor.
        /// Stores all information needed for a software updater module
        /// </summary>
        /// <param name="moduleId">Number that uniquely identifies this module</param>
        /// <param name="vendorId">Vendor ID</param>
        /// <param name="ssn">Silcios Serial number of the module</param>
        /// <param name="dips">Value of the DIP switches</param>
        public PrivitixUpdaterModule(int moduleId, int vendorId, int ssn, int dips = -1) : base(moduleId, vendorId, ssn, dips) {
            // Puts every flag and action into its idle state; fields are written directly, and
            // firmwareFlashRecords stays null, so the first ReadFirmwareFlashRecords call reads
            // the module.
            BackUpSW = false;
            ActionEnum = UpdaterActionEnum.Action_NO;
            _defaultActionEnum = UpdaterActionEnum.Action_NO;
            IsWIFI = false;
            IsPFC = false;
            isCONT = false;
            IsSEQ = false;
            UpdateStep = UpdateStepEnum.None;
            updateProcessStatus = SystemUpdateStatus.None;
            _hwRevOverride = string.Empty;
            _updatingFile = string.Empty;
            _configRecord = null;
        }

        /// <summary>
        /// A null list is replaced by a new empty list; the method returns true in both branches.
        /// </summary>
        public bool ReplaceEmbeddedObjectList(List<LEALObject> objectList) {
            if (objectList == null) {
                _embeddedObjects = new List<LEALObject>();
                return true;
            }
            _embeddedObjects = objectList;
            return true;
        }

        /// <summary>
        /// return a short string of updater action, with the option for an alternative for the default action
        /// basically the text displayed on the updater diag screen if module type not "ENZ - skip update if hw sw are the same"
        /// </summary>
        /// <param name="actionEnum"></param>
        /// <param name="defaultActionEnum"></param>
        /// <returns></returns>
        public static string GetActionDescription_canskip(UpdaterActionEnum actionEnum, UpdaterActionEnum defaultActionEnum) {
            // Each handled action maps to the Description attribute of the same value; an action
            // without a case here returns "unknown".
            string description = "unknown";
            string preText = " click to ";

            switch (actionEnum) {
                case UpdaterActionEnum.Action_NO:
                    description = GetEnumerationAttribute(UpdaterActionEnum.Action_NO, true);
                    break;
                case UpdaterActionEnum.Action_SAMEVERSION:
                    description = GetEnumerationAttribute(UpdaterActionEnum.Action_SAMEVERSION, true);
                    break;
                case UpdaterActionEnum.Action_STOP:
                    description = GetEnumerationAttribute(UpdaterActionEnum.Action_STOP, true);
                    break;
                case UpdaterActionEnum.Action_SKIP:
                    // Used when the default action has no case below, e.g. a default of Action_NO
                    // gives "skip update, click to !! UNKNOWN !!".
                    string defaultActionText = "!! UNKNOWN !!";
                    switch (defaultActionEnum) {
                        case UpdaterActionEnum.Action_SAMEVERSION:
                            defaultActionText = GetEnumerationAttribute(UpdaterActionEnum.Action_SAMEVERSION, true);
                            break;
                        case UpdaterActionEnum.Action_MAJORUPGRADE:
                            defaultActionText = GetEnumerationAttribute(UpdaterActionEnum.Action_MAJORUPGRADE, true);
                            break;
                        case UpdaterActionEnum.Action_MINORUPGRADE:
                            defaultActionText = GetEnumerationAttribute(UpdaterActionEnum.Action_MINORUPGRADE, true);
                            break;
                        case UpdaterActionEnum.Action_MAJORDOWNGRADE:
                            defaultActionText = GetEnumerationAttribute(UpdaterActionEnum.Action_MAJORDOWNGRADE, true);
                            break;
                        case UpdaterActionEnum.Action_MINORDOWNGRADE:
                            defaultActionText = GetEnumerationAttribute(UpdaterActionEnum.Action_MINORDOWNGRADE, true);
                            break;
                        case UpdaterActionEnum.Action_CHANGE:
                            defaultActionText = GetEnumerationAttribute(UpdaterActionEnum.Action_CHANGE, true);
                            break;
                    }
                    // preText starts with a space, so a default whose description is "X" yields
                    // "skip update, click to X".
                    description = "skip update," + preText + defaultActionText;
                    break;
                case UpdaterActionEnum.Action_BLOCK:
                    description = GetEnumerationAttribute(UpdaterActionEnum.Action_BLOCK, true);
                    break;
                case UpdaterActionEnum.Action_MAJORDOWNGRADE:
                    description = GetEnumerationAttribute(UpdaterActionEnum.Action_MAJORDOWNGRADE, true);
                    break;
                case UpdaterActionEnum.Action_MINORDOWNGRADE:
                    description = GetEnumerationAttribute(UpdaterActionEnum.Action_MINORDOWNGRADE, true);
                    break;
                case UpdaterActionEnum.Action_CHANGE:
                    description = GetEnumerationAttribute(UpdaterActionEnum.Action_CHANGE, true);
                    break;
                case UpdaterActionEnum.Action_UPDATING:
                    description = GetEnumerationAttribute(UpdaterActionEnum.Action_UPDATING, true);
                    break;
                case UpdaterActionEnum.Action_SUCCESS:
                    description = GetEnumerationAttribute(UpdaterActionEnum.Action_SUCCESS, true);
                    break;
                case UpdaterActionEnum.Action_FAILED:
                    description = GetEnumerationAttribute(UpdaterActionEnum.Action_FAILED, true);
                    break;
            }

            return description;
        }

        /// <summary>
        /// GetActionDescription returns only the Description attribute of the current action,
        /// falling back to its enum name; the default action does not change the text.
        /// </summary>
        public string ActionDescription => GetActionDescription(ActionEnum, _defaultActionEnum);

        public static string GetActionDescription(UpdaterActionEnum actionEnum, UpdaterActionEnum defaultActionEnum) {
            return GetEnumerationAttribute(actionEnum, true);
        }

        /// <summary>
        /// No checks on assignment; HardwareMatchConfig takes its record as a parameter, not from
        /// this property.
        /// </summary>
        public PrivitixConfigRecord ConfigRecord {
            get { return _configRecord; }
            set { _configRecord = value; }
        }

        /// <summary>
        /// Uses the EnumImagePath attribute of the current action, or its enum name when none is
        /// set.
        /// </summary>
        public string UpdaterActionImageFile => GetEnumerationAttribute(ActionEnum);
        /// <summary>
        /// Example: with a default in the update range and an action other than Action_SKIP the
        /// list is "Skip Update", "Select Firmware"; with Action_SKIP it is "Update Module",
        /// "Select Firmware"; otherwise only "Select Firmware".
        /// </summary>
        public List<string> UserActionSelections {
            get {
                List<string> selections = new List<string>();
                if (CanBeUpdated() && ActionEnum != UpdaterActionEnum.Action_SKIP) {
                    selections.Add("Skip Update");
                }
                else if (ActionEnum == UpdaterActionEnum.Action_SKIP) {
                    selections.Add("Update Module");
                }

                selections.Add("Select Firmware");

                return selections;
            }
        }

        /// <summary>
        /// The Description texts can be read with GetEnumerationAttribute(value, true).
        /// </summary>
        public enum RunningStateEnum : int {
            [System.ComponentModel.Description("Not Running")]
            State_NO = 0,       // not running at all
            [System.ComponentModel.Description("Boot")]
            State_BOOT = 1,     // No running application or update / In Boot
            [System.ComponentModel.Description("Firmware")]
            State_FIRMWARE = 2, // Normal execution
            [System.ComponentModel.Description("Stop")]
            State_STOP = 3
        }

        #endregion
        #region Methods

        /// <summary>
        /// Takes the LEAL Connection object and reads the module information from the module
        /// </summary>
        /// <param name="conn">LEAL Connection object</param>
        public override void ReadModuleInfo(LEAL_Connection conn, Boolean reThrow = false) {
            // A failure reading model number, name or board serial is dropped unless reThrow is
            // set; the version reads below run either way.
            try {
                ModuleModelNumber = conn.ReadStringAttribute(ModuleId, LEAL.ArcLink.Attributes.General.MODEL_NUMBER);
                ModuleModelName = conn.ReadStringAttribute(ModuleId, LEAL.ArcLink.Attributes.General.MODEL_NAME);
                BoardSerialNumber = conn.ReadStringAttribute(ModuleId, LEAL.ArcLink.Attributes.Module.IBOARDSN);
            }
            catch (Exception ex) {
                if (reThrow) { throw (ex); }
            }

            // The six reads up to ParameterChecksum have no catch of their own, so one failure
            // skips every read after it and leaves those properties at their earlier values.
            try {

                SoftwareVersion = conn.ReadStringAttribute(ModuleId, LEAL.ArcLink.Attributes.General.VERSION);
                HardwareRevision = conn.ReadStringAttribute(ModuleId, LEAL.ArcLink.Attributes.General.HW_REV);
                BootCodeVersion = conn.ReadStringAttribute(ModuleId, LEAL.ArcLink.Attributes.Module.BOOTREV);
                BootCodeChecksum = conn.ReadLongAttribute(ModuleId, LEAL.ArcLink.Attributes.Module.FIRM_BCHKSUM);
                ParameterVersion = conn.ReadStringAttribute(ModuleId, LEAL.ArcLink.Attributes.Module.PARAMREV);
                ParameterChecksum = conn.ReadLongAttribute(ModuleId, LEAL.ArcLink.Attributes.Module.FIRM_PCHKSUM);

                // Each optional attribute has its own catch, so a module without it still yields
                // the rest, with "unknown" or 0 stored instead.
                try {
                    MainCodeVersion = conn.ReadStringAttribute(ModuleId, LEAL.ArcLink.Attributes.Module.MAINREV);
                }
                catch (Exception) {
                    MainCodeVersion = "unknown";
                }

                try {
                    MainCodeChecksum = conn.ReadLongAttribute(ModuleId, LEAL.ArcLink.Attributes.Module.FIRM_MCHKSUM);
                }
                catch (Exception) {
                    MainCodeChecksum = 0;
                }

                try {
                    DSPYNumber = conn.ReadStringAttribute(ModuleId, LEAL.ArcLink.Attributes.Module.DSPYNUM);
                }
                catch (Exception) {
                    DSPYNumber = "unknown";
                }

                try {
                    FPGAVersion = conn.ReadStringAttribute(ModuleId, LEAL.ArcLink.Attributes.Module.FPGAVERST);
                }
                catch (Exception) {
                    FPGAVersion = "unknown";
                }

                try {
                    FPGAChecksum = conn.ReadLongAttribute(ModuleId, LEAL.ArcLink.Attributes.Module.FPGACS);
                }
                catch (Exception) {
                    FPGAChecksum = 0;
                }

                try {
                    FGENVersion = conn.ReadStringAttribute(ModuleId, LEAL.ArcLink.Attributes.Module.INSTPROG_VERSTR);
                }
                catch (Exception) {
                    FGENVersion = "unknown";
                }

                try {
                    FGENChecksum = conn.ReadLongAttribute(ModuleId, LEAL.ArcLink.Attributes.Module.INSTPROG_CSU);
                }
                catch (Exception) {
                    FGENChecksum = 0;
                }


                // Weld-set data is read from ModuleId + 1 and only when IsController is true;
                // before CheckModuleClass has run, these become empty or 0 without any read.
                try {
                    WeldSet1Name = IsController ? conn.ReadStringAttribute(ModuleId + 1, LEAL.ArcLink.Attributes.WeldController.USERWDATANAME) : string.Empty;
                }
                catch (Exception) {
                    WeldSet1Name = string.Empty;
                }

                try {
                    WeldSet1Checksum = IsController ? (uint)conn.ReadLongAttribute(ModuleId + 1, LEAL.ArcLink.Attributes.WeldController.USERWDATACKSUM) : 0;
                }
                catch (Exception) {
                    WeldSet1Checksum = 0;
                }

                try {
                    WeldSet2Name = IsController ? conn.ReadStringAttribute(ModuleId + 1, LEAL.ArcLink.Attributes.WeldController.USERWDATA2NAME) : string.Empty;
                }
                catch (Exception) {
                    WeldSet2Name = string.Empty;
                }

                try {
                    WeldSet2Checksum = IsController ? (uint)conn.ReadLongAttribute(ModuleId + 1, LEAL.ArcLink.Attributes.WeldController.USERWDATA2CKSUM) : 0;
                }
                catch (Exception) {
                    WeldSet2Checksum = 0;
                }

                try {
                    UserWeldSetName = IsController ? conn.ReadStringAttribute(ModuleId + 1, LEAL.ArcLink.Attributes.WeldController.USERWDATALNAME) : string.Empty;
                }
                catch (Exception) {
                    UserWeldSetName = string.Empty;
                }

                try {
                    UserWeldSetChecksum = IsController ? (uint)conn.ReadLongAttribute(ModuleId + 1, LEAL.ArcLink.Attributes.WeldController.USERWDATALCKSUM) : 0;
                }
                catch (Exception) {
                    UserWeldSetChecksum = 0;
                }
            }
            catch (Exception e) {
                // Same rule as the first block: failures only escape when reThrow is true.
                if (reThrow) { throw (e); };
            }
        }

        /// <summary>
        /// Alien function to discover important classes of the modules, esp
        /// the Controller and WiFi classes, to later decide if the correct 
        /// software needs to be downloaded
        /// </summary>
        public void CheckModuleClass() {
            // Flags are only ever set to true here; the constructor is the only place that clears
            // them, so a later call with a changed list keeps earlier flags.
            if ((EmbeddedObjects == null) || (EmbeddedObjects.Count == 0)) return;
            foreach (LEALObject tObj in EmbeddedObjects) {
                // Controller and ControlProprietary both mark a controller, Sequencer and
                // SequencerAlt both mark a sequencer, and other classes are ignored.
                switch (tObj.ClassEnum) {
                    case ObjectClass.Wifi:
                        IsWIFI = true;
                        break;
                    case ObjectClass.Pfc:
                        IsPFC = true;
                        break;
                    case ObjectClass.Controller:
                    case ObjectClass.ControlProprietary:
                        isCONT = true;
                        break;
                    case ObjectClass.Sequencer:
                    case ObjectClass.SequencerAlt:
                        IsSEQ = true;
                        break;
                }
            }
        }

        /// <summary>
        /// Returns a dictionary of Firmware type key and a flashrecord object with contents more or less 
        /// matching the directory map of the flash file.
        /// Reads the flash file locator from the module, unless done already earlier and reset flag is not desired.
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="reset"></param>
        /// <returns></returns>
        public Dictionary<int, PrivitixFirmwareFlashRecord> ReadFirmwareFlashRecords(LEAL_Connection connection, bool reset = false) {
            // Returns the cache unless reset is asked for; an empty cache counts as not read, so
            // it is read again.
            if (!reset && firmwareFlashRecords != null && firmwareFlashRecords.Count > 0) {
                return firmwareFlashRecords;
            }

            // The dictionary is replaced before the connection check, so a reset with no
            // connection returns an empty result and drops the old cache.
            firmwareFlashRecords = new Dictionary<int, PrivitixFirmwareFlashRecord>();

            if ((connection == null) || !connection.ModuleManager.CheckSystemConnected()) {
                return firmwareFlashRecords;
            }

            // Pages are requested by one-byte index 0, 1, 2 and so on; recordCount holds the count
            // reported in the last page header.
            int getIndex = 0;
            int recordCount = 0;
            byte[] indexArray = new byte[1];
            do {
                byte[] returnValue = null;
                indexArray[0] = (byte)(getIndex++);
                try {
                    returnValue = connection.Action(ModuleId, LEAL.ArcLink.Actions.General.FLASHRECORDBYTABLE, indexArray);
                }
                catch (ArcLinkError e) {
                    PrivitixLogger.Warn("Updater Module", $"Error reading flash records {e}");
                    throw e;
                }

                // A missing reply, or one shorter than a single record, ends paging with what has
                // been collected.
                if ((returnValue == null) || (PrivitixFirmwareFlashRecord.FlashRecordSize > returnValue.Length)) {
                    break;
                }

                int p = 0;
                // The page begins with a two-byte record count, passed through
                // Functions.conv_endian; records start at offset 2.
                recordCount = Functions.conv_endian(BitConverter.ToUInt16(returnValue, p));
                p += 2;

                // Example: a count of 3 parses records at offsets 2, 2 + FlashRecordSize and 2 + 2
                // * FlashRecordSize.
                for (int i = 0; i < recordCount; i++) {
                    PrivitixFirmwareFlashRecord record = new PrivitixFirmwareFlashRecord(returnValue, p);
                    if (record != null) {
                        // The first record of a type wins; later ones with the same type are
                        // dropped, and only non-reserved types are logged as duplicates.
                        if (!firmwareFlashRecords.ContainsKey((int) record.TypeId)) {
                            firmwareFlashRecords.Add((int) record.TypeId, record);
                        }
                        else {
                            if (record.TypeId != FIRM_TYPE_ID.FIRM_TYPE_RESERVED1 && 
                                 record.TypeId != FIRM_TYPE_ID.FIRM_TYPE_RESERVED2 && 
                                 record.TypeId != FIRM_TYPE_ID.FIRM_TYPE_RESERVED3) {
                                PrivitixLogger.Warn("updater Module", $"The file type: {record.TypeId} showed up twice in the flash file map, the second one is ignored");
                            }
                        }
                    }
                    p += PrivitixFirmwareFlashRecord.FlashRecordSize;

                    // Stops once fewer bytes remain than a full record, so a header count larger
                    // than the payload cannot read past the reply.
                    if ((returnValue.Length - p) < PrivitixFirmwareFlashRecord.FlashRecordSize) {
                        break;
                    }
                }
            }
            while (PrivitixFirmware.MaxNumberFlashRecordToRead == recordCount);

            return firmwareFlashRecords;
        }

        /// <summary>
        /// helper function to search for enumeration attribute of a line of enum.
        /// </summary>
        /// <param name="GenericEnum"></param>
        /// <param name="description">whether to retrieve &gt;description attribute, otherwise default to image path</param>
        /// <returns></returns>
        public static string GetEnumerationAttribute(Enum GenericEnum, bool description = false) {
            // Looks up the enum member by its name; a value with no named member finds nothing and
            // falls back to ToString below.
            MemberInfo[] MemInfo = GenericEnum.GetType().GetMember(GenericEnum.ToString());

            if ((MemInfo != null) && (MemInfo.Length > 0)) {
                object[] attrs = null;

                // description selects DescriptionAttribute; otherwise the EnumImagePath attribute
                // is read.
                if (description) {
                    attrs = MemInfo[0].GetCustomAttributes(typeof(System.ComponentModel.DescriptionAttribute), false);
                }
                else {
                    attrs = MemInfo[0].GetCustomAttributes(typeof(TorreNix.UpdaterModels.EnumImagePath), false);
                }

                // Only the first matching attribute is used.
                if ((attrs != null) && (attrs.Count() > 0)) {
                    if (description) {
                        return ((System.ComponentModel.DescriptionAttribute)attrs.ElementAt(0)).Description;
                    }
                    else {
                        return ((TorreNix.UpdaterModels.EnumImagePath)attrs.ElementAt(0)).ImagePath;
                    }
                }

            }
            return GenericEnum.ToString();
        }

        /// <summary>
        /// Sets both current and default action to the same value and clears step, file and config
        /// record; the class flags, flash record cache, status and override settings are kept.
        /// </summary>
        public void Reset(UpdaterActionEnum defaultAction = UpdaterActionEnum.Action_NO) {
            ActionEnum = defaultAction;
            _defaultActionEnum = defaultAction;
            UpdateStep = UpdateStepEnum.None;
            _updatingFile = string.Empty;
            _configRecord = null;
        }

        /// <summary>
        /// True only for modules whose embedded objects included a WiFi object when
        /// CheckModuleClass ran.
        /// </summary>
        public bool DownloadInApplication() {
            return IsWIFI;
        }

        /// <summary>
        /// Both revisions are trimmed and upper-cased first; the config value matches if it
        /// contains the module revision anywhere.
        /// </summary>
        private bool checkHwRevMatches(string hwRev, string configHwRev, string configHwRevDash) {
            hwRev = hwRev.Trim().ToUpper();
            configHwRev = configHwRev.Trim().ToUpper();

            // special case - if the config includes the hw rev, stop now, match already checked above
            if (configHwRev.Contains(hwRev)) {
                return true;
            }

            // Splits at the first hyphen, e.g. "A100-2" gives base "A100" and dash "-2", with the
            // hyphen kept in the dash part.
            string hardwareRevBase = ExtractBaseStr(hwRev);
            string hardwareRevDash = ExtractDashStr(hwRev);

            string configRevBase = ExtractBaseStr(configHwRev);

            // With equal bases, the module matches when the config match list contains its dash,
            // e.g. list "-1 -2 -3" and dash "-2", or when _hwRevOverride contains it.
            configHwRevDash = configHwRevDash.Trim().ToUpper();
            if (hardwareRevBase == configRevBase) {
                // module base ID matches config hw rev
                if ((!string.IsNullOrEmpty(configHwRevDash) && configHwRevDash.Contains(hardwareRevDash)) ||
                     (!string.IsNullOrEmpty(_hwRevOverride) && _hwRevOverride.Contains(hardwareRevDash))) {
                    // either
                    // (the match string listed in the config includes the dash str), or
                    //  a different dash string just entered by the user for override on this module only
                    return true;
                }
            }
            else if (hardwareRevBase == "UNPROGRAMMED") {
                // a programming station will match hw rev (CONFIG_HW_REV) of UNPROGRAMMED, with anything else
                // necessary if programmming a bare module and wanting to match code assigned in the lincconfig file
                PrivitixLogger.Info("updater Module", "Allowing preassigned unprogrammed boards to match");
                // A module reporting UNPROGRAMMED as its base is accepted for any config revision,
                // but only when the bases differ.
                return true;
            }
            else if (hardwareRevBase == "L11088" || hardwareRevBase == "L12788" || hardwareRevBase == "L12748" || hardwareRevBase == "L12518") {
                // These four board bases are treated as interchangeable with one another, but only
                // when both module and config are in the group.
                if (configRevBase == "L11088" || configRevBase == "L12788" || configRevBase == "L12748" || configRevBase == "L12518") {
                    PrivitixLogger.Info("updater Module", "Treating control board " + hardwareRevBase + " as equivalent to " + configRevBase);
                    return true;
                }
            }
            // Any other base mismatch, or an equal base whose dash is not listed, is no match.
            return false;
        }

        public bool HardwareMatchConfig(PrivitixConfigRecord configRecord) {
            // return true or false indicating whether hardware matches the config file
            // "Matches" indicates that there is a match or that matching is disabled by a dash in the hw rev

            if (configRecord.SfPage.ConfigSet.ContainsKey("HW_REV")) {
                // Tries HW_REV, HW_REV2 and HW_REV3 in that order: first an exact case-insensitive
                // compare without trimming, then checkHwRevMatches when the matching HW_MATCH key
                // exists; HardwareRevision and the record's SfPage must be non-null.
                if (HardwareRevision.ToUpper() == configRecord.SfPage.ConfigSet["HW_REV"].ToUpper()) {
                    // exact match with the hw rev of the file
                    return true;
                }
                else if (configRecord.SfPage.ConfigSet.ContainsKey("HW_MATCH") &&
                            checkHwRevMatches(HardwareRevision, configRecord.SfPage.ConfigSet["HW_REV"],
                                configRecord.SfPage.ConfigSet["HW_MATCH"])) {
                    return true;
                }
            }

            if (configRecord.SfPage.ConfigSet.ContainsKey("HW_REV2")) {
                if (HardwareRevision.ToUpper() == configRecord.SfPage.ConfigSet["HW_REV2"].ToUpper()) {
                    return true;
                }
                else if (configRecord.SfPage.ConfigSet.ContainsKey("HW_MATCH2") &&
                            checkHwRevMatches(HardwareRevision, configRecord.SfPage.ConfigSet["HW_REV2"],
                                configRecord.SfPage.ConfigSet["HW_MATCH2"])) {
                    return true;
                }
            }

            if (configRecord.SfPage.ConfigSet.ContainsKey("HW_REV3")) {
                if (HardwareRevision.ToUpper() == configRecord.SfPage.ConfigSet["HW_REV3"].ToUpper()) {
                    return true;
                }
                else if (configRecord.SfPage.ConfigSet.ContainsKey("HW_MATCH3") &&
                            checkHwRevMatches(HardwareRevision, configRecord.SfPage.ConfigSet["HW_REV3"],
                                configRecord.SfPage.ConfigSet["HW_MATCH3"])) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// From Action_SKIP it goes back to the default when that default is in the update range;
        /// otherwise, when ActionEnum is at or above Action_SAMEVERSION and the default at or below
        /// Action_CHANGE, it switches to Action_SKIP.
        /// </summary>
        public void ToggleActionEnum() {
            if (ActionEnum == UpdaterActionEnum.Action_SKIP && _defaultActionEnum >= UpdaterActionEnum.Action_SAMEVERSION && _defaultActionEnum <= UpdaterActionEnum.Action_CHANGE) {
                SetActionEnum(_defaultActionEnum);
            }
            else if (ActionEnum >= UpdaterActionEnum.Action_SAMEVERSION && _defaultActionEnum <= UpdaterActionEnum.Action_CHANGE) {
                SetActionEnum(UpdaterActionEnum.Action_SKIP);
            }
        }

        /// <summary>
        /// Range test on the enum's underlying values, so the member order of UpdaterActionEnum
        /// decides which defaults count as updatable.
        /// </summary>
        public bool CanBeUpdated() => _defaultActionEnum >= UpdaterActionEnum.Action_SAMEVERSION && _defaultActionEnum <= UpdaterActionEnum.Action_CHANGE;

        /// <summary>
        /// Unlike CanBeUpdated this looks at the current action, so a skipped module returns false;
        /// e.g. Action_SAMEVERSION with updateIfSameVersion false also returns false.
        /// </summary>
        public bool WillBeUpdated(bool updateIfSameVersion = true) {
            switch (ActionEnum) {
                case UpdaterActionEnum.Action_SAMEVERSION:
                    return updateIfSameVersion;
                case UpdaterActionEnum.Action_MAJORUPGRADE:
                case UpdaterActionEnum.Action_MINORUPGRADE:
                case UpdaterActionEnum.Action_MINORDOWNGRADE:
                case UpdaterActionEnum.Action_MAJORDOWNGRADE:
                case UpdaterActionEnum.Action_CHANGE:
                    return true;
            }
            return false;
        }
        /// <summary>
        /// Returns the trimmed text before the first hyphen, e.g. " A100-2 " gives "A100" and "-2"
        /// gives an empty string; null or empty input gives an empty string.
        /// </summary>
        public static string ExtractBaseStr(string inputStr) {
            if (!string.IsNullOrEmpty(inputStr)) {
                inputStr = inputStr.Trim();
                if (inputStr.Contains("-")) {
                    return inputStr.Substring(0, inputStr.IndexOf("-", StringComparison.Ordinal));
                }
                return inputStr;
            }

            return string.Empty;
        }

        /// <summary>
        /// Returns the text from the first hyphen on, hyphen included, e.g. "A100-2-B" gives
        /// "-2-B"; input without a hyphen gives an empty string.
        /// </summary>
        public static string ExtractDashStr(string inputStr) {
            if (!string.IsNullOrEmpty(inputStr) && inputStr.Contains("-")) {
                inputStr = inputStr.Trim();
                return inputStr.Substring(inputStr.IndexOf("-", StringComparison.Ordinal));
            }
            return string.Empty;
        }

        #endregion
    }
}
