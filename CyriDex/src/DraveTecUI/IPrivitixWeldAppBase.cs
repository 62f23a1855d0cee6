using System.Windows.Controls;
using DraveTec;

namespace DraveTecUI
{
    /// <summary>
    /// An application the main window hosts (SystemUpdaterView): started with the command-line
    /// parameters, stopped when the window closes, and asked for its status, menu and release notes.
    /// </summary>
    public interface IPrivitixWeldAppBase
    {
        void Start(string[] updateParams = null);
        void Stop();
        int GetAppStatus();
        string GetAppName();
        TorreNixAccess GetAppAccess();
        string GetAppInfo();
        bool HasReleaseNote();
        void DisplayReleaseNote();
        ContextMenu BuildContextMenu();
    }
}
