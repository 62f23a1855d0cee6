/*
 * Builds one model page from the lines of an updater config section and then judges connected
 * modules against it. AddMember is called once per line and sends each key to the header
 * properties (caption, up to three hardware revision and match pairs, software version, DIP bank),
 * to a named firmware entry, or to an indexed FILExxx parameter. Once all lines are read,
 * SetFirmwareList fills Firmwares from the named entries if there are any, and otherwise from the
 * indexed entries in index order. CheckActionForHwRevSwVer and its variants use the parsed header
 * to gate a module on hardware revision and DIP switches, and then rank its software version
 * against SOFT_REV as an updater action. Relative file names are resolved against configFolder,
 * which the constructor takes from the config file path.
 */
using System;
using SydeRen;
using DraveTec;
using LEAL.ArcLink;
using LEAL.FileOps;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace TorreNix.UpdaterModels
{
  [Serializable]
  public class PrivitixSFPage :PrivitixConfigBase
  {
    /// <summary>
    /// Header keys, matched exactly against the upper-cased key in AddMember. PARAM is also in
    /// firmwarTypeTokens, and AddMember sends it through both paths.
    /// </summary>
    private string[] sfPageParameterTokens = new string[] { "CAPTION", "HW_REV", "HW_MATCH", "HW_REV2", "HW_MATCH2",
                                                          "HW_REV3", "HW_MATCH3", "SOFT_REV", "PARAM", "PRINT_LABEL",
                                                          "RESTART_IN_BOOT", "MODULE", "MODULE_ID", "DIPS_BANK1", "ALLOW_NO_SAV_LOAD" };
    /// <summary>
    /// Indexed file keys, matched by prefix and followed by an integer index. For example,
    /// FILENAME3 and FILETYPE3 both fill the options stored under index 3.
    /// </summary>
    private string[] firmwareParamTokens = new string[] { "FILENAME", "FILETYPE", "FILEADDRESS", "FILELOADSTATE",
                                                          "FILERESTART", "FILETIMEOUT", "FILETARGET" };
    /// <summary>
    /// Named firmware keys, matched exactly. A token with no case in AddTypedFirmware's switch
    /// leaves the firmware null there, so that method warns and returns false once the file is
    /// found.
    /// </summary>
    private string[] firmwarTypeTokens = new string[] { "BOOT", "MAIN", "EN_MAIN", "WELD", "WELD2", "WELDUSER",
                                                        "PARAM", "FPGA", "FGEN", "DSP", "SWBD", "CUSTOM1", "CUSTOM2",
                                                        "WELD_USER", "LN_MAIN", "LN_WELD", "LN_PARAM", "LN_FPGA", "LN_BOOT" };

    /// <summary>
    /// Collects the settings for one indexed file entry while lines are read. SetFirmwareList later
    /// turns it into a PrivitixFirmware or PrivitixWeldSet.
    /// </summary>
    [Serializable]
    private class FirmwareFlexibleLoadingOptions
    {
      public string FileName;
      public int TypeId;
      public bool LoadInBoot;
      public bool NeedRestart;
      public uint Address;
      public uint TimeOut;
      public uint Target;

      /// <summary>
      /// Defaults are load in boot, no restart, NonExistAddressAndSize as the address, and 0 for
      /// both timeout and target. AddFileParamter creates these with an empty name and type -1, and
      /// later FILExxx lines overwrite the fields one by one.
      /// </summary>
      public FirmwareFlexibleLoadingOptions(string fileName, int typeId)
      {
        FileName = fileName;
        TypeId = typeId;
        LoadInBoot = true;
        NeedRestart = false;
        Address = PrivitixFirmware.NonExistAddressAndSize;
        TimeOut = 0; // default
        Target = 0; // default
      }
    }

    #region Enabled
    /// <summary>
    /// Set to true once an [INIT_ONLY] line is read. Nothing in this class clears it.
    /// </summary>
    public bool InitOnly { get; private set; }
    private bool isActive;
    public bool IsActive
    {
      get
      {
        return isActive;
      }

      set
      {
        isActive = value;
      }
    }

    /// <summary>
    /// Set by AddTypedFirmware to the resolved path when a named firmware file does not exist.
    /// </summary>
    public string ErrorMessage { get; protected set; }
    #endregion

    #region Model Header
    public string Caption { get; private set; }
    public string HwRev { get; private set; }
    public string HwMatch { get; private set; }
    public string HwRev2 { get; private set; }
    public string HwMatch2 { get; private set; }
    public string HwRev3 { get; private set; }
    public string HwMatch3 { get; private set; }
    public string SwVer { get; private set; }
    public string ParamFile { get; private set; }
    public string PrintLabel { get; private set; }
    public bool RestartInBoot { get; private set; }
    public bool AllowNoSAVFileLoad { get; private set; }
    /// <summary>
    /// True only when SetFirmwareList built the list from indexed FILExxx entries, and false when
    /// it used named entries.
    /// </summary>
    public bool AdvancedFileLoad { get; private set; }
    private int moduleNum;
    public int ModuleNum => moduleNum;
    private int moduleId;
    public int ModuleId => moduleId;
    /// <summary>
    /// -1 means no DIP setting is configured, so checkHwCompatible skips the DIP comparison.
    /// </summary>
    public int DipsBank1 { get; private set; }
    #endregion

    #region Firmware
    private string configFolder;
    public PrivitixWeldSet WeldSet { get; private set; }
    public PrivitixWeldSet WeldSet2 { get; private set; }
    public PrivitixWeldSet WeldSetUser { get; private set; } // firmwareFileType = LEAL.ArcLink.FirmwareFileType.Weld_User = 15
    public PrivitixFirmware BootCode { get; private set; }
    private PrivitixFirmware[] firmwares;
    public PrivitixFirmware[] Firmwares { get => firmwares; set => firmwares = value; }
    /// <summary>
    /// Highest index seen by AddFileParamter. SetFirmwareList uses it as the upper bound of its
    /// index walk.
    /// </summary>
    private int _maxFirmwareparams;
    /// <summary>
    /// Keyed by the numeric suffix of the FILExxx keys. Created lazily on the first indexed
    /// parameter.
    /// </summary>
    private Dictionary<int, FirmwareFlexibleLoadingOptions> flexibleLoadingOptions;
    /// <summary>
    /// Named firmware entries in the order their lines were read. When non-empty, they take
    /// precedence over the indexed entries in SetFirmwareList.
    /// </summary>
    private List<PrivitixFirmware> typedFirmwareList;
    #endregion

    public PrivitixSFPage()
      : base()
    {
      IsActive = false;
      InitOnly = false;
      Caption = String.Empty;
      HwRev = String.Empty;
      HwMatch = String.Empty;
      HwRev2 = String.Empty;
      HwMatch2 = String.Empty;
      HwRev3 = String.Empty;
      HwMatch3 = String.Empty;
      SwVer = String.Empty;
      DipsBank1 = -1;
      configFolder =  String.Empty;
      WeldSet = null;
      WeldSet2 = null;
      WeldSetUser = null;
      firmwares = new PrivitixFirmware[0];
    }

    /// <summary>
    /// configFolder stays empty for a null or empty path, so Path.Combine then leaves file names
    /// unchanged and relative.
    /// </summary>
    public PrivitixSFPage(string configFile)
      : base()
    {
      IsActive = false;
      InitOnly = false;
      Caption = String.Empty;
      HwRev = String.Empty;
      HwMatch = String.Empty;
      HwRev2 = String.Empty;
      HwMatch2 = String.Empty;
      HwRev3 = String.Empty;
      HwMatch3 = String.Empty;
      SwVer = String.Empty;
      DipsBank1 = -1;
      configFolder = String.IsNullOrEmpty(configFile) ? String.Empty : Path.GetDirectoryName(configFile);
      WeldSet = null;
      WeldSet2 = null;
      WeldSetUser = null;
      firmwares = new PrivitixFirmware[0];
    }

    /// <summary>
    /// Joins the non-empty revisions with " &amp; ", adding the separator only after something is
    /// already present. For example, empty HwRev, HwRev2 "A" and HwRev3 "B" give "A &amp; B".
    /// </summary>
    public string HwBase
    {
      get
      {
        string baseRev = string.Empty;
        baseRev += string.IsNullOrEmpty(HwRev) ? string.Empty : HwRev;
        baseRev += string.IsNullOrEmpty(HwRev2) ? string.Empty : (string.IsNullOrEmpty(baseRev) ? string.Empty : " & ") + HwRev2;
        baseRev += string.IsNullOrEmpty(HwRev3) ? string.Empty : (string.IsNullOrEmpty(baseRev) ? string.Empty : " & ") + HwRev3;
        return baseRev;
      }
    }

    /// <summary>
    /// Joins the non-empty match strings the same way as HwBase. For example, HwMatch "-1" and
    /// HwMatch3 "-3" give "-1 &amp; -3".
    /// </summary>
    public string HwDash
    {
      get
      {
        string dashRev = string.Empty;
        dashRev += string.IsNullOrEmpty(HwMatch) ? string.Empty : HwMatch;
        dashRev += string.IsNullOrEmpty(HwMatch2) ? string.Empty : (string.IsNullOrEmpty(dashRev) ? string.Empty : " & ") + HwMatch2;
        dashRev += string.IsNullOrEmpty(HwMatch3) ? string.Empty : (string.IsNullOrEmpty(dashRev) ? string.Empty : " & ") + HwMatch3;
        return dashRev;
      }
    }

    public string SwVersion
    {
      get { return SwVer; }
    }

    /// <summary>
    /// Sets KeepCount to zero on every entry in the current Firmwares array.
    /// </summary>
    public void ResetCount()
    {
      foreach (PrivitixFirmware firmware in Firmwares)
        firmware.KeepCount = 0;
    }

    /// <summary>
    /// Splits a revision suffix into a leading number, a run of letters and a trailing number.
    /// Digits before the first letter and characters that are neither letters nor digits do not
    /// stop the scan. For example, "12AB3" gives num1 12, middle "AB" and num2 3, while "12A" gives
    /// 12, "A" and -1. For null or empty input the ref values are left unchanged.
    /// </summary>
    private void ParseRev(string rev, ref int num1, ref int num2, ref string middle)
    {
      if (string.IsNullOrEmpty(rev))
        return;

      char[] ca = rev.ToCharArray();

      int so = -1;
      int si = -1;
      int i;
      for (i = 0; i < ca.Length; i++)
      {
        if (char.IsLetter(ca[i]))
        {
          if (so == -1)
            so = i;
        }
        else if (char.IsDigit(ca[i]))
        {
          if (so != -1)
          {
            si = i;
            break;
          }
        }
      }

      // If not letter in the rev, just take the first figures as num1
      if (so == -1)
      {
        // With no letter, the whole string must be numeric, or Convert.ToInt32 throws
        // FormatException.
        num1 = Convert.ToInt32(rev);
        num2 = -1;
        middle = "";
        return;
      }

      // A string that begins with a letter gives an empty prefix here, and Convert.ToInt32 throws
      // FormatException on it.
      string s = rev.Substring(0, so);
      num1 = Convert.ToInt32(s);

      if (si != -1)
      {
        string t = rev.Substring(si);
        num2 = Convert.ToInt32(t);
        middle = rev.Substring(so, si - so).ToUpper();
      }
      else
      {
        // si is still -1 here, so -1 marks the absence of a trailing number.
        num2 = si;
        middle = rev.Substring(so).ToUpper();
      }
    }

    /// <summary>
    /// Decides whether a module revision satisfies one configured revision and its match list. Both
    /// revisions are split at their last '-'. The bases must be equal; if the module has no suffix,
    /// it matches. Otherwise the parsed suffixes are compared, and then each entry of the
    /// comma-separated list. For example, module "L1234-12A3" against config "L1234-12A" parses to
    /// (12, "A", 3) and (12, "A", -1), and the absent trailing number on the config side accepts
    /// it.
    /// </summary>
    protected bool CheckHwMatch(string hwRev, string configHwRev, string configHwMatchList)
    {
      if (string.IsNullOrEmpty(hwRev) || string.IsNullOrEmpty(configHwRev))
        return false;

      if (hwRev == configHwRev)
        return true;

      // p > 0 means a '-' at position 0 does not split the string. hwMatch keeps its '-', which is
      // why it is compared with "-" and later passed to ParseRev without its first character.
      int p = hwRev.LastIndexOf('-');
      string hwBase = p > 0 ? hwRev.Substring(0, p).Trim() : hwRev.Trim();
      string hwMatch = p > 0 ? hwRev.Substring(p).Trim() : string.Empty;  // hardware rev match string contains '-' in front of search HW rev
      string hwMatch2 = null;

      p = configHwRev.LastIndexOf('-');
      string mop = p > 0 ? configHwRev.Substring(0, p).Trim() : configHwRev.Trim();
      if (p > 0)
        hwMatch2 = configHwRev.Substring(p + 1);

      if (hwBase != mop.Trim())
        return false;

      if (string.IsNullOrEmpty(hwMatch) || hwMatch == "-")
        return true;

      // With no match list and no config suffix, any suffix on the same base is accepted.
      if (string.IsNullOrEmpty(configHwMatchList) && string.IsNullOrEmpty(hwMatch2))
        return true;

      int numHwBase = 0;
      int midHwBase = 0;
      int numHwMatch = 0;
      int midHwMatch = 0;
      string middleBase = null;
      string middleMatch = null;

      ParseRev(hwMatch.Substring(1), ref numHwBase, ref midHwBase, ref middleBase);
      ParseRev(hwMatch2, ref numHwMatch, ref midHwMatch, ref middleMatch);

      // The leading numbers must be equal first. Then a config suffix that is only a number
      // accepts any letters, and equal letters accept either a missing config trailing number or
      // an equal one.
      if (!string.IsNullOrEmpty(hwMatch) && !string.IsNullOrEmpty(hwMatch2) && (numHwBase == numHwMatch))
      {
        if (middleMatch.Equals(""))
          return true;
        if (middleMatch.Equals(middleBase))
        {
          if (midHwMatch == -1)
            return true;
          if (midHwMatch == midHwBase)
            return true;
        }
      }

      if (string.IsNullOrEmpty(configHwMatchList))
        return false;

      // Each list entry must begin with the full module suffix, including the '-'. For example,
      // module suffix "-13" matches the entry "-13B", but "-13B" does not match the entry "-13".
      string[] hwArray = configHwMatchList.Split(new char[] { ',' });
      foreach (string hw in hwArray)
      {
        if (hw.Trim().StartsWith(hwMatch))
          return true;
      }

      //pre-assigned boards are found to be UNPROGRAMMED, accept those config files to match them
      if (hwBase == "UNPROGRAMMED")
      {
        PrivitixLogger.Info("Module Config", "Allowing preassigned unprogrammed boards to match", null);
        return true;
      }

      // There are 4 Control board part numbers to denote two different control boards. They are the same pretty much. 
      // The config files only refer to one of the parts, as the CB.  Equate these to each other
      if ((hwBase == "L11088") || (hwBase == "L12788") || (hwBase == "L12748") || (hwBase == "L12518"))
      {
        if ((mop == "L11088") || (mop == "L12788") || (mop == "L12748") || (mop == "L12518"))
        {
          PrivitixLogger.Info("Module Config", "Treating control board " + hwBase + " as equivalent to " + mop, null);
          return true;
        }
      }

      return false;
    }

    /// <summary>
    /// Passes if any of the three configured revision and match pairs accepts the module. A DIP
    /// mismatch rejects the module only under Limited access and only when
    /// SystemUpdateEnforceDIPSMatch is "TRUE" or "T" in any case; otherwise a mismatch still
    /// passes.
    /// </summary>
    private bool checkHwCompatible(string hwRev, int dips, TorreNixAccess access)
    {
      // Make sure this board's HW Revision is compatible
      if (CheckHwMatch(hwRev, HwRev, HwMatch) || CheckHwMatch(hwRev, HwRev2, HwMatch2) || CheckHwMatch(hwRev, HwRev3, HwMatch3))
      {
        // Check DIP switch setting
        if (DipsBank1 != -1)
        {
          if ((dips != DipsBank1) && TorreNixAccess.Limited == access)
          {
            string enforceDIPSMatch = PrivitixWeldCommonParams.DefaultStrParms["SystemUpdateEnforceDIPSMatch"];
            if (!string.IsNullOrEmpty(enforceDIPSMatch) &&
                 (enforceDIPSMatch.ToUpper() == "TRUE" || enforceDIPSMatch.ToUpper() == "T"))
            {
              // SystemUpdateEnforceDIPSMatch is present and set to true
              PrivitixLogger.Info("Module Config", "Mismatched DIPS for " + hwRev + ": module " + dips + "config = " + DipsBank1 + ", exclude this module from the update module list", null);
              return false;
            }
          }
        }
        return true;
      }
      return false;
    }

    /// <summary>
    /// Reads a leading number made of digits with at most one '.', and returns the rest of the
    /// string through leftoverStr. For example, "1.5ab" gives 1.5 and "ab", and "1.2.3" gives 1.2
    /// and ".3". A non-numeric start gives 0 and an empty leftover.
    /// </summary>
    private float GetNumberFromString(string inputStr, out string leftoverStr)
    {
      if (String.IsNullOrEmpty(inputStr))
      {
        leftoverStr = string.Empty;
        return 0;
      }

      int i = 0;
      bool hasDot = false;

      for (i = 0; i < inputStr.Length; i++)
      {
        if (inputStr[i] == '.' && !hasDot)
        {
          hasDot = true;
        }
        else if (!Char.IsDigit(inputStr[i]))
        {
          break;
        }
      }

      float number = 0;
      if (i == 0)
      {
        leftoverStr = string.Empty;
      }
      else
      {
        string numberStr = inputStr.Substring(0, i);
        leftoverStr = (i == inputStr.Length) ? string.Empty : inputStr.Substring(i, inputStr.Length - i);
        if (!float.TryParse(numberStr, out number))
        {
          number = 0;
        }
      }
      return number;
    }

    /// <summary>
    /// Ranks a move from swVer to configSwVer. The part before the first '_' or '-' is the prefix.
    /// If the prefixes differ, the result is CHANGE or a MINORUPGRADE special case. If one version
    /// has only the prefix and the other has more, the result is a major change. Otherwise the
    /// remainder is split on '_', '-' and '.', the first component decides a major change and later
    /// ones a minor change. For example, "APP_2.10" to "APP_2.9" compares 10 with 9 numerically and
    /// gives MINORDOWNGRADE.
    /// </summary>
    public UpdaterActionEnum CheckSwAction(string swVer, string configSwVer)
    {
      if (String.IsNullOrEmpty(swVer) || String.IsNullOrEmpty(configSwVer))
        return UpdaterActionEnum.Action_NO;

      if (swVer == configSwVer)
        return UpdaterActionEnum.Action_SAMEVERSION;

      string[] swVerFrom = swVer.Trim().Split(new char[] { '_', '-' }, StringSplitOptions.None);
      string[] swVerTo = configSwVer.Trim().Split(new char[] { '_', '-' }, StringSplitOptions.None);

      if (swVerFrom[0] != swVerTo[0])
      {
        // if the patterns of the from and to versions are the same (a letter followed by 5 number),
        // recognize this as a Minor Upgrade or Minor downgrade (i.e. the letter doesn't matter)

        if (swVerFrom[0].Length > 2 && swVerFrom[0].Length == swVerTo[0].Length)
        {
          int j = swVerFrom[0].Length;
          if (swVerFrom[0].Substring(0, j - 1) == swVerTo[0].Substring(0, j - 1) &&
              Char.IsDigit(swVerFrom[0][j - 1]) && Char.IsLetter(swVerTo[0][j - 1]))
          {
            return UpdaterActionEnum.Action_MINORUPGRADE;
          }
        }

        return UpdaterActionEnum.Action_CHANGE;
      }

      if ((1 == swVerFrom.Length) && (1 < swVerTo.Length))
      {
        return UpdaterActionEnum.Action_MAJORUPGRADE;
      }
      else if ((1 < swVerFrom.Length) && (1 == swVerTo.Length))
      {
        return UpdaterActionEnum.Action_MAJORDOWNGRADE;
      }

      // Skips the prefix and the one separator after it, so the remainder starts at the version
      // components.
      string fromAbb = swVer.Trim().Substring(swVerFrom[0].Length + 1);
      string toAbb = configSwVer.Trim().Substring(swVerTo[0].Length + 1);
      string[] swFrom = fromAbb.Split(new char[] { '_', '-', '.' }, StringSplitOptions.None);
      string[] swTo = toAbb.Split(new char[] { '_', '-', '.' }, StringSplitOptions.None);
      int result = 0;
      result = CompareVersionString(swFrom[0], swTo[0]);
      if (result > 0)
      {
        return UpdaterActionEnum.Action_MAJORUPGRADE;
      }
      else if (result < 0)
      {
        return UpdaterActionEnum.Action_MAJORDOWNGRADE;
      }

      int length;
      for (length = 1; length < swFrom.Length && length < swTo.Length; length++)
      {
        result = CompareVersionString(swFrom[length], swTo[length]);
        if (result > 0)
        {
          return UpdaterActionEnum.Action_MINORUPGRADE;
        }
        else if (result < 0)
        {
          return UpdaterActionEnum.Action_MINORDOWNGRADE;
        }
      }

      // When all shared components are equal, the version with more components counts as newer.
      // For example, "2.1" to "2.1.1" is MINORUPGRADE.
      if (length < swFrom.Length)
        return UpdaterActionEnum.Action_MINORDOWNGRADE;
      if (length < swTo.Length)
        return UpdaterActionEnum.Action_MINORUPGRADE;

      return UpdaterActionEnum.Action_SAMEVERSION;
    }

    /// <summary>
    /// Returns a positive value when the target is newer. An empty source counts as older and an
    /// empty target as newer. Two integers are compared by difference; otherwise the strings are
    /// compared ordinally, so "B" against a source of "A" is positive.
    /// </summary>
    private int CompareVersionString(string fromVersionString, string toVersionString)
    {
      bool fromIsNullOrEmpty = string.IsNullOrEmpty(fromVersionString);
      bool toIsNullOrEmpty = string.IsNullOrEmpty(toVersionString);

      if (fromIsNullOrEmpty && toIsNullOrEmpty)
        return 0;
      if (fromIsNullOrEmpty)
        return 1;
      if (toIsNullOrEmpty)
        return -1;

      int fromNum;
      int toNum;
      if (int.TryParse(fromVersionString, out fromNum) && int.TryParse(toVersionString, out toNum))
      {
        return (toNum - fromNum);
      }

      return string.CompareOrdinal(toVersionString, fromVersionString);
    }

    /// <summary>
    /// Requires both a hardware revision and a software version. The hardware and DIP gate runs
    /// before the version is ranked against SOFT_REV.
    /// </summary>
    public UpdaterActionEnum CheckActionForHwRevSwVer(PrivitixUpdaterModule module, TorreNixAccess access)
    {
      if (string.IsNullOrEmpty(module.HardwareRevision) || string.IsNullOrEmpty(module.SoftwareVersion))
        return UpdaterActionEnum.Action_NO;

      if (!checkHwCompatible(module.HardwareRevision, module.Dips, access))
        return UpdaterActionEnum.Action_NO;

      return CheckSwAction(module.SoftwareVersion, SwVer);
    }

    /// <summary>
    /// Applies only the hardware and DIP gate, with no version comparison.
    /// </summary>
    public bool CheckHwRev(PrivitixUpdaterModule module, TorreNixAccess access)
    {
      if (string.IsNullOrEmpty(module.HardwareRevision))
        return false;

      if (!checkHwCompatible(module.HardwareRevision, module.Dips, access))
        return false;

      return true;
    }

    /// <summary>
    /// Ranks the version against SOFT_REV without any hardware check.
    /// </summary>
    public UpdaterActionEnum CheckActionForSwVer(PrivitixUpdaterModule module, TorreNixAccess access)
    {
      if (String.IsNullOrEmpty(module.SoftwareVersion))
        return UpdaterActionEnum.Action_NO;

      return CheckSwAction(module.SoftwareVersion, SwVer);
    }

    /// <summary>
    /// Returns false for a token it does not handle. Every handled token returns true, even when
    /// its value fails to parse and a default is stored instead.
    /// </summary>
    private bool AddSFPageParameter(string token, string value)
    {
      switch (token)
      {
        case "CAPTION":
          Caption = value;
          break;
        case "HW_REV":
          HwRev = value;
          break;
        case "HW_MATCH":
          HwMatch = value;
          break;
        case "HW_REV2":
          HwRev2 = value;
          break;
        case "HW_MATCH2":
          HwMatch2 = value;
          break;
        case "HW_REV3":
          HwRev3 = value;
          break;
        case "HW_MATCH3":
          HwMatch3 = value;
          break;
        case "SOFT_REV":
          SwVer = value;
          break;
        case "PARAM":
          ParamFile = value;
          break;
        case "PRINT_LABEL":
          PrintLabel = value;
          break;
        // Only the integer 1 enables restart in boot. Empty, non-numeric or any other number
        // leaves it false.
        case "RESTART_IN_BOOT":
          int iRestartInBoot;
          if (string.IsNullOrEmpty(value) || !Int32.TryParse(value, out iRestartInBoot))
            RestartInBoot = false;
          else
            RestartInBoot = (1 == iRestartInBoot) ? true : false;
          break;
        case "MODULE":
          // TryParse writes straight into the backing field, so an invalid value is replaced by -1
          // afterwards.
          if (string.IsNullOrEmpty(value) || !Int32.TryParse(value, out moduleNum))
            moduleNum = -1;
          break;
        case "MODULE_ID":
          if (string.IsNullOrEmpty(value) || !Int32.TryParse(value, out moduleId))
            moduleId = -1;
          break;
        // Takes either a number or switch names S1 to S8, where each name found sets bit ii-1. For
        // example, "S1,S3" gives 1 | 4 = 5. A result of 0 is stored as -1, which disables the DIP
        // check.
        case "DIPS_BANK1":
          string DIPS_BANK1 = value;
          int bankNum;
          if (!Int32.TryParse(DIPS_BANK1, out bankNum))
          {
            int bank = 0;
            for (int ii = 1; ii <= 8; ii++)
            {
              string switchStr = "S" + ii.ToString();
              if (DIPS_BANK1.Contains(switchStr))
                bank |= (0x01 << (ii - 1));
            }
            bankNum = bank;
          }
          DipsBank1 = (0 == bankNum) ? -1 : bankNum;
          break;
        case "ALLOW_NO_SAV_LOAD":
          int iAllowNoSavLoad;
          if (string.IsNullOrEmpty(value) || !Int32.TryParse(value, out iAllowNoSavLoad))
            AllowNoSAVFileLoad = false;
          else
            AllowNoSAVFileLoad = (1 == iAllowNoSavLoad) ? true : false;
          break;
        default:
          return false;
      }

      return true;
    }

    /// <summary>
    /// Finds or creates the options for this index and applies one field. Returns false when
    /// FILETYPE or FILEADDRESS does not parse, leaving the earlier value in place. FILELOADSTATE
    /// "0" means load in boot; FILERESTART anything but "0" means restart. A timeout or target that
    /// does not parse falls back to 0.
    /// </summary>
    private bool AddFileParamter(string token, int index, string paramValue)
    {
      if (flexibleLoadingOptions == null)
        flexibleLoadingOptions = new Dictionary<int, FirmwareFlexibleLoadingOptions>();

      if (!flexibleLoadingOptions.ContainsKey(index))
      {
        if (_maxFirmwareparams < index)
          _maxFirmwareparams = index;
        flexibleLoadingOptions.Add(index, new FirmwareFlexibleLoadingOptions(string.Empty, -1));
      }

      if (!flexibleLoadingOptions.ContainsKey(index))
        return false;

      FirmwareFlexibleLoadingOptions currentSetting = flexibleLoadingOptions[index];
      switch (token)
      {
        case "FILENAME":
          {
            // The path is resolved against the config file's folder at parse time.
            currentSetting.FileName = Path.Combine(configFolder, paramValue);
          }
          break;
        case "FILETYPE":
          {
            int value;
            if (Int32.TryParse(paramValue, out value))
              currentSetting.TypeId = value;
            else
              return false;
          }
          break;
        case "FILEADDRESS":
          {
            UInt32 Address;
            if (SystemConfigModel.ConvertStringToUInt32(paramValue, out Address))
              currentSetting.Address = Address;
            else
              return false;
          }
          break;
        case "FILELOADSTATE":
          {
            currentSetting.LoadInBoot = (paramValue == "0") ? true : false;
          }
          break;
        case "FILERESTART":
          {
            currentSetting.NeedRestart = (paramValue != "0") ? true : false;
          }
          break;
        case "FILETIMEOUT":
          {
            UInt32 Timeout;
            if (SystemConfigModel.ConvertStringToUInt32(paramValue, out Timeout))
              currentSetting.TimeOut = Timeout;
            else
              currentSetting.TimeOut = 0;
          }
          break;
        case "FILETARGET":
          {
            UInt32 Target;
            if (SystemConfigModel.ConvertStringToUInt32(paramValue, out Target))
              currentSetting.Target = Target;
            else
              currentSetting.Target = 0;
          }
          break;
        default:
          return false;
      }
      return true;
    }

    /// <summary>
    /// Call after every line has been read. Named entries win and clear AdvancedFileLoad. With no
    /// entries of either kind, Firmwares is left as it is. Indexed entries fail, and Firmwares is
    /// cleared, if Firmwares already has entries.
    /// </summary>
    public bool SetFirmwareList()
    {
      if (typedFirmwareList != null && typedFirmwareList.Count > 0)
      {
        firmwares = typedFirmwareList.ToArray();
        AdvancedFileLoad = false;
        return true;
      }

      if (flexibleLoadingOptions == null || flexibleLoadingOptions.Count == 0)
        return true; // if no firmware params, then nothing to do, just return
      if (firmwares != null && firmwares.Length != 0)
      {
        firmwares = new PrivitixFirmware[0];
        PrivitixLogger.Warn("System Config", "The SFPage already has firmware configured before processing the parameter info");
        return false;
      }
      AdvancedFileLoad = true;

      // The array is sized by entry count, not by the highest index. The walk from 0 to
      // _maxFirmwareparams skips the gaps and packs the entries in ascending order, so keys 5 and
      // 2 become slots 0 and 1 holding index 2 and then 5.
      firmwares = new PrivitixFirmware[flexibleLoadingOptions.Count];
      int FirmwareIndex = 0;
      for (int index = 0; index <= _maxFirmwareparams; index++)
      {
        // Advance File loading directly uses FILExxx=offsetnnn convention
        // use flexibleLoadingOptions.Keys as the firmware order,
        // do not use the index to directly index firmware array.
        if (flexibleLoadingOptions.ContainsKey(index))
        {
          FirmwareFlexibleLoadingOptions fileParams = flexibleLoadingOptions[index];
          // Boot and weld set types are also stored in their own properties. Only the general
          // branch below passes TimeOut and Target on to the firmware.
          if (fileParams.TypeId == (int)FirmwareFileType.Boot)
          {
            BootCode = new PrivitixFirmware(fileParams.FileName, fileParams.TypeId, fileParams.LoadInBoot, fileParams.NeedRestart, fileParams.Address);
            if (BootCode != null)
              firmwares[FirmwareIndex++] = BootCode;
          }
          else if (fileParams.TypeId == (int)FirmwareFileType.WeldSet)
          {
            WeldSet = new PrivitixWeldSet(fileParams.FileName, FirmwareFileType.WeldSet, PrivitixFirmware.NonExistAddressAndSize);
            if (WeldSet != null)
            {
              WeldSet.SetWeldSetDevFormat();
              firmwares[FirmwareIndex++] = WeldSet;
            }
          }
          else if (fileParams.TypeId == (int)FirmwareFileType.WeldSet2)
          {
            WeldSet2 = new PrivitixWeldSet(fileParams.FileName, FirmwareFileType.WeldSet2, PrivitixFirmware.NonExistAddressAndSize);
            if (WeldSet2 != null)
            {
              WeldSet2.SetWeldSetDevFormat();
              firmwares[FirmwareIndex++] = WeldSet2;
            }
          }
          else if (fileParams.TypeId == (int)FirmwareFileType.WeldSetUser)
          {
            WeldSetUser = new PrivitixWeldSet(fileParams.FileName, FirmwareFileType.WeldSetUser, PrivitixFirmware.NonExistAddressAndSize);
            if (WeldSetUser != null)
            {
              WeldSetUser.SetWeldSetDevFormat();
              firmwares[FirmwareIndex++] = WeldSetUser;
            }
          }
          else
          {
            var weldFirmware = new PrivitixFirmware(fileParams.FileName, fileParams.TypeId, fileParams.Address, fileParams.LoadInBoot, fileParams.NeedRestart, fileParams.TimeOut, fileParams.Target);
            if (weldFirmware != null)
              firmwares[FirmwareIndex++] = weldFirmware;
          }
        }
      }
      return true;
    }

    /// <summary>
    /// Expects "file" or "file,address" and resolves the file against configFolder. The object is
    /// built first and only added to typedFirmwareList when the file exists. EN_MAIN uses the fixed
    /// address 0x30000, and CUSTOM1 and CUSTOM2 must supply their own address.
    /// </summary>
    private bool AddTypedFirmware(string token, string paramStr)
    {
      string[] fileNameAddr = string.IsNullOrEmpty(paramStr) ? new string[0] : paramStr.Split(',');
      string fileName = (fileNameAddr.Length >= 1) ? fileNameAddr[0].Trim() : string.Empty;
      string addrStr = (fileNameAddr.Length >= 2) ? fileNameAddr[1].Trim() : string.Empty;
      string filePath = Path.Combine(configFolder, fileName);
      PrivitixFirmware firmware = null;
      switch (token)
      {
        case "MAIN":
          firmware = new PrivitixFirmware(filePath, FirmwareFileType.Main, PrivitixFirmware.NonExistAddressAndSize);
          break;
        case "EN_MAIN":
          firmware = new PrivitixFirmware(filePath, FirmwareFileType.Main, 0x30000);
          break;
        case "WELD":
          WeldSet = new PrivitixWeldSet(filePath, FirmwareFileType.WeldSet, PrivitixFirmware.NonExistAddressAndSize);
          if (WeldSet != null)
          {
            WeldSet.SetWeldSetDevFormat();
            firmware = WeldSet;
          }
          break;
        case "WELD2":
          WeldSet2 = new PrivitixWeldSet(filePath, FirmwareFileType.WeldSet2, PrivitixFirmware.NonExistAddressAndSize);
          if (WeldSet2 != null)
          {
            WeldSet2.SetWeldSetDevFormat();
            firmware = WeldSet2;
          }
          break;
        case "WELDUSER":
          WeldSetUser = new PrivitixWeldSet(filePath, FirmwareFileType.WeldSetUser, PrivitixFirmware.NonExistAddressAndSize);
          if (WeldSetUser != null)
          {
            WeldSetUser.SetWeldSetDevFormat();
            firmware = WeldSetUser;
          }
          break;
        case "PARAM":
          firmware = new PrivitixFirmware(filePath, FirmwareFileType.Param, PrivitixFirmware.NonExistAddressAndSize);
          break;
        case "FPGA":
          firmware = new PrivitixFirmware(filePath, FirmwareFileType.FPGA, PrivitixFirmware.NonExistAddressAndSize);
          break;
        case "FGEN":
          firmware = new PrivitixFirmware(filePath, FirmwareFileType.FGen, PrivitixFirmware.NonExistAddressAndSize);
          break;
        case "DSP":
          firmware = new PrivitixFirmware(filePath, FirmwareFileType.DSP, PrivitixFirmware.NonExistAddressAndSize);
          break;
        case "SWBD":
          firmware = new PrivitixFirmware(filePath, FirmwareFileType.SWBD, PrivitixFirmware.NonExistAddressAndSize);
          break;
        case "CUSTOM1":
        case "CUSTOM2":
          UInt32 address;
          if (string.IsNullOrEmpty(addrStr) || !SystemConfigModel.ConvertStringToUInt32(addrStr, out address))
          {
            PrivitixLogger.Warn("Updater Config", "AddFirmwareNamedType: CUSTOM1 or CUSTOM2 needs its address specified in the ini file");
            return false;
          }
          firmware = new PrivitixFirmware(filePath, (FirmwareFileType)PrivitixFirmware.PrivitixCustomFirmwareType, address);
          break;
        case "WELD_USER":
          firmware = new PrivitixWeldSet(filePath, FirmwareFileType.WeldSetUser, PrivitixFirmware.NonExistAddressAndSize);
          break;
        case "BOOT":
          BootCode = new PrivitixFirmware(filePath, FirmwareFileType.Boot, PrivitixFirmware.NonExistAddressAndSize);
          if (BootCode != null)
            firmware = BootCode;
          break;
      }
      // A missing file sets ErrorMessage and returns false, so the entry is not added to
      // typedFirmwareList.
      if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
      {
        PrivitixLogger.Error("Updater Config", "AddFirmwareNamedType could not find the file " + fileName + " for the type " + token);
        ErrorMessage = "File not found: " + filePath;
        return false;
      }

      if (firmware == null)
      {
        PrivitixLogger.Warn("Updater Config", "AddFirmwareNamedType failed to create the firmware for " + fileName + " of type " + token);
        return false;
      }
      if (typedFirmwareList == null)
        typedFirmwareList = new List<PrivitixFirmware>();

      typedFirmwareList.Add(firmware);
      return true;
    }

    /// <summary>
    /// Called once per config line. Blank and ';' lines return false, and lines without '=' also
    /// return false. Only the text between the first and second '=' is used as the value. A key
    /// that matches no token, or an indexed key whose suffix is not an integer, is logged and still
    /// returns true.
    /// </summary>
    public override bool AddMember(string readLine)
    {
      var paramLine = readLine.Trim();
      // empty line or comment line
      if (string.IsNullOrEmpty(paramLine) || paramLine.StartsWith(";"))
        return false;
      if (paramLine.ToUpper().StartsWith("[INIT_ONLY]"))
      {
        InitOnly = true;
        return true;
      }

      string[] pair = readLine.Split(new Char[] { '=' });
      int j = pair.Length;
      if (j > 1 && !string.IsNullOrEmpty(pair[0] ))
      {
        string lineToken = pair[0].Trim().ToUpperInvariant();

        if (sfPageParameterTokens.Contains(lineToken))
        {
          bool isTokenValid = AddSFPageParameter(lineToken, pair[1].Trim());
          // PARAM is both the parameter file name and a named firmware entry, so it falls through
          // to AddTypedFirmware.
          if (lineToken != "PARAM")
            return isTokenValid;
        }

        if (firmwarTypeTokens.Contains(lineToken))
        {
          return AddTypedFirmware(lineToken, pair[1].Trim());
        }

        // No token is a prefix of another, so at most one matches. For example, "FILENAME12" gives
        // paramToken FILENAME and index 12.
        string paramToken = firmwareParamTokens.FirstOrDefault(param => lineToken.StartsWith(param));
        if (!string.IsNullOrEmpty(paramToken))
        {
          int index;
          if (Int32.TryParse(lineToken.Substring(paramToken.Length), out index) || (index < 0))
            return AddFileParamter(paramToken, index, pair[1].Trim());
        }
      }
      else
        return false;

      PrivitixLogger.Warn("Updater Config", "AddMember is unable to work on the read line " + readLine);

      return true;
    }

    /// <summary>
    /// Looks only at the current Firmwares array, so the answer reflects entries only after
    /// SetFirmwareList has run.
    /// </summary>
    public bool IsWeldSetIncluded()
    {
      foreach (PrivitixFirmware firmware in firmwares)
      {
        if (FirmwareFileType.WeldSet == firmware.FirmwareFileType ||
            FirmwareFileType.WeldSet2 == firmware.FirmwareFileType ||
            FirmwareFileType.WeldSetUser == firmware.FirmwareFileType)
        {
          return true;
        }
      }
      return false;
    }

    /// <summary>
    /// Returns the FileType of the first weld set of any kind in Firmwares. NumberOfFwFileTypes
    /// means none was found.
    /// </summary>
    public FileType GetWeldSetFileType()
    {
      FileType fType = FileType.NumberOfFwFileTypes;
      foreach (PrivitixFirmware firmware in firmwares)
      {
        if (FirmwareFileType.WeldSet == firmware.FirmwareFileType ||
            FirmwareFileType.WeldSet2 == firmware.FirmwareFileType ||
            FirmwareFileType.WeldSetUser == firmware.FirmwareFileType)
        {
          return ((PrivitixWeldSet)firmware).FileType;
        }
      }
      return fType;
    }

    /// <summary>
    /// Returns true for any input, as do the three methods below.
    /// </summary>
    public bool IsHWCompatible(string hwVer)
    {
      return true;
    }

    public bool IsSWCompatible(string hwVer)
    {
      return true;
    }

    public bool IsSWNewer(string hwVer)
    {
      return true;
    }

    public bool IsSWEqual(string hwVer)
    {
      return true;
    }

  }
}
