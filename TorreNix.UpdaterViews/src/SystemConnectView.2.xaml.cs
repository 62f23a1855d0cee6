using LEAL;
using GarroRix.WPF;
using TorreNix.UpdaterModels;
using TorreNix.UpdaterViewModels; 
using DraveTec;
using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace TorreNix.UpdaterViews
{

    /// <summary>
    /// Interaction logic for SystemConnectView.xaml
    /// </summary>
    public partial class SystemConnectView : UserControl, INotifyPropertyChanged
    {
        #region UserControl Interface Properties and Methods
        /// <summary>
        /// Handle on the ViewModel handling System Connection functionality
        /// </summary>
        private SystemConnectViewModel systemConnectVM;
        private bool useLocalCulture;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Notify attached ViewModel when a event property is changed
        /// </summary>
        /// <param name="propertyName"></param>
        public void NotifyPropertyChanged(string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Translate the LEALConnController's PropertyChanged into SystemConnectView's PropertyChanged,
        /// when it's SystemController, the notify will be for LEALConnection
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void HandlePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "SystemConnect"
                || e.PropertyName == "LEALConnection")
            {
                NotifyPropertyChanged(nameof(SystemConnect));
            }
            else
                NotifyPropertyChanged(e.PropertyName);
        }

        /// <summary>
        /// Public property mirrors Connection information in SystemConnectModel
        /// </summary>
        public SystemConnectViewModel SystemConnectVM
        {
            get { return this.systemConnectVM; }
        }

        public SystemConnectModel SystemConnect
        {
            get { return this.systemConnectVM?.SystemConnect; }
        }

        /// <summary>
        /// Public property mirrors Connection status flag, True if connection established
        /// </summary>
        public bool Connected => systemConnectVM?.Connected ?? false;

        public string SystemConnectionInfo
        {
            get
            {
                return (this.systemConnectVM != null) ?
                    this.systemConnectVM.SystemConnectionInfo : "system connection is not set up yet";
            }
        }
        #endregion

        #region Leal Connection Variables
        /// <summary>
        /// Public property to return the LEALConnectView, used by this view's UpdaterForm
        /// </summary>
        public ConnectView LEALConnView => this.lealConnView;

        /// <summary>
        /// Public property to return a reference to the resultant leal form connection
        /// </summary>
        public LEAL.LEAL_Connection LEALConnection => this.systemConnectVM?.LEALConnection;

        private ConnectView lealConnView;

        /// <summary>
        /// SystemConnectView to manage/control system connect view
        /// </summary>
        /// <param name="autoProcess"></param>
        public SystemConnectView(bool autoProcess = false)
        {
            InitializeComponent();

            try
            {
                this.CreateLealConnectionView();

                if (this.lealConnView != null)
                {
                    useLocalCulture = false;

                    this.systemConnectVM = new SystemConnectViewModel(null, autoProcess);
                    if (this.systemConnectVM == null)
                    {
                        PrivitixLogger.Error("System Connect View", "Failed to creat SystemConnect ViewModel");
                        return;
                    }

                    // Listen to ViewModel property changes and re-publish, by NotifyPropertyChanged events in the SystemConnectView
                    this.systemConnectVM.PropertyChanged += this.HandlePropertyChanged;
                }
                else
                {
                    PrivitixLogger.Error("System Connect View", "Failed to create LEAL ConnectForm");
                }

            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to open Connection form", "Error");
                PrivitixLogger.Exception("System Connect View",
                    "SystemConnectView failed at creating SystemConnectView form with exception: ", ex);
            }

        }

        /// <summary>
        /// ConnectView.xaml is prepared and initialized in repsonse to OnEndConnect event from ConnectView.
        /// </summary>
        private void CreateLealConnectionView()
        {
            useLocalCulture = false;
            this.systemConnectVM = null;

            try
            {
                // The supplied true or false dont matter, they are always inverted logically by initializeconnection
                lealConnView = (this.useLocalCulture)
                    ? new ConnectView(false, true)
                    : new ConnectView(false, true, true, false, false, false);

                if (lealConnView != null)
                {
                    lealConnView.OnEndConnect += LealConnForm_OnEndConnect;
                    lealConnView.Name = "System Updater Leal Connect";
                }
            }
            catch (Exception ex)
            {
                PrivitixLogger.Exception("System Connect View",
                    "SystemConnectView failed at creating LEAL ConnectView with exception: ", ex);
            }
        }

        /// <summary>
        /// Handler of ConnectForm EndConnect event, dispatch to initialize the UI
        /// </summary>
        private void LealConnForm_OnEndConnect()
        {
            this.Dispatcher.Invoke(this.InitLEALConnection);
        }

        #endregion

        #region UI Event Handlers

        /// <summary>
        /// Initialize the system connection, caller of this function will check systemConnectVM.Connected property
        /// </summary>
        public void InitLEALConnection()
        {
            PrivitixLogger.Debug("SystemConnectView.InitLEALConnection");
            if (this.lealConnView?.ResultConnection != null) 
            {
                this.systemConnectVM?.SetLEALConnection(this.lealConnView?.ResultConnection);

                this.StartMonitoringConnectionAsync();
            }
        }

        /// <summary>
        /// Restart the program, close connection, stop process, flush error log and clear error banner
        /// Issue Restart process request to RestartController: restart updater window after done system connection view
        /// </summary>
        public void Restart()
        {
            if (this.lealConnView?.ResultConnection != null)
            {
                this.lealConnView.ResultConnection.Disconnect();
                this.lealConnView.ResultConnection = null;
            }
            if (this.systemConnectVM != null)
            {
                this.systemConnectVM.Restart();
                this.systemConnectVM.SetLEALConnection(null);
            }

            this.NotifyPropertyChanged(nameof(SystemConnect));
        }

        /// <summary>
        /// Close the connection and open the connection dialog
        /// </summary>
        public void Reconnect()
        {
            // close current connection
            this.lealConnView?.ResultConnection?.ResetConnection();

            NotifyPropertyChanged(nameof(SystemConnect));
        }

        #endregion

        #region System Monitor Task

        /// <summary>
        /// Make the UI method togglewindow to actual initialize the view, as opposed to constructor
        /// for separate WPF window, which has no access to WPF services for initialization
        /// </summary>
        public void PrepareView()
        {
        }

        /// <summary>
        /// Close the ViewModel for final system clean up
        /// </summary>
        public void CloseView()
        {
            if (this.systemConnectVM != null)
            {
                StopKeepConnectedTask();

                this.systemConnectVM.Close();
                this.systemConnectVM = null;
            }
        }

        private Task keepConnectedTask;
        private CancellationTokenSource keepConnectedTokenSource;
        private CancellationToken keepConnectedToken;
        private const int KeepConnectedSleepTime = 1000;

        /// <summary>
        /// Start a task to monitoring the connection until it's broken or system window is closing
        /// </summary>
        /// <returns>Task</returns>
        public Task StartMonitoringConnectionAsync()
        {
            PrivitixLogger.Debug("System Connect View", "StartMonitoringConnection");
            if (keepConnectedTask != null)
            {
                // close any running previous task
                StopKeepConnectedTask();
            }

            // create cancellation token
            keepConnectedTokenSource = new CancellationTokenSource();
            keepConnectedToken = keepConnectedTokenSource.Token;
            keepConnectedToken.ThrowIfCancellationRequested();

            // call async method to keep "connection" active
            var tokenSource = keepConnectedTokenSource;
            keepConnectedTask = Task.Run(() =>
            {
                try
                {
                    // permanent loop to keep connection updated
                    while (true)
                    {
                        if (tokenSource.IsCancellationRequested || this.SystemConnectVM == null)
                        {
                            break; // break while
                        }

                        // act on the system connection object
                        this.SystemConnect?.UpdateConnectionStatus(this.LEALConnection);

                        // check for connectivity every 1000 milliseconds 
                        Thread.Sleep(KeepConnectedSleepTime);
                    }
                }
                catch (Exception ex)
                {
                    PrivitixLogger.Exception("Keep Connect", "KeepConnected thread caused an exception: ", ex);
                }
                finally
                {
                    if (keepConnectedTokenSource == tokenSource)
                    {
                        keepConnectedTask = null;
                    }
                }
            }, keepConnectedToken);

            if (keepConnectedTask != null)
            {
                PrivitixLogger.Info("System Connect View", "Keep Connect Monitor Task started successfully");
            }
            else
            {
                PrivitixLogger.Error("System Connect View", "Keep Connect Monitor Task failed to start");
            }

            return keepConnectedTask;
        }

        /// <summary>
        /// Connection monitor task will only be stoped once cancellation is requested and loop is broken
        /// </summary>
        /// <returns>True if stopped, else False</returns>
        public bool StopKeepConnectedTask()
        {
            PrivitixLogger.Debug("System Connect View", "StopKeepConnectedTask");
            if (keepConnectedTask != null && keepConnectedTokenSource != null)
            {
                // Use the cancellation token to formalize the cancellation request
                keepConnectedTokenSource.Cancel();

                // Wait until task is done
                int i = 60;
                while (keepConnectedTask?.IsCompleted == false && i-- > 0)
                {
                    Thread.Sleep(KeepConnectedSleepTime);
                }

                if (keepConnectedTask?.IsCompleted == true)
                {
                    keepConnectedTask = null;
                }
            }

            PrivitixLogger.Info("Keep Connected", $"Connection view monitor task {(keepConnectedTask == null ? "is" : "failed to be")} stopped");
            return (keepConnectedTask == null);
        }
        #endregion
    }
}
