/*
 * Holds the currently loaded updater configuration and exposes it to bound views through
 * property-change notifications. A file is found by FindConfigFile or picked through the prompt
 * delegate in LocateAndValidateConfigFile. ReadAndValidateConfigFile then resets all state,
 * creates a PrivitixFileConfig, reads it and validates it only if it reports ready. Ready, Valid,
 * the setup and the file name are all read through FileConfig, so they fall back to false, null or
 * empty once ClearSystemConfig drops it. SF page entries are built only after a successful
 * validation, and firmware entries for one page are rebuilt on demand from the matching record.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections;
using System.ComponentModel;
using System.IO;
using System.Linq;

using SydeRen;

using DraveTec;


namespace TorreNix.UpdaterModels
{    
    public class SystemConfigModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Extensions searched by FindConfigFile, where .lego wins over .ini; a .lego path also
        /// triggers the extra error-message step in LocateAndValidateConfigFile.
        /// </summary>
        internal const string ConfigFileLegoExt = ".lego";
        internal const string ConfigFileIniExt = ".ini";
        internal const int DefaultRetries = 3;
        internal const string InitOnlyToken = "[INIT_ONLY]";

        /// <summary>
        /// When left null, LocateAndValidateConfigFile never asks the user and uses only the file
        /// it found.
        /// </summary>
        private GetConfigFileName promptConfigFileName = null;
        /// <summary>
        /// Passed to ValidateConfigFile on each load, so whatever value is set at that moment is
        /// used.
        /// </summary>
        private GetUserPassword promptUserPassword = null;
        private PopupMessage popupMessage = null;
        /// <summary>
        /// Path of the loaded file, empty after ClearSystemConfig; SystemConfigurationInfo checks
        /// this field, while ConfigFileName reads from FileConfig instead.
        /// </summary>
        private string configFileName = null;

        #region interface INotifyPropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;

        public void NotifyPropertyChanged(string propertyName = "")
        {
            // With no handlers attached, the null-conditional call does nothing.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion

        #region utilities

        // inputStr takes both decimal and hexadecimal (0x prefixed)
        public static bool ConvertStringToUInt32(string inputStr, out uint intNum)
        {
            // Null input (Trim throws), a negative number, overflow above 0xFFFFFFFF or a bare
            // "0x" all return false with intNum 0 instead of throwing.
            try
            {
                string str = inputStr.Trim();
                // Example: " 0x1F " trims to "0x1F", the prefix is cut and "1F" parses in base 16
                // to 31; "31" parses as decimal to the same value.
                if (str.StartsWith("0x") || str.StartsWith("0X"))
                {
                    intNum = Convert.ToUInt32(str.Substring(2), 16);
                }
                else
                {
                    intNum = Convert.ToUInt32(str);
                }
            }
            catch
            {
                intNum = 0;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Replaced rather than cleared on each load, so bindings pick up the new instance through
        /// the SFPageInfos notification.
        /// </summary>
        public ObservableCollection<ConfigSFPageInfo> SFPageInfos { get; private set; }

        #endregion utilties

        #region methods

        // look for a config file, first .lego, then .ini
        // if more than one file of a kind is found, none gets returned
        public static string FindConfigFile(string path)
        {
            // Stays null when there is no file or too many; callers test for null or empty.
            string configFile = null;

            string[] legoFiles = Directory.GetFiles(path, @"*" + ConfigFileLegoExt);
            string[] iniFiles = Directory.GetFiles(path, @"*" + ConfigFileIniExt);

            // Two or more .lego files end the search without falling back to .ini; for example,
            // a.lego, b.lego and c.ini gives null.
            if (legoFiles.Length > 1)
            {
                PrivitixLogger.Info("System Config", "Found more than one .lego configuration file.");
            }
            else if (legoFiles.Length == 1)
            {
                configFile = legoFiles.First();
            }
            else if (iniFiles.Length > 1)
            {
                PrivitixLogger.Info("System Config", "Found more than one .ini configuration file.");
            }
            else if (iniFiles.Length == 1)
            {
                configFile = iniFiles.First();
            }

            if (!string.IsNullOrEmpty(configFile))
            {
                PrivitixLogger.Info("System Config", "Found configuration file: " + configFile);
            }

            return configFile;
        }

        #endregion methods

        #region properties


        public string ConfigDirectory { get; private set; }

        public bool ConfigReady
        {
            // A null FileConfig, before any load or after ClearSystemConfig, reads as not ready.
            get { return (FileConfig?.ConfigFileReady ?? false); }
        }

        public bool ConfigValidated
        {
            get { return (FileConfig?.ConfigFileValid ?? false); }
        }

        public PrivitixSetup ConfigSetup
        {
            get { return FileConfig?.ConfigSetup; }
        }

        public PrivitixFileConfig FileConfig { get; set; }

        public string ConfigFileName
        {
            get
            {
                if (FileConfig != null)
                {
                    return (FileConfig.ConfigFileName);
                }
                else
                {
                    return (string.Empty);
                }
            }

            set
            {
                // Runs a full load with factoryReload off, so the getter may afterwards return
                // empty if the file was missing or no config object could be created.
                ReadAndValidateConfigFile(value, false);

                // Raised here as well because ReadAndValidateConfigFile returns before its own
                // notification when the file is not ready.
                NotifyPropertyChanged("ConfigFileName");
            }
        }


        public ObservableCollection<PrivitixFirmwareInfo> FirmwareInfos { get; private set; }

        public string SystemConfigurationInfo
        {
            get
            {
                // Checks the private field, so an unloaded model reads as not selected.
                if (string.IsNullOrEmpty(configFileName))
                {
                    return ("Configuration file is not selected yet");
                }
                else if (!ConfigReady || !ConfigValidated)
                {
                    // Example: a ready but invalid x.ini gives "Configuration file x.ini (Ready,
                    // Invalid)"; if no config object was created, the name part is empty because
                    // it comes from FileConfig.
                    return ("Configuration file " + Path.GetFileName(ConfigFileName) + (ConfigReady ? " (Ready, " : " (Not ready, ") + (ConfigValidated ? " Valid)" : " Invalid)"));
                }
                else
                {
                    return ("File: " + Path.GetFileName(ConfigFileName));
                }
            }
        }

        #endregion Properties

        public SystemConfigModel()
        {
            ClearSystemConfig();
        }

        public SystemConfigModel(string configFileName)
        {
            ClearSystemConfig();

            // A missing or empty path leaves the model cleared and only logs an error; nothing is
            // thrown.
            if (string.IsNullOrEmpty(configFileName) || !File.Exists(configFileName))
            {
                PrivitixLogger.Error("System Config", "SystemConfigModel constructor has a non-existing config file");
                return;
            }

            ReadAndValidateConfigFile(configFileName);
        }

        public List<Tuple<string, string>> GetConfiguredSoftwareList()
        {
            // Pairs of software version and INI file name, one per record.
            var swVer_ININame_List = new List<Tuple<string, string>>();

            // A .lego config or no config at all gives an empty list and a warning.
            if (FileConfig is PrivitixIniConfig)
            {
                if (FileConfig.ConfigRecordList != null && FileConfig.ConfigRecordList.Count > 0)
                {
                    foreach (var record in FileConfig.ConfigRecordList)
                    {
                        swVer_ININame_List.Add(new Tuple<string, string>(record.SfPage.SwVer, record.IniFileName));
                    }
                }
            }
            else
            {
                PrivitixLogger.Warn("NEXT", "Only support INI file");
            }

            return swVer_ININame_List;
        }

        /// <summary>
        /// Resets to the unloaded state; FirmwareInfos is left untouched and is emptied separately
        /// by ClearSFPageFirmwares.
        /// </summary>
        private void ClearSystemConfig()
        {
            configFileName = string.Empty;
            ConfigDirectory = string.Empty;
            FileConfig = null;
            SFPageInfos = new ObservableCollection<ConfigSFPageInfo>();
            NotifyPropertyChanged("SFPageInfos");
        }

        public PrivitixConfigRecord FindConfigRecord(PrivitixUpdaterModule updaterMod,
                                                 TorreNixAccess access,
                                                 out UpdaterActionEnum act)
        {
            // Set before the null check because an out parameter must be assigned on every path;
            // with no config the caller gets null and Action_NO.
            act = UpdaterActionEnum.Action_NO;

            if (FileConfig == null)
                return null;

            return FileConfig.FindConfigRecord(updaterMod, access, out act);
        }

        /// <summary>
        /// Called only after a ready and valid load; otherwise SFPageInfos stays the empty
        /// collection from ClearSystemConfig.
        /// </summary>
        private void BuildSFPageInfos()
        {
            SFPageInfos = new ObservableCollection<ConfigSFPageInfo>();
            var records = FileConfig?.ConfigRecordList;
            if (records != null && records.Count > 0)
            {
                foreach (var record in FileConfig.ConfigRecordList)
                {
                    SFPageInfos.Add(record.SFPageInfo);
                }
            }
            NotifyPropertyChanged("SFPageInfos");
        }


        public void Close()
        {
            ClearSystemConfig();
        }


        public void SetPromptUserPassword(GetUserPassword getUserPassword)
        {
            promptUserPassword = getUserPassword;
        }

        public void SetPromptConfigFileName(GetConfigFileName findConfigFileName)
        {
            promptConfigFileName = findConfigFileName;
        }

        public void SetPopupMessage(PopupMessage popupMessage)
        {
            this.popupMessage = popupMessage;
        }

        public void ReadAndValidateConfigFile(string fileName, bool factoryReload = false)
        {
            // Clearing first means a failed load never leaves the previous file's data behind.
            ClearSystemConfig();

            if (!string.IsNullOrEmpty(fileName) && File.Exists(fileName))
            {
                configFileName = fileName;
                ConfigDirectory = Path.GetDirectoryName(fileName);

                // May return null, in which case only an error is logged and the model stays
                // without a config.
                FileConfig = PrivitixFileConfig.CreatePrivitixConfigFile(configFileName);

                if (FileConfig != null)
                {
                    FileConfig.ReadConfigFile();

                    // When the read is not ready, the first record's page error is copied up so
                    // callers see it through FileConfig.ErrorMessage, and validation is skipped.
                    if (!ConfigReady)
                    {
                        if (FileConfig.ConfigRecordList.Count > 0 && FileConfig.ConfigRecordList[0].SfPage.ErrorMessage != null)
                        {
                            FileConfig.ErrorMessage = FileConfig.ConfigRecordList[0].SfPage.ErrorMessage;
                        }
                        return;
                    }
                    else
                    {
                        // factoryReload is used only here, and only a ready file reaches
                        // validation.
                        FileConfig.ValidateConfigFile(promptUserPassword, factoryReload);
                        // Both flags are read again after validation, so SF pages appear only when
                        // it succeeded.
                        if (ConfigReady && ConfigValidated)
                        {
                            BuildSFPageInfos();
                        }
                    }
                }
                else
                {
                    PrivitixLogger.Error("Updater Config", "System configuration failed to create configuration object for file  " +
                        (string.IsNullOrEmpty(configFileName) ? "no file name" : configFileName));
                }
            }

            NotifyPropertyChanged("ConfigFileName");
        }

        public void LocateAndValidateConfigFile(bool reload = false,
                                                TorreNixAccess access = TorreNixAccess.Repair)
        {
            // Searches the last loaded file's directory, or the application folder when nothing
            // has been loaded.
            string cfgPath = string.IsNullOrEmpty(ConfigDirectory) ? AppDomain.CurrentDomain.BaseDirectory : ConfigDirectory;
            string cfgFile = FindConfigFile(cfgPath);

            // on reload or when no file was found, let the user select a config file; if that fails, keep the found one
            // a factory user reloading gets a factory reload of the config file
            if ((reload || string.IsNullOrEmpty(cfgFile)) && promptConfigFileName != null)
            {
                // A cancelled, empty or non-existent choice keeps the file that was found, which
                // may be null.
                string newCfgFile = promptConfigFileName(cfgPath, "INI files (*.ini)|*.ini|LEGO files (*.lego)|*.lego");

                if (!string.IsNullOrEmpty(newCfgFile) && File.Exists(newCfgFile))
                {
                    cfgFile = newCfgFile;

                    PrivitixLogger.Info("System Config", "User Selected config file: " + cfgFile);
                }
            }

            if (!string.IsNullOrEmpty(cfgFile))
            {
                // Factory reload happens only when reload is set and the access is Factory; for
                // example, a reload with Repair access does a normal load.
                ReadAndValidateConfigFile(cfgFile, reload && access == TorreNixAccess.Factory);

                if (cfgFile.EndsWith(ConfigFileLegoExt, StringComparison.OrdinalIgnoreCase))
                {
                    var legoCfg = FileConfig as PrivitixLegoConfig;
                    // Copies the page error of the first record in the first contained INI config,
                    // replacing any ErrorMessage already on the config, even with null.
                    if (legoCfg != null && legoCfg.IniConfigList.Count > 0 && legoCfg.IniConfigList[0].ConfigRecordList.Count > 0 &&
                        legoCfg.IniConfigList[0].ConfigRecordList[0].SfPage != null)
                    {
                        legoCfg.ErrorMessage = legoCfg.IniConfigList[0].ConfigRecordList[0].SfPage.ErrorMessage;
                    }
                }
            }
            else
            {
                PrivitixLogger.Error("System Config", "Failed to find or select a configuration file.");
            }
        }

        public void BuildSFPageFwInfos(ConfigSFPageInfo pageInfo)
        {
            FirmwareInfos = new ObservableCollection<PrivitixFirmwareInfo>();

            if (FileConfig?.ConfigRecordList != null && FileConfig.ConfigRecordList.Count > 0)
            {
                foreach (var configRecord in FileConfig.ConfigRecordList)
                {
                    // Both the INI file name and the index must match; if several records match,
                    // the last one with firmwares wins, and no match leaves an empty collection.
                    if (pageInfo.IniFileName == configRecord.IniFileName && pageInfo.IniIndex == configRecord.IniIndex)
                    {
                        if (configRecord.SfPage?.Firmwares != null)
                        {
                            FirmwareInfos = BuildSFPageFwInfos(configRecord.SfPage.Firmwares);
                        }
                    }
                }
            }

            NotifyPropertyChanged("FirmwareInfos");
        }

        /// <summary>
        /// Calls SetFirmwareInfo on firmwares whose FirmwareInfo is null before adding it; the
        /// output keeps the input order, and null or empty input gives an empty collection.
        /// </summary>
        public static ObservableCollection<PrivitixFirmwareInfo> BuildSFPageFwInfos(IEnumerable<PrivitixFirmware> firmwares)
        {
            ObservableCollection<PrivitixFirmwareInfo> fwInfos = new ObservableCollection<PrivitixFirmwareInfo>();
            if (firmwares != null && firmwares.Any())
            {
                foreach (var fw in firmwares)
                {
                    if (fw.FirmwareInfo == null)
                    {
                        fw.SetFirmwareInfo();
                    }
                    fwInfos.Add(fw.FirmwareInfo);
                }
            }
            return fwInfos;
        }

        public void ClearSFPageFirmwares()
        {
            // Needed after a page change or close, because ClearSystemConfig does not touch
            // FirmwareInfos.
            FirmwareInfos = new ObservableCollection<PrivitixFirmwareInfo>();
            NotifyPropertyChanged("FirmwareInfos");
        }
    }
}
