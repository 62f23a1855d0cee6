/*
 * Hosts a single updater view in the main window, chosen from the process name and arguments. The
 * constructor derives the display name, name list and title. StartMainWindow shows the window
 * modally, and after the first render the factory builds the view with an access level picked by
 * name and docks it. Whenever a view is stopped, on close, on quit or on a switch of name, its
 * status is saved in UpdateStatus, which the caller uses as the exit code.
 */
using CyriDex;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using TorreNix.Properties;
using DraveTec;
using DraveTecUI;
using System.Windows.Threading;
using TorreNix.UpdaterViews;
using System.Data;
using System.Windows.Media.Animation;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Remoting;

namespace TorreNix
{
    /// <summary>
    /// Main Application window
    /// </summary>
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        #region Properties and variables
        /// <summary>
        /// Exit code for the caller; it stays 0 if no view was ever stopped.
        /// </summary>
        public int UpdateStatus { get; private set; }

        // dot net binding variable for PropertyChanged
        /// <summary>Property change notification.</summary>
        public event PropertyChangedEventHandler PropertyChanged;
        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        private static Dictionary<string, string> ApplicationDefaultParameters = new Dictionary<string, string>()
        {
            {"ApplicationCategory",  "Zalberix Electric" },
            {"ApplicationNameList",  "LealGos, System Update, LealGos Super"},
            {"ApplicationCopyright", "Copyright © Zalberix Electric 2008-2024" }
        };

        private string[] applicationNameList;
        private string applicationCategory;
        private string applicationName;
        private string[] applicationParams;

        /// <summary>
        /// The running view, or null; every command checks it before use.
        /// </summary>
        private IPrivitixWeldAppBase application;
        //--------------------------------------------------------

        public string[] ApplicationNameList
        {
            get => this.applicationNameList;
        }

        // Binding Application Name
        public string ApplicationName
        {
            get => this.applicationName;
            // A different non-empty name asks for confirmation if a view is running, then stops
            // that view, stores the name, builds and starts the new view with no arguments and
            // notifies bindings. A declined prompt, an equal name or an empty value changes
            // nothing.
            set
            {
                if (applicationName != value)
                {
                    if (!string.IsNullOrEmpty(value))
                    {
                        if (application != null)
                        {
                            if (!TorreNixControls.PopupYesNo("Start Application",
                                $"The application {this.applicationName} is currently running. Do you want to stop it and start {value}?"))
                            {
                                return;
                            }
                            // This clears applicationName, so the new name has to be assigned
                            // afterwards.
                            StopApplication();
                        }
                        applicationName = value;

                        if (!string.IsNullOrEmpty(applicationName))
                        {
                            CreateApplication();

                            application?.Start(null);
                        }

                        NotifyPropertyChanged();
                    }

                }
            }
        }
        
        public string AppsInfo
        {
            get
            {
                StringBuilder appInfo = new StringBuilder(this.applicationCategory + " " + (string.IsNullOrEmpty(this.applicationName) ? "Applications" : this.applicationName));
                var n = typeof(MainWindow).Assembly.GetName();                   // name and version
                appInfo.Append($" ({n.Version} )");

                appInfo.Append(Environment.NewLine + Environment.NewLine);

                var myAssembly = Assembly.GetExecutingAssembly();
                object[] attributes = myAssembly.GetCustomAttributes(typeof(AssemblyCopyrightAttribute), false);
                string copyright = ((AssemblyCopyrightAttribute)attributes[0]).Copyright;
                appInfo.Append((!string.IsNullOrEmpty(copyright)) ? copyright : ApplicationDefaultParameters["ApplicationCopyright"]);
                return appInfo.ToString();

            }
        }

        /// <summary>
        /// Returns an empty string when no view is running.
        /// </summary>
        public string GetAppInfo()
        {
            if (application == null)
            {
                return string.Empty;
            }
            return application.GetAppInfo();
        }


        /// <summary>
        /// True only when CreateMainWindow left more than one name in the list.
        /// </summary>
        public bool ShowApplicationList
        {
            get
            {
                return (applicationNameList != null && applicationNameList.Length > 1);
            }
        }
        #endregion Properties and variables

        //==========================================================================  
        #region Constructors 
        public MainWindow()
        {
            InitializeComponent();               // Loads the Xaml
            var vstrAppName = AppDomain.CurrentDomain.FriendlyName.Split('.')[0];
            CreateMainWindow(vstrAppName);
        }

        public MainWindow(string appName, string[] appParams)
        {
            InitializeComponent();               // Loads the Xaml
            CreateMainWindow(appName, appParams);
        }
        #endregion Constructors, Destructor

        //==========================================================================  
        #region Public Methods

