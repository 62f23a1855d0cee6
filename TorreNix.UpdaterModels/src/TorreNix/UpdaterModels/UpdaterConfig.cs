/*
 * Loads updater configuration files and turns them into records that say how a module should be
 * updated. CreatePrivitixConfigFile picks a reader by file extension. The INI reader parses
 * bracketed sections line by line into records keyed by page index. The LEGO reader maps software
 * versions to INI files, which it opens when first needed and then caches. The expected call order
 * is ReadConfigFile, then ValidateConfigFile (revision check, then key file or password), then
 * FindConfigRecord. The Access level set during validation is shared state that decides which
 * lookup mode FindConfigRecord uses.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text.RegularExpressions;
using DraveTec;

namespace TorreNix.UpdaterModels
{
    /// <summary>
    /// A flat value snapshot of a record's identity and its page fields, built by
    /// PrivitixConfigRecord.SFPageInfo. Because this is a struct, each read of that property yields
    /// a separate copy.
    /// </summary>
    public struct ConfigSFPageInfo
    {
        public string IniFileName { get; set; }
        public int IniIndex { get; set; }
        public string Caption { get; set; }
        public string HwBase { get; set; }
        public string HwDash { get; set; }
        public string SwVer { get; set; }
        public string ParamFile { get; set; }
    }
    
    /// <summary>
    /// Generic holder for one configuration section: key=value lines go into ConfigSet and other
    /// lines into ExtraLines. It is marked serializable so that PrivitixConfigRecord.DeepCopy can
    /// copy the sections a record holds.
    /// </summary>
    [Serializable]
    public class PrivitixConfigBase
    {

        public int ConfigIndex { get; protected set; }
        /// <summary>
        /// Holds trimmed lines that do not split into exactly two parts on '='. For example, "FLAG"
        /// and "A=B=C" both land here.
        /// </summary>
        public List<string> ExtraLines { get; protected set; }
        /// <summary>
        /// Maps section keys to values. A repeated key keeps only the value from its last
        /// occurrence.
        /// </summary>
        public Dictionary<string, string> ConfigSet { get; protected set; }

        public PrivitixConfigBase()
        {
            ConfigIndex = 0;
            ExtraLines = new List<string>();
            ConfigSet = new Dictionary<string, string>();   
        }

        public PrivitixConfigBase(int configIndex)
        {
            ConfigIndex = configIndex;
            ExtraLines = new List<string>();
            ConfigSet = new Dictionary<string, string>();
        }

        /// <summary>
        /// An existing key is overwritten even when the new value ends with a comma. A new key
        /// whose trimmed value ends with ',' is rejected, so "Files=a.bin," as the first occurrence
        /// returns false. That false makes AddReadLine fail, and both file readers then stop.
        /// </summary>
        public bool addConfigPair(string readKey, string readValue)
        {
            if (ConfigSet.ContainsKey(readKey))
                ConfigSet[readKey] = readValue;
            else
            {
                if (readValue.Trim().EndsWith(","))
                {
                    return false;
                }
                ConfigSet.Add(readKey, readValue);
            }
            return true;
        }

        /// <summary>
        /// Hook that subclasses use to parse the raw line into their own members. The base accepts
        /// everything, so it never causes a read failure by itself.
        /// </summary>
        public virtual bool AddMember(string readLine)
        {
            // do nothing, should be overwritten to add member from the readLine string
            return true;
        }

        /// <summary>
        /// A null or empty line is ignored and counts as success. A whitespace-only line or a ';'
        /// comment returns false; the file readers below skip such lines before calling. The return
        /// value tells the readers whether to continue.
        /// </summary>
        public virtual bool AddReadLine(string readLine)
        {
            if (!string.IsNullOrEmpty(readLine))
            {
                string readTrimmedLine = readLine.Trim();
                if (string.IsNullOrEmpty(readTrimmedLine) || readTrimmedLine.StartsWith(";"))
                    return false;
                // Split cuts at every '='. "KEY=" gives two parts and stores an empty value. A
                // line with two '=' gives three parts and goes to ExtraLines.
                string[] readValues = readTrimmedLine.Split('=');
                if (2 == readValues.Length)
                {
                    if(!addConfigPair(readValues[0].Trim(), readValues[1].Trim()))
                    {
                        return false;
                    }
                }
                else
                {
                    ExtraLines.Add(readTrimmedLine);
                }
                // AddMember receives the original untrimmed line, for pair lines and extra lines
                // alike. Its result becomes the result of this call.
                return AddMember(readLine);
            }
            return true;
        }
    }

    /// <summary>
    /// Ties one page index of an INI file to its page and its optional EEInitFactory, EEInit and
    /// Validate sections. Referenced is a free flag for callers, and ResetRecordList clears it.
    /// </summary>
    [Serializable]
    public class PrivitixConfigRecord
    {
        public bool Referenced;

        private string iniFileName;
        private int iniIndex;
        /// <summary>
        /// Stays 3 until PrivitixIniConfig.ReadConfigFile copies SfRetries from the file's SETUP
        /// section into every record.
        /// </summary>
        private int sfRetries;
        private PrivitixSFPage sfPage;
        private PrivitixConfigBase eeInitFactory;
        private PrivitixConfigBase eeInit;
        private PrivitixConfigBase validate;

        public PrivitixConfigRecord()
        {
            Referenced = false;
            iniFileName = string.Empty;
            iniIndex = 0;
            sfPage = null;
            eeInitFactory = null;
            eeInit = null;
            validate = null;
            sfRetries = 3;
        }
        
        public PrivitixConfigRecord(string fileName, int index)
        {
            Referenced = false;
            iniFileName = fileName;
            iniIndex = index;
            sfPage = null;
            eeInitFactory = null;
            eeInit = null;
            validate = null;
            sfRetries = 3;
        }

        public PrivitixConfigRecord(string fileName, int index, PrivitixSFPage sfPage)
        {
            Referenced = false;
            iniFileName = fileName;
            iniIndex = index;
            this.sfPage = sfPage;
            eeInitFactory = null;
            eeInit = null;
            validate = null;
            sfRetries = 3;
        }

        /// <summary>
        /// The three Check methods pass the work to the page. Without a page they answer Action_NO
        /// or false, so such a record never matches a module.
        /// </summary>
        public UpdaterActionEnum CheckActionOnHwRevSwVer(PrivitixUpdaterModule module, TorreNixAccess access)
        {
            if (null == sfPage)
                return UpdaterActionEnum.Action_NO;
            return sfPage.CheckActionForHwRevSwVer(module, access);
        }

        public bool CheckHwRev(PrivitixUpdaterModule module, TorreNixAccess access)
        {
            if (null == sfPage)
                return false;
            return sfPage.CheckHwRev(module, access);
        }

        public UpdaterActionEnum CheckActionOnSwVer(PrivitixUpdaterModule module, TorreNixAccess access)
        {
            if (null == sfPage)
                return UpdaterActionEnum.Action_NO;
            return sfPage.CheckActionForSwVer(module, access);
        }

        public string IniFileName
        {
            get => iniFileName;
            set => iniFileName = value;
        }

        public int IniIndex
        {
            get => iniIndex;
            set => iniIndex = value;
        }

        public PrivitixSFPage SfPage
        {
            get => sfPage;
            set => sfPage = value;
        }

        public PrivitixConfigBase EEInitFactory
        {
            get => eeInitFactory;
            set => eeInitFactory = value;
        }

        public PrivitixConfigBase EEInit
        {
            get => eeInit;
            set => eeInit = value;
        }

        public PrivitixConfigBase Validate
        {
            get => validate;
            set => validate = value;
        }

        public int SFRetries => sfRetries;

        public void SetSFRetries(int retries)
        {
            sfRetries = retries;
        }

        /// <summary>
        /// Reads members of SfPage directly, so it needs a page to be set. Records created by the
        /// INI reader receive theirs at construction.
        /// </summary>
        public ConfigSFPageInfo SFPageInfo
        {
            get
            {
                return new ConfigSFPageInfo
                {
                    IniFileName = this.IniFileName,
                    IniIndex = this.IniIndex,
                    Caption = this.SfPage.Caption,
                    HwBase = this.SfPage.HwBase,
                    HwDash = this.SfPage.HwDash,
                    SwVer = this.SfPage.SwVer,
                    ParamFile = this.sfPage.ParamFile
                };
            }
        }

        /// <summary>
        /// Serializes the whole object graph into memory, then rewinds to position 0 so Deserialize
        /// reads from the start. The copy shares no objects with the original. Every type reachable
        /// from the record must be marked serializable, or Serialize throws.
        /// </summary>
        public PrivitixConfigRecord DeepCopy()
        {
            PrivitixConfigRecord configCopy = null;

            using (MemoryStream ms = new MemoryStream())
            {
                BinaryFormatter formatter = new BinaryFormatter();
                formatter.Serialize(ms, this);
                ms.Position = 0;
                configCopy = (PrivitixConfigRecord)formatter.Deserialize(ms);
            }

            return configCopy;
        }
    }

    /// <summary>
    /// Base class for both file kinds. It provides access validation, the record cache and the
    /// factory. Subclasses supply file reading, setup checks and record listing.
    /// </summary>
    public class PrivitixFileConfig
    {
        /// <summary>
        /// Cache filled by the subclass GetConfigRecordList overrides and read through
        /// ConfigRecordList.
        /// </summary>
        protected List<PrivitixConfigRecord> configRecordList;
        protected string UserPassword { get; set; }
        /// <summary>
        /// Matches a line that starts with '[' and reaches a ']' with no '=' between them.
        /// "[SFPAGE2]" is a header; "[A=B]" is not and is passed to the current section as data.
        /// </summary>
        public static Regex SECTION_START = new Regex(@"^\[[^=]*\]");
        public static string SOFTWARE_START = "[SOFTWARE]";
        public static string SETUP_START = "[SETUP]";
        /// <summary>
        /// These prefixes have no closing bracket, so the section index can follow. For example,
        /// "[SFPAGE12]" is page 12.
        /// </summary>
        public static string SFPAGE_START = "[SFPAGE";
        public static string FILELOAD_OPTION_START = "[FILELOADOPTION";
        public static string EEINIT_FACTORY_START = "[EEINITFACTORY";
        /// <summary>
        /// "[EEINIT" is also a prefix of "[EEINITFACTORY", so the INI reader must test the factory
        /// tag first.
        /// </summary>
        public static string EEINIT_START = "[EEINIT";
        public static string VALIDATE_START = "[VALIDATE";
        public string ConfigFileName { get; protected set; }
        public string ConfigDirectory { get; protected set; }
        public bool ConfigFileReady { get; protected set; }
        public bool ConfigFileValid { get; protected set; }
        public PrivitixSetup ConfigSetup { get; protected set; }
        /// <summary>
        /// Written by ValidateAccess and AuthenticateUserPassword, and tested as flags by
        /// FindConfigRecord. It holds the enum's default until validation sets it.
        /// </summary>
        public SystemConfigAccess Access { get; protected set; }
        public string ErrorMessage { get; set; }

        /// <summary>
        /// Built lazily. While the cache is null or empty, every read calls GetConfigRecordList
        /// again, so a file with no records is rebuilt on each access.
        /// </summary>
        public List<PrivitixConfigRecord> ConfigRecordList
        {
            get
            {
                if (null == configRecordList || 0 == configRecordList.Count)
                {
                    GetConfigRecordList();
                }

                return configRecordList;
            }
        }

        protected PrivitixFileConfig()
        {
            UserPassword = string.Empty;
            ConfigFileName = string.Empty;
            ConfigFileReady = false;
            ConfigFileValid = false;
            ConfigSetup = null;
            ConfigDirectory = string.Empty;
        }

        protected PrivitixFileConfig(string configFilename)
        {
            UserPassword = string.Empty;
            ConfigFileName = configFilename;
            ConfigFileReady = false;
            ConfigFileValid = false;
            ConfigSetup = null;
            ConfigDirectory = string.IsNullOrEmpty(configFilename) 
                ? string.Empty 
                : Path.GetDirectoryName(configFilename);
        }

        public virtual void CleanConfigRecordSets()
        {}

        public virtual bool ReadConfigFile()
        {
            return false;
        }

        protected virtual bool ValidateSetup()
        {
            return false;
        }

        protected virtual List<PrivitixConfigRecord> GetConfigRecordList()
        {
            return new List<PrivitixConfigRecord>();
        }

        /// <summary>
        /// Prompts up to retries times, with a minimum of 1. It fails at once when no prompt
        /// delegate is given. Outside factory reload, an empty answer is taken as a cancel. The
        /// bypass password grants AllAccess without the key. Any other answer is graded by the key
        /// file, and any level above None succeeds.
        /// </summary>
        private bool AuthenticateUserPassword(GetUserPassword promptUserPassword, SystemConfigKey configKey = null, bool factoryReload = false, int retries = 3)
        {
            retries = Math.Max(1, retries);
            for (; retries > 0; retries--)
            {
                // if the prompt is not set in the calling code, don't know how to prompt, so fail.
                if (null == promptUserPassword)
                {
                    PrivitixLogger.Error("Updater Config", "The prompt for User password input is not setup, STOP");
                    return false;
                }

                string reason = factoryReload 
                    ? "Password Required" 
                    : "Invalid or missing key file";
                // With the default of 3, only the first pass says "Enter password:". Because
                // retries counts down, later passes say "Password invalid.  Re-enter password:".
                string promptMessage = (retries == 3 
                                           ? "Enter" 
                                           : "Password invalid.  Re-enter") + " password:";

                string inputUserPassword = promptUserPassword(reason, promptMessage);

                // when the user password is not applicable, this entity should be null or empty returned from the GetUserPassword hander, return false;
                if (string.IsNullOrEmpty(inputUserPassword) && !factoryReload)
                {
                    return false;
                }

                // if the user password is the developer's anonymous password, don't need to validate the key file. The user's password overrides the key file. 
                if (SystemConfigKey.IsBypassUserPassword(inputUserPassword))
                {
                    Access = SystemConfigAccess.AllAccess;
                    PrivitixLogger.Info("Updater Config", "User password authenticated and thus bypassed the key file validation");
                    return true;
                }

                // the key is still available when the password bypass is not applicable, 
                if (null != configKey)
                {
                    // When configKey is null, Access is not reassigned here, so the check below
                    // sees whatever value it already holds.
                    Access = configKey.GetPasswordKeyFileAccessLevel(ConfigFileName, inputUserPassword);
                }

                if (Access > SystemConfigAccess.None)
                {
                    PrivitixLogger.Info("Updater Config", "User password passed the key file validation");
                    return true;
                }
                // In factory reload the user gets a single attempt.
                if (factoryReload)
                    break;
            }
            return false;
        }
        /// <summary>
        /// Fails when the configuration file name is empty or the file does not exist. Outside
        /// factory reload, a key file is tried first with an empty password, and any access above
        /// None accepts the file without a prompt. Factory reload skips that step, so the user is
        /// always prompted.
        /// </summary>
        public bool ValidateAccess(GetUserPassword promptUserPassword, bool factoryReload = false)
        {
            SystemConfigKey configKey = null;
            if(string.IsNullOrEmpty(ConfigFileName) || !File.Exists(ConfigFileName))
            {
                PrivitixLogger.Error("Updater Config", "ValidateKeyFile failed due to Config file " + (string.IsNullOrEmpty(ConfigFileName) ? "is null" : "does not exist"));
                return false;
            }

            string sKeyFile = string.Empty;
            string sUserPassword = string.Empty;

            if (null != ConfigSetup)
            {
                sKeyFile = !string.IsNullOrEmpty(ConfigSetup.UpdaterKey)
                    ? FileFullPathName(ConfigSetup.UpdaterKey)
                    : ConfigFileName.ToUpper().Replace(".INI", ".KEY");
            }

            if (File.Exists(sKeyFile))
            {
                configKey = new SystemConfigKey(ConfigFileName, sKeyFile);
                if (!factoryReload)
                {
                    Access = configKey.GetPasswordKeyFileAccessLevel(ConfigFileName, sUserPassword);
                    if (Access > SystemConfigAccess.None)
                    {
                        PrivitixLogger.Info("Updater Config", "The configuration file " + ConfigFileName + " is validated by its key file.");
                        return true;
                    }
                }
            }

            // configKey is still null here when no key file exists, so only the bypass password
            // can succeed in that case.
            if (AuthenticateUserPassword(promptUserPassword, configKey, factoryReload))
            {
                PrivitixLogger.Info("Updater Config", "The configuration key file " + ConfigFileName + " is missing, but user input the right password");
                return true;
            }
            PrivitixLogger.Error("Updater Config", "The config key file is missing and the User input a wrong password, user may  select another file");
            return false;
        }

        /// <summary>
        /// The setup is checked before access so that no password is asked for a malformed file.
        /// The outcome is also stored in ConfigFileValid.
        /// </summary>
        public bool ValidateConfigFile(GetUserPassword promptUserPassword, bool factoryReload = false)
        {
            if (!ValidateSetup())
            {
                return ConfigFileValid = false;
            }

            if (!ValidateAccess(promptUserPassword, factoryReload))
            {
                return ConfigFileValid = false;
            }

            return ConfigFileValid = true;
        }

        /// <summary>
        /// Clears every record's Referenced flag while keeping the list itself.
        /// </summary>
        public void ResetRecordList()
        {
            if (null != configRecordList && 0 < configRecordList.Count)
            {
                foreach (var record in configRecordList)
                {
                    record.Referenced = false;
                }
            }
        }

        public virtual PrivitixConfigRecord
            FindConfigRecord(PrivitixUpdaterModule updateMod, TorreNixAccess access, out UpdaterActionEnum act)
        {
            act = UpdaterActionEnum.Action_NO;
            return null;
        }

        /// <summary>
        /// Reads the field directly, not ConfigRecordList, so it returns null until that property
        /// has built the list. The match is on file name and the page's SwVersion. INI records
        /// store only the bare file name, so fileName must not include a directory.
        /// </summary>
        public virtual PrivitixConfigRecord FindConfigRecord(string swVersion, string fileName, bool allowHWBypass = false)
        {
            if(null != configRecordList && 0 < configRecordList.Count
                && !string.IsNullOrEmpty(swVersion) && !string.IsNullOrEmpty(fileName))
            {
                return configRecordList.FirstOrDefault(rec => rec.IniFileName == fileName && rec.SfPage.SwVersion == swVersion);
            }
            return null;
        }

        /// <summary>
        /// The name is resolved against the configuration file's directory. Path.Combine returns
        /// localFileName unchanged when it is already rooted.
        /// </summary>
        protected string FileFullPathName(string localFileName)
        {
            return Path.Combine(ConfigDirectory, localFileName);
        }

        /// <summary>
        /// Chooses the reader by extension, ignoring case: ".lego" gives the LEGO reader and ".ini"
        /// the INI reader. Any other extension, or a missing or empty name, gives null.
        /// </summary>
        public static PrivitixFileConfig CreatePrivitixConfigFile(string fileName)
        {
            if (string.IsNullOrEmpty(fileName) || !File.Exists(fileName))
            {
                return null;
            }

            string extension = Path.GetExtension(fileName);

            if (string.Equals(".lego", extension, StringComparison.OrdinalIgnoreCase))
            {
                return new PrivitixLegoConfig(fileName);
            }

            if (string.Equals(".ini", extension, StringComparison.OrdinalIgnoreCase))
            {
                return new PrivitixIniConfig(fileName);
            }

            return null;
        }
    }

    /// <summary>
    /// Reads one INI file into records keyed by the index in each [SFPAGEn] header. The later
    /// section types with the same index attach to that record.
    /// </summary>
    public class PrivitixIniConfig : PrivitixFileConfig
    {
        /// <summary>
        /// The key is the number taken from the section header, so [SFPAGE2], [EEINIT2] and
        /// [VALIDATE2] all belong to key 2.
        /// </summary>
        public Dictionary<int, PrivitixConfigRecord> 
            ConfigRecordSets;

        public List<PrivitixSFPage> SfPageList { get; protected set; }
        public List<PrivitixConfigBase> EEInitFactoryList { get; protected set; }
        public List<PrivitixConfigBase> EEInitList { get; protected set; }
        public List<PrivitixConfigBase> ValidateList { get; protected set; }

        public PrivitixIniConfig() : base()
        {
            SfPageList = new List<PrivitixSFPage>();
            EEInitFactoryList = new List<PrivitixConfigBase>();
            EEInitList = new List<PrivitixConfigBase>();
            ValidateList = new List<PrivitixConfigBase>();
            ConfigRecordSets = new Dictionary<int, PrivitixConfigRecord>();
        }

        public PrivitixIniConfig(string configFileName) : base(configFileName)
        {
            SfPageList = new List<PrivitixSFPage>();
            EEInitFactoryList = new List<PrivitixConfigBase>();
            EEInitList = new List<PrivitixConfigBase>();
            ValidateList = new List<PrivitixConfigBase>();
            ConfigRecordSets = new Dictionary<int, PrivitixConfigRecord>();
        }

        /// <summary>
        /// Emptying ConfigRecordSets turns off ReadConfigFile's early return, so the next read
        /// parses the file again.
        /// </summary>
        public override void CleanConfigRecordSets()
        {
            configRecordList = new List<PrivitixConfigRecord>();
            SfPageList = new List<PrivitixSFPage>();
            EEInitFactoryList = new List<PrivitixConfigBase>();
            EEInitList = new List<PrivitixConfigBase>();
            ValidateList = new List<PrivitixConfigBase>();
            ConfigRecordSets = new Dictionary<int, PrivitixConfigRecord>();
        }

        /// <summary>
        /// Needs a setup and at least one record, so it must run after ReadConfigFile. A failure
        /// also clears ConfigFileValid; a success leaves it for ValidateConfigFile to set.
        /// </summary>
        protected override bool ValidateSetup()
        {
            if (null == ConfigSetup
                || null == ConfigRecordSets || 0 == ConfigRecordSets.Count)
            {
                return ConfigFileValid = false;
            }
            
            if (string.IsNullOrEmpty(ConfigSetup.UpdaterRevision))
            {
                return ConfigFileValid = false;
            }

            string sUpdaterRev = ConfigSetup.UpdaterRevision.Trim();
            // The patterns are unanchored and ignore case. "LealGo Version 4.0" passes and "LEALGO
            // VERSION 7.0" fails; "LEALGO ADVANCED VERSION 1.0" passes through the second test.
            return IsLealGoStandard(sUpdaterRev) || IsLealGoAdvanced(sUpdaterRev);
        }

        private static bool IsLealGoStandard(string rev)
        {
            var lealGoPattern = @"LEALGO VERSION [1-6]\.0";

            return Regex.IsMatch(rev, lealGoPattern, RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
        }

        private static bool IsLealGoAdvanced(string rev)
        {
            var lealGoAdvPattern = @"LEALGO ADVANCED VERSION 1\.0";

            return Regex.IsMatch(rev, lealGoAdvPattern, RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Walks the records in dictionary order. Without the ModuleSelect flag, it returns the
        /// first record whose combined hardware and software check yields an action other than
        /// Action_NO. With the flag, it filters by hardware base and then software version. It
        /// returns null when nothing matches.
        /// </summary>
        public override PrivitixConfigRecord
            FindConfigRecord(PrivitixUpdaterModule module, TorreNixAccess access, out UpdaterActionEnum action)
        {
            action = UpdaterActionEnum.Action_NO;

            if (null == ConfigRecordSets || 0 == ConfigRecordSets.Count)
            {
                return null;
            }
            
            foreach (KeyValuePair<int, PrivitixConfigRecord> record in ConfigRecordSets)
            {
                // In this branch every record either returns or continues, so the code below runs
                // only when ModuleSelect is set.
                if((Access & SystemConfigAccess.ModuleSelect) != SystemConfigAccess.ModuleSelect)
                {
                    action = record.Value.CheckActionOnHwRevSwVer(module, access);
                    if (UpdaterActionEnum.Action_NO == action)
                    {
                        continue;
                    }
                    else
                    {
                        return record.Value;
                    }
                }

                bool bHwRevConfirmed = record.Value.CheckHwRev(module, access);

                // Drops the part after the last dash, so "ABC-12" gives "ABC". A leading dash
                // gives index 0, so "-12" is kept whole. A revision with no dash is also kept
                // whole.
                int dashIndex = module.HardwareRevision.LastIndexOf('-');
                string sHwRev = dashIndex > 0 
                    ? module.HardwareRevision.Substring(0, dashIndex).Trim() 
                    : module.HardwareRevision.Trim();

                // An empty base skips the HwBase filter, so every record passes the hardware test.
                if (!string.IsNullOrEmpty(sHwRev))
                {
                    // This is a substring test, so a base "AB" passes for HwBase "XABC".
                    if (!record.Value.SFPageInfo.HwBase.Contains(sHwRev))
                    {
                        continue;
                    }
                }
                
                UpdaterActionEnum swVerAction = record.Value.CheckActionOnSwVer(module, access);
                if (UpdaterActionEnum.Action_NO == swVerAction)
                {
                    continue;
                }

                // The record is still returned when the hardware check fails, but with Action_NO.
                // This ends the search at the first software match.
                action = bHwRevConfirmed ? swVerAction : UpdaterActionEnum.Action_NO;
                return record.Value;
            }
            return null;
        }

        /// <summary>
        /// Returns true at once when records already exist. Otherwise it parses the file, then
        /// builds each page's firmware list and copies the retry count into every record.
        /// </summary>
        public override bool ReadConfigFile()
        {
            if (null != ConfigRecordSets && 0 < ConfigRecordSets.Count)
            {
                return true;
            }

            // CLEAR CONFIG
            ConfigSetup = null;
            // ConfigFileReady is set true only at the very end, so any early return leaves it
            // false.
            ConfigFileReady = false;

            List<PrivitixSFPage> sfPageList = new List<PrivitixSFPage>();

            // READ CONFIG
            string configFile = Path.GetFileName(ConfigFileName);

            if(null == ConfigRecordSets)
            {
                ConfigRecordSets = new Dictionary<int, PrivitixConfigRecord>();
            }
            // A missing file makes File.OpenText throw. Nothing here catches that, so it reaches
            // the caller.
            using (StreamReader sr = File.OpenText(ConfigFileName ?? string.Empty))
            {
                string readLine;
                // Lines before the first known header are dropped, because currentConfig is still
                // null.
                PrivitixConfigBase currentConfig = null;
                while ((readLine = sr.ReadLine()) != null)
                {
                    readLine = readLine.Trim();

                    //  comment
                    if (string.IsNullOrEmpty(readLine) || readLine.StartsWith(";"))
                    {
                        continue;
                    }

                    // section tag
                    if (SECTION_START.Match(readLine).Success)
                    {
                        //  [SETUP][SFPAGE][FILELOADOPTION][EEINIT]

                        if (readLine.StartsWith(SETUP_START))
                        {
                            // A second [SETUP] replaces the earlier setup object.
                            ConfigSetup = new PrivitixSetup();
                            currentConfig = ConfigSetup;
                            continue;
                        }

                        int iIndex = 0;
                        PrivitixConfigRecord iniRecord;
                        
                        // SETUP and SFPAGE are matched with StartsWith and the others with
                        // Contains. EEINITFACTORY is tested before EEINIT. In the reverse order,
                        // "[EEINITFACTORY1]" would strip "[EEINIT", leave "FACTORY1]", fail
                        // TryParse and abort the read.
                        if (readLine.StartsWith(SFPAGE_START))
                        {
                            PrivitixSetup setup = ConfigSetup;
                            // SETUP must come first and declare a positive SfPages. That number is
                            // not compared with how many pages follow.
                            if (setup != null && 0 < setup.SfPages)
                            {
                                // "[SFPAGE3]" minus the prefix leaves "3]", and cutting at "]"
                                // leaves "3". "[SFPAGE]" leaves an empty string, so TryParse fails
                                // and the read returns false.
                                string sSfPageIndex = readLine.Trim().Remove(0, SFPAGE_START.Length);

                                if (!int.TryParse(sSfPageIndex.Remove(sSfPageIndex.IndexOf("]", StringComparison.Ordinal)), out iIndex))
                                {
                                    PrivitixLogger.Error("Updater Config", "Failed to get the index digit from the SFPage section header: " + readLine);
                                    return false;
                                }

                                PrivitixSFPage sfPage = new PrivitixSFPage(ConfigFileName); 
                                iniRecord = new PrivitixConfigRecord(configFile, iIndex, sfPage);
                                // Dictionary.Add throws ArgumentException when an index such as
                                // [SFPAGE1] appears twice.
                                ConfigRecordSets.Add(iIndex, iniRecord);
                                currentConfig = sfPage;
                                sfPageList.Add(sfPage);
                            } 
                            else
                            {
                                PrivitixLogger.Error("Updater Config", "When reading config file, SFPage comes before the SETUP section. Stop further reading.");
                                return false;
                            }
                        }
                        else if (readLine.Contains(FILELOAD_OPTION_START))
                        {
                            // FILELOADOPTION has no object of its own; its lines are fed into the
                            // page that has the same index.
                            string sLoadOption = readLine.Trim().Remove(0, FILELOAD_OPTION_START.Length);
                            if (!int.TryParse(sLoadOption.Remove(sLoadOption.IndexOf("]", StringComparison.Ordinal)), out iIndex))
                            {
                                PrivitixLogger.Error("Updater Config", "Failed to get the index digit from the FILELOADOPTION section header: " + readLine);
                                return false;
                            }

                            // Each indexed section must come after its [SFPAGEn] header in the
                            // file, or the read stops here.
                            iniRecord = ConfigRecordSets.ContainsKey(iIndex) ? ConfigRecordSets[iIndex] : null;
                            if (null == iniRecord)
                            {
                                PrivitixLogger.Error("Updater Config", "FILELOADOPTION Section: " + readLine + " does not have its SFPage yet");
                                return false;
                            }
                            currentConfig = iniRecord.SfPage;
                        }
                        else if (readLine.Contains(EEINIT_FACTORY_START))
                        {
                            string sEEInitFactoryIndex = readLine.Trim().Remove(0, EEINIT_FACTORY_START.Length);
                            if (!int.TryParse(sEEInitFactoryIndex.Remove(sEEInitFactoryIndex.IndexOf("]", StringComparison.Ordinal)), out iIndex))
                            {
                                PrivitixLogger.Error("Updater Config", "Failed to get the index digit from the EEInitFactory section header: " + readLine);
                                return false;
                            }

                            iniRecord = ConfigRecordSets.ContainsKey(iIndex) ? ConfigRecordSets[iIndex] : null;
                            if (null == iniRecord)
                            {
                                PrivitixLogger.Error("Updater Config", "EEInitFactory Section: " + readLine + " does not have its SFPage yet");
                                return false;
                            }
                            // Each header creates a new object, so a repeated [EEINITFACTORYn]
                            // section replaces the earlier one.
                            iniRecord.EEInitFactory = new PrivitixConfigBase();
                            currentConfig = iniRecord.EEInitFactory;
                        }
                        else if (readLine.Contains(EEINIT_START))
                        {
                            string sEEInitIndex = readLine.Trim().Remove(0, EEINIT_START.Length);
                            if (!int.TryParse(sEEInitIndex.Remove(sEEInitIndex.IndexOf("]", StringComparison.Ordinal)), out iIndex))
                            {
                                PrivitixLogger.Error("Updater Config", "Failed to get the index digit from the EEInit section header: " + readLine);
                                return false;
                            }

                            iniRecord = ConfigRecordSets.ContainsKey(iIndex) ? ConfigRecordSets[iIndex] : null;
                            if (null == iniRecord)
                            {
                                PrivitixLogger.Error("Updater Config", "EEInit Section: " + readLine + " does not have its SFPage yet");
                                return false;
                            }
                            iniRecord.EEInit = new PrivitixConfigBase();
                            currentConfig = iniRecord.EEInit;
                        }
                        else if (readLine.Contains(VALIDATE_START))
                        {
                            string sValidateIndex = readLine.Trim().Remove(0, VALIDATE_START.Length);
                            if (!int.TryParse(sValidateIndex.Remove(sValidateIndex.IndexOf("]", StringComparison.Ordinal)), out iIndex))
                            {
                                PrivitixLogger.Error("Updater Config", "Failed to get the index digit from the Validate section header: " + readLine);
                                return false;
                            }

                            iniRecord = ConfigRecordSets.ContainsKey(iIndex) ? ConfigRecordSets[iIndex] : null;
                            if (null == iniRecord)
                            {
                                PrivitixLogger.Error("Updater Config", "Validate Section: " + readLine + " does not have its SFPage yet");
                                return false;
                            }
                            iniRecord.Validate = new PrivitixConfigBase();
                            currentConfig = iniRecord.Validate;
                        }
                        // A header that matches SECTION_START but has no known prefix leaves
                        // currentConfig as it was.
                        continue;
                    }

                    // other generic lines
                    if (null != currentConfig 
                        && !currentConfig.AddReadLine(readLine))
                    {
                        // Reached when AddReadLine rejects a line, for example a new key whose
                        // value ends with a comma. The text is kept in ErrorMessage for callers
                        // and also logged.
                        ErrorMessage = "Error in " + ConfigFileName + " on this line:" + readLine;
                        PrivitixLogger.Error("Updater Config", "Error in " + ConfigFileName + " on this line: " + readLine);
                        sr.Close();
                        return false;
                    }
                }
            }

            // Runs only after the whole file is read, so each page has received every line of its
            // sections, including FILELOADOPTION sections that appear later in the file.
            foreach(PrivitixSFPage sfp in sfPageList)
            {
                sfp.SetFirmwareList();
            }

            // ConfigSetup is non-null whenever this loop runs, because a page can only be created
            // after SETUP.
            foreach (KeyValuePair<int, PrivitixConfigRecord> record in ConfigRecordSets)
            {
                record.Value.SetSFRetries(ConfigSetup.SfRetries);
            }

            return ConfigFileReady = true;
        }

        /// <summary>
        /// Copies the records in dictionary order into the cache field and also returns that list.
        /// </summary>
        protected override List<PrivitixConfigRecord> GetConfigRecordList()
        {
            configRecordList = new List<PrivitixConfigRecord>();
            foreach (KeyValuePair<int, PrivitixConfigRecord> record in ConfigRecordSets)
            { 
                configRecordList.Add(record.Value);
            }
            return configRecordList;
        }
    }

    /// <summary>
    /// Reads a LEGO file whose [SOFTWARE] section maps module software versions to an INI file
    /// name, "SKIP" or "BLOCK". The INI files are parsed only when a lookup or the record list
    /// needs them.
    /// </summary>
    public class PrivitixLegoConfig : PrivitixFileConfig
    {
        public PrivitixConfigBase IniFileList { get; protected set; }
        /// <summary>
        /// Parsed INI configurations, matched by full path. FindConfigRecord and GetIniConfigList
        /// add to it.
        /// </summary>
        public List<PrivitixIniConfig> IniConfigList { get; protected set; }

        public PrivitixLegoConfig() : base()
        {
            IniFileList = null;
            IniConfigList = new List<PrivitixIniConfig>();
        }

        public PrivitixLegoConfig(string configFilename) : base(configFilename)
        {
            IniFileList = null;
            IniConfigList = new List<PrivitixIniConfig>();
        }

        /// <summary>
        /// The revision is upper-cased before the test, so "Lego Updater 1.0" passes and "LEGO 2.0"
        /// fails. [SOFTWARE] must hold at least one entry.
        /// </summary>
        protected override bool ValidateSetup()
        {
            if (null == ConfigSetup
                || null == IniFileList || 0 == IniFileList.ConfigSet.Count)
            {
                return false;
            }
            
            if (string.IsNullOrEmpty(ConfigSetup.UpdaterRevision))
            {
                return false;
            }

            string sUpdaterRev = ConfigSetup.UpdaterRevision.Trim().ToUpper();
            if (!sUpdaterRev.StartsWith("LEGO") 
                || !sUpdaterRev.EndsWith("1.0"))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Discards every cached INI configuration, so later lookups parse their files again.
        /// </summary>
        public override void CleanConfigRecordSets()
        {
            if (null != IniConfigList && 0 < IniConfigList.Count)
            {
                IniConfigList.RemoveAll(iniConfig => null != iniConfig);
            }
            IniConfigList = new List<PrivitixIniConfig>();
        }

        /// <summary>
        /// Maps the module's software version to a SOFTWARE entry and turns "SKIP" or "BLOCK" into
        /// an action with no record. Otherwise it loads the named INI file, or reuses the cached
        /// copy, and returns that file's lookup result.
        /// </summary>
        public override PrivitixConfigRecord FindConfigRecord(PrivitixUpdaterModule updaterMod, TorreNixAccess access, out UpdaterActionEnum act)
        {
            act = UpdaterActionEnum.Action_NO;

            // A KeyValuePair<string,string> left at its default has a null Key, which is how a
            // miss is detected below.
            KeyValuePair<string, string> filePair = IniFileList.ConfigSet.FirstOrDefault(pair => pair.Key == updaterMod.SoftwareVersion);
            if (null == filePair.Key)
            {
                // Without an exact match, "2.1.0-7" is cut to "2.1.0" and the first key that
                // starts with it wins, for example "2.1.0-3". A version with no dash returns null.
                int index = updaterMod.SoftwareVersion.LastIndexOf('-');
                if (index == -1)
                {
                    return null;
                }
                //If there is a Module Version then try a look up with that.
                string swVerBase = updaterMod.SoftwareVersion.Substring(0, index);
                filePair = IniFileList.ConfigSet.FirstOrDefault(pair => pair.Key.StartsWith(swVerBase));
            }
            if (null == filePair.Key)
            {
                return null;
            }

            // An empty value is handled the same as "SKIP".
            if (string.IsNullOrEmpty(filePair.Value) || filePair.Value.Trim().ToUpperInvariant() == "SKIP")
            {
                act = UpdaterActionEnum.Action_SKIP;
                return null;
            }

            if (filePair.Value.Trim().ToUpperInvariant() == "BLOCK")
            {
                act = UpdaterActionEnum.Action_BLOCK;
                return null;
            }

            // Only values with an ".ini" extension, in any case, are loaded; any other file gives
            // Action_NO.
            if (!string.Equals(".ini", Path.GetExtension(filePair.Value), StringComparison.OrdinalIgnoreCase))
            {
                PrivitixLogger.Warn("Updater Config", "Module software " + updaterMod.SoftwareVersion 
                    + " is configured to a non ini file (" + filePair.Value + ")");
                act = UpdaterActionEnum.Action_NO;
                return null;
            }
            string iniFileFullPath = FileFullPathName(filePair.Value);
            if (string.IsNullOrEmpty(iniFileFullPath) || !File.Exists(iniFileFullPath))
            {
                PrivitixLogger.Warn("Updater Config", "Module software " + updaterMod.SoftwareVersion
                    + " is configured to a non-existing file (" + iniFileFullPath + ")");
                act = UpdaterActionEnum.Action_NO;
                return null;
            }

            // The cache is matched by full path, so each INI file is read at most once through
            // this method.
            PrivitixIniConfig iniConfig = IniConfigList.Find(config => config.ConfigFileName == iniFileFullPath);
            if (null == iniConfig)
            {
                iniConfig = new PrivitixIniConfig(iniFileFullPath);
                if (!iniConfig.ReadConfigFile())
                {
                    PrivitixLogger.Warn("Updater Config", "Failed to read IniConfig file " + iniFileFullPath);
                    act = UpdaterActionEnum.Action_NO;
                    return null;
                }
                IniConfigList.Add(iniConfig);
            }

            // The mode of that lookup depends on the INI object's own Access value, not on this
            // object's.
            return iniConfig.FindConfigRecord(updaterMod, access, out act);
        }

        /// <summary>
        /// Parses again on every call and has no early return. Lines under an unknown header are
        /// ignored because currentConfig becomes null. A second [SOFTWARE] replaces the earlier
        /// list.
        /// </summary>
        public override  bool ReadConfigFile()
        {
            // CLEAR CONFIG
            ConfigSetup = null;
            ConfigFileReady = false;

            // READ CONFIG
            using (StreamReader sr = File.OpenText(ConfigFileName ?? string.Empty))
            {
                string readLine;
                PrivitixConfigBase currentConfig = null;
                while ((readLine = sr.ReadLine()) != null)
                {
                    readLine = readLine.Trim();

                    //  comment
                    if (string.IsNullOrEmpty(readLine) || readLine.StartsWith(";"))
                    {
                        continue;
                    }

                    // section tag
                    if (SECTION_START.Match(readLine).Success)
                    {
                        //  [SETUP][SOFTWARE]

                        if (readLine.StartsWith(SETUP_START))
                        {
                            ConfigSetup = new PrivitixSetup();
                            currentConfig = ConfigSetup;
                        }
                        else if (readLine.StartsWith(SOFTWARE_START))
                        {
                            IniFileList = new PrivitixConfigBase();
                            currentConfig = IniFileList;
                        }
                        else
                        {
                            currentConfig = null;
                        }
                    } 
                    // other generic lines
                    else if (null != currentConfig && !currentConfig.AddReadLine(readLine))
                    {
                        sr.Close();
                        return false;
                    }
                }
                sr.Close();
            }
            return ConfigFileReady = true;
        }

        /// <summary>
        /// Builds the cache from every SOFTWARE entry that names an existing file. A file that
        /// fails to read marks this configuration not ready but is still added. An empty result
        /// sets ErrorMessage.
        /// </summary>
        private void GetIniConfigList()
        {
            if (null == IniFileList || null == IniFileList.ConfigSet || 0 == IniFileList.ConfigSet.Count)
            {
                return;
            }

            IniConfigList = new List<PrivitixIniConfig>();
            foreach (KeyValuePair<string, string> pair in IniFileList.ConfigSet)
            {
                if ((pair.Value.Trim().ToUpperInvariant() == "SKIP") || (pair.Value.Trim().ToUpperInvariant() == "BLOCK"))
                {
                    continue;
                }

                // An empty value combines to the directory itself, for which File.Exists is false,
                // so that entry is skipped.
                string iniFile = Path.Combine(ConfigDirectory, pair.Value);

                if (!File.Exists(iniFile))
                {
                    continue;
                }
                PrivitixIniConfig iniConfig = new PrivitixIniConfig(iniFile);
                if (null != iniConfig)
                {
                    if (!iniConfig.ReadConfigFile())
                    {
                        ConfigFileReady = false;
                    }

                    IniConfigList.Add(iniConfig);
                }
            }

            if (IniConfigList.Count == 0)
            {
                ErrorMessage = "No ini file found";
                ConfigFileReady = false;
            }
        }

        /// <summary>
        /// Loads the INI files if the cache is empty, then collects records only from files that
        /// pass validation.
        /// </summary>
        protected override List<PrivitixConfigRecord> GetConfigRecordList()
        {
            configRecordList = new List<PrivitixConfigRecord>();

            // PREPARE LIST
            if (null == IniConfigList || 0 == IniConfigList.Count)
            {
                GetIniConfigList();
            }

            // RETURN IF EMPTY LIST
            if (null == IniConfigList || 0 == IniConfigList.Count)
            {
                return configRecordList;
            }

            // GET RECORDS FOR ALL INI CONFIGS IN LIST
            foreach (PrivitixIniConfig iniConfig in IniConfigList)
            {
                // With a null prompt, ValidateAccess can succeed only through a key file that
                // grants access to an empty password, so only such INI files contribute records.
                // ValidateSetup needs records, so these files must already have been read;
                // ReadConfigFile then returns true at once.
                if (null == iniConfig || 
                    !iniConfig.ValidateConfigFile(null) || !iniConfig.ReadConfigFile())
                {
                    continue;
                }

                foreach (KeyValuePair<int, PrivitixConfigRecord> record in iniConfig.ConfigRecordSets)
                {
                    configRecordList.Add(record.Value);
                }
            }
            return configRecordList;
        }
    }
}
