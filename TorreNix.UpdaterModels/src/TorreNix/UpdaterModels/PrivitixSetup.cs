using System;


namespace TorreNix.UpdaterModels
{
  [Serializable]
  public class PrivitixSetup : PrivitixConfigBase
  {
    private string _updaterRev;
    private string _updaterKey;
    private string _updaterDate;
    private string _updaterTitle;
    private int _sfPages;
    private bool _skipShutdown;
    private bool _noWarning;
    private int _sfRetries;
    private int _restartDelay;
    private bool _multipleHw;
    
    public string UpdaterRevision => _updaterRev;

    public string UpdaterKey => _updaterKey;

    public string UpdaterDate => _updaterDate;

    public string UpdaterTitle => _updaterTitle;

    public int SfPages => _sfPages;

    public bool SkipShutdown => _skipShutdown;

    public int SfRetries => _sfRetries;

    public int RestartDelay => _restartDelay;

    public bool MultipleHw => _multipleHw;

    /// <summary>
    /// Sets the defaults that stay in force for any key that never appears in the input; retries
    /// start at 3, all other numbers at 0, flags off and strings empty.
    /// </summary>
    public PrivitixSetup()
    {
      _updaterRev = string.Empty;
      _updaterKey = string.Empty;
      _updaterDate = string.Empty;
      _updaterTitle = string.Empty;
      _sfPages = 0;
      _skipShutdown = false;
      _noWarning = false;
      _sfRetries = 3;
      _restartDelay = 0;
      _multipleHw = false;
    }

    /// <summary>
    /// Parses one "KEY=value" line into the matching field, returning false only for blank, ";"
    /// comment or "="-less lines; readLine must not be null, since it is trimmed before any check.
    /// </summary>
    public override bool AddMember(string readLine)
    {
      var line = readLine.Trim();
      if (string.IsNullOrEmpty(line)
      || line.StartsWith(";"))
      {
        return false;
      }

      // Only the first two pieces are read, so anything after a second "=" is dropped.
      var split = line.Split('=');
      if (2 > split.Length)
      {
        return false;
      }

      // Keys match case-insensitively, and a repeated key overwrites the earlier value, so the
      // last line wins; an unknown key changes nothing but still returns true.
      switch (split[0].Trim().ToUpperInvariant())
      {
        case "REV":
          _updaterRev = split[1].Trim();
          break;

        case "KEY":
          _updaterKey = split[1].Trim();
          break;

        case "DATE":
          _updaterDate = split[1].Trim();
          break;

        case "TITLE":
          _updaterTitle = split[1].Trim();
          break;

        case "SFPAGES":
          // A failed TryParse writes 0 into the field, so each numeric case resets its own
          // fallback explicitly.
          if (!Int32.TryParse(split[1].Trim(), out _sfPages))
          {
            _sfPages = 0;
          }
          break;

        case "SKIPSHUTDOWN":
          if (Int32.TryParse(split[1].Trim(), out var skipshutdown))
          {
            // A flag is set only by the exact value 1, so "2" or "yes" leaves it false.
            _skipShutdown = (1 == skipshutdown);
          }
          else
          {
            _skipShutdown = false;
          }
          break;

        case "NO_WARNINGS":
          if (Int32.TryParse(split[1].Trim(), out var noWarning))
          {
            _noWarning = (1 == noWarning);
          }
          else
          {
            _noWarning = false;
          }
          break;

        case "SF_RETRIES":
          // A bad retry count restores the constructor default of 3 rather than keeping the 0 that
          // TryParse wrote.
          if (!Int32.TryParse(split[1].Trim(), out _sfRetries))
          {
            _sfRetries = 3;
          }
          break;

        case "RESTART_DELAY":
          if (!Int32.TryParse(split[1].Trim(), out _restartDelay))
          {
            _restartDelay = 0;
          }
          break;

        case "MULTIPLE_HW":
          if (Int32.TryParse(split[1].Trim(), out var multipleHw))
          {
            _multipleHw = (1 == multipleHw);
          }
          else
          {
            _multipleHw = false;
          }
          break;
      }
      // The line counts as consumed whether or not its key matched a case.
      return true;
    }
  }
}
