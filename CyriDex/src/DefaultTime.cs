namespace CyriDex
{
    /// <summary>
    /// Seconds a popup stays open (TorreNixControls.PopupMessage closeInSeconds):
    /// a warning closes by itself, a permanent popup waits for the user.
    /// </summary>
    public static class DefaultTime
    {
        public const int Permanent = 0;
        public const int Warning = 10;
    }
}