        private void CreateMainWindow(string appName, string[] appParams = null)
        {
            // An empty name leaves the window with no title, data context or close handler.
            if (string.IsNullOrEmpty(appName))
            {
                MessageBox.Show("The application cannot create a window for empty name, STOP!", "Start failed");
                return;
            }
            this.SetApplicationName(appName);

            StringBuilder argsStr = new StringBuilder();
            // The joined arguments, each after a space and with empty ones skipped, only feed the
            // startup log line.
            if (appParams != null && appParams.Length > 0)
            {
                foreach (var arg in appParams)
                {
                    if(!string.IsNullOrEmpty(arg))
                    {
                        argsStr.Append($" {arg}");
                    }
                }
            }
            PrivitixLogger.Info("Zalberix WeldApps", $"Starting Zalberix Welding System Application: {appName}{argsStr}");

            this.applicationCategory = ApplicationDefaultParameters["ApplicationCategory"];

            var naps = ApplicationDefaultParameters["ApplicationNameList"];
            // Only the name "torrenix", ignoring case, keeps the full default list; any other name
            // becomes a one-entry list of itself unless it contains commas.
            naps = appName.ToLower().Equals("torrenix") ? ApplicationDefaultParameters["ApplicationNameList"] : appName;
            this.applicationNameList = naps.Split(',');

            // Narrows the list to the entry equal to appName once spaces and case are ignored,
            // which also covers the leading spaces that Split leaves on default entries.
            foreach (var s in this.applicationNameList)
            {
                if (s.Replace(" ", string.Empty).ToUpper() == appName.ToUpper())
                {
                    this.applicationNameList = new string[] { s };
                    break;
                }
            }

            // With the default three entries nothing matches, so applicationName keeps the process
            // name, which the factory maps to no view, and ShowApplicationList is true.
            if (appName.ToLower().Equals("torrenix") && this.applicationNameList.Length == 1)
            {
                this.applicationName = this.applicationNameList[0];
            }

            this.applicationParams = appParams;

            if (this.applicationNameList == null || this.applicationNameList.Length == 0)
            {
                MessageBox.Show("The application " + appName + " is not supported, STOP!", "Start failed");
                return;
            }

            // E.g. process name "SystemUpdate" becomes "System Update" in SetApplicationName,
            // giving the category followed by that name as the title.
            this.Title = this.applicationCategory
                + " " + (string.IsNullOrEmpty(this.applicationName) ? "Applications" : this.applicationName);

            this.DataContext = this;

            this.Closing += ClosingApplication;
        }

        private void SetApplicationName(string appName)
        {
            // The two known process names get display forms with spaces or a suffix; other names
            // pass through, and the factory strips spaces again when matching.
            switch (appName)
            {
                case "SystemUpdate":
                    this.applicationName = "System Update";
                    break;
                case "LealGosSuper":
                    this.applicationName = "LealGos (SuperUser)";
                    break;
                default:
                    this.applicationName = appName;
                    break;
            }
        }

        /// <summary>
        /// Returns UpdateStatus after the modal window closes; with no application name nothing is
        /// shown. An exception is shown in a message that times out in auto mode rather than
        /// staying up, and it sets ERR_ExecuteFailed.
        /// </summary>
        public int StartMainWindow()
        {
            try
            {
                if (!string.IsNullOrEmpty(this.applicationName))
                {
                    // Creating the view after the first render means the dock panel's ActualWidth
                    // has been laid out when it is passed to the factory.
                    ContentRendered += TryStartApplication;
                    Activate();
                    ShowDialog();
                }
            }
            catch (Exception e)
            {
                TorreNixControls.PopupMessage("Application Exception", $"Main Window Exception: {e.Message}", this.IsAutoRunMode() ? DefaultTime.Warning : DefaultTime.Permanent);
                UpdateStatus = (int)UpdaterStatus.ERR_ExecuteFailed;
            }

            return UpdateStatus;
        }

        /// <summary>
        /// Creates a view only when none exists, and passes it the command-line arguments.
        /// </summary>
        private void TryStartApplication(object sender, EventArgs e)
        {
            if (this.application == null && !string.IsNullOrEmpty(applicationName))
            {
                this.CreateApplication();
                if (this.application != null)
                {
                    this.application.Start(this.applicationParams);
                };
            }
        }

        private bool IsAutoRunMode()
        {
            // Matches -AUTO or /AUTO ignoring case; null arguments give false through the
            // comparison with true.
            return this.applicationParams?.Any(s => s.ToLower().Equals("-AUTO".ToLower()) || s.ToLower().Equals("/AUTO".ToLower())) == true;
        }

        private void ClosingApplication(object sender, CancelEventArgs e)
        {
            // Stopping here saves the view's status however the window is closed.
            ClosingDown();
        }

        private void ClosingDown()
        {
            StopApplication();
            return;
        }

        public void QuitCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }
        public void QuitCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            var popupMessage = $"Quitting {this.applicationName} will terminate the currently running process.\nAre you sure you want to quit?";
            if (TorreNixControls.PopupYesNo("Please Confirm", popupMessage))
            {
                // Stopping before Close keeps the status; the Closing handler then finds no view
                // and only clears the already empty name.
                ClosingDown();

                Close();
            }
        }

        public void AboutCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }
        public void AboutCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(this.applicationName) || this.application == null)
            {
                TorreNixControls.PopupMessage("About", this.AppsInfo);
            }
            else
            {
                TorreNixControls.PopupMessage("About", this.application.GetAppInfo());
            }
        }

        public void ReleaseNoteCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Enabled only while a running view reports a release note.
            e.CanExecute = this.application != null && this.application.HasReleaseNote();
        }
        public void ReleaseNoteCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            if (this.application != null && this.application.HasReleaseNote())
            {
                this.application.DisplayReleaseNote();
            }
            else
            {
                TorreNixControls.PopupMessage("Warning", "The system has no release note to display");
            }
        }

        class ApplicationFactory
        {
            /// <summary>
            /// Matches the name with spaces removed and upper-cased, e.g. "System Update" becomes
            /// "SYSTEMUPDATE" and gets Limited access; the other single name gets Factory and both
            /// superuser forms get Full. Unknown or empty names give null; on success the logger is
            /// renamed to the name without spaces.
            /// </summary>
            public static IPrivitixWeldAppBase CreatePrivitixApp(string appName, double childPanelWidth)
            {
                IPrivitixWeldAppBase privitixApplication = null;
                if (string.IsNullOrEmpty(appName))
                {
                    return null;
                }

                switch (appName.Replace(" ", string.Empty).ToUpper())
                {
                    case "SYSTEMUPDATE":
                        privitixApplication = new SystemUpdaterView(appName, TorreNixAccess.Limited, childPanelWidth);
                        break;
                    case "LEALGOS":
                        privitixApplication = new SystemUpdaterView(appName, TorreNixAccess.Factory, childPanelWidth);
                        break;
                    case "LEALGOS(SUPERUSER)":
                    case "LEALGOSSUPER":
                        privitixApplication = new SystemUpdaterView(appName, TorreNixAccess.Full, childPanelWidth);
                        break;
                }
                if(privitixApplication != null)
                {
                    PrivitixLogger.Info("Zalberix WeldApps", $"Created System Updater: {privitixApplication.GetAppName()} with access level {privitixApplication.GetAppAccess()}");
                    PrivitixLogger.SetAppName(appName.Replace(" ", string.Empty), false);
                }
                return privitixApplication;
            }
        }

        /// <summary>
        /// Stops any running view, empties the dock panel, then lets the new view supply the
        /// context menu and docks it. A view that is not a UserControl throws
        /// InvalidOperationException. With an empty name only a message is shown.
        /// </summary>
        public void CreateApplication()
        {
            if (string.IsNullOrEmpty(applicationName))
            {
                TorreNixControls.PopupMessage("Start Application", "Another application is currently running. Please exit the running application and start again");
                return;
            }

            if (application != null)
            {
                this.StopApplication();
            }

            if(this.DockPanelApplication?.Children != null && 0 < this.DockPanelApplication.Children.Count)
            {
                this.DockPanelApplication.Children.Clear();
            }

            this.application = ApplicationFactory.CreatePrivitixApp(this.applicationName, this.DockPanelApplication.ActualWidth);

            if (this.application != null)
            {
                this.DockPanelMain.ContextMenu = this.application.BuildContextMenu();   // load menu
                this.DockPanelApplication.Children.Add(this.application as UserControl ?? throw new InvalidOperationException());
                PrivitixLogger.Info("Zalberix WeldApps", this.GetAppInfo());
            }
        }

        /// <summary>
        /// Reads the view's status into UpdateStatus before stopping it, then drops the view and
        /// clears the name; with no view only the name is cleared.
        /// </summary>
        private void StopApplication()
        {
            if (application != null)
            {
                PrivitixLogger.Info("Zalberix WeldApps", "Stop and close the application: " + applicationName);
                // Set class return status
                UpdateStatus = application.GetAppStatus();       // sets the return to the app status;
                PrivitixLogger.Info("Zalberix WeldApps", $"Status: {UpdateStatus}");
                application.Stop();
                application = null;
            }
            applicationName = string.Empty;
            return;
        }
        #endregion Public Methods

    }

    /// <summary>
    /// Routed commands for the window's handlers; each takes its display text and command name.
    /// </summary>
    public static class MainWindowCommand
    {
        public static readonly RoutedUICommand QuitAppMain = new RoutedUICommand("Quit", "Quit", typeof(MainWindowCommand));

        public static readonly RoutedUICommand AboutAppMain = new RoutedUICommand("About", "About", typeof(MainWindowCommand));

        public static readonly RoutedUICommand ReleaseNote = new RoutedUICommand("Release Note", "Release Note", typeof(MainWindowCommand));

    }
}
