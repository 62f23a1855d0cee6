/*
 * Wraps the LEAL ConnectView that opens the link to a welding system. Once a connection is made,
 * it hands that connection to a SystemConnectViewModel and starts a background task that asks the
 * view model to update the connection status every second. The view forwards the view model's
 * notifications, folding "LEALConnection" into "SystemConnect". Restart drops the connection and
 * Reconnect resets it in place. CloseView stops the monitor before closing and releasing the view
 * model, which the monitor loop also watches as its stop condition.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

using DraveTec;
using LEAL;

using GarroRix;
using GarroRix.WPF;

using TorreNix.UpdaterViewModels;

namespace TorreNix.UpdaterViews
{
    /// <summary>
    /// Interaction logic for SystemConnectView.xaml
    /// </summary>
    public partial class SystemConnectView : UserControl, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        public void NotifyPropertyChanged(string propertyName = "")
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        private void HandlePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Both names collapse to "SystemConnect", so listeners watch a single name for any
            // change to the link.
            if ((e.PropertyName == "SystemConnect") || (e.PropertyName == "LEALConnection"))
            {
                NotifyPropertyChanged("SystemConnect");
            }
            else
            {
                NotifyPropertyChanged(e.PropertyName);
            }
        }

        private SystemConnectViewModel systemConnectVM;
        public SystemConnectViewModel SystemConnectVM
        {
            get => systemConnectVM;
        }

        public bool Connected
        {
            get => (null != systemConnectVM) ? systemConnectVM.Connected : false;
        }

        public string SystemConnectionInfo
        {
            get
            {
                return (null != systemConnectVM) ? systemConnectVM.SystemConnectionInfo :
                    "system connection is not set up yet";
            }
        }

        public SystemConnectView(SystemConnectViewModel viewModel)
        {
            InitializeComponent();

            try
            {
                // Must run before the view model is assigned, because CreateLealConnectionView
                // sets systemConnectVM to null.
                CreateLealConnectionView();

                // If creating the ConnectView failed, the view model is never stored or subscribed
                // to, so Connected stays false and SystemConnectionInfo shows its fallback text.
                if (null != lealConnView)
                {
                    useLocalCulture = false;

                    systemConnectVM = viewModel;
                    if (null == systemConnectVM)
                    {
                        PrivitixLogger.Error("System Connect View", "Failed to creat SystemConnect ViewModel");
                        return;
                    }
                    systemConnectVM.PropertyChanged += HandlePropertyChanged;
                }
                else
                {
                    PrivitixLogger.Error("System Connect View", "Failed to create LEAL ConnectForm");
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to open Connection form", "Error");
                PrivitixLogger.Exception("System Connect View", "SystemConnectView failed at creating SystemConnectView form with exception: ", ex);
            }
        }

        private GarroRix.WPF.ConnectView lealConnView = null;
        public GarroRix.WPF.ConnectView LEALConnView
        {
            get
            {
                return lealConnView;
            }
        }

        private void CreateLealConnectionView()
        {
            useLocalCulture = false;
            systemConnectVM = null;

            try
            {
                ConnectOptions connOptions = new ConnectOptions();
                connOptions.Advanced = false;
                connOptions.ShowConfigureButton = true;
                connOptions.ShowCiscoMessage = true;
                connOptions.IsForcedUDP = false;
                connOptions.DisableAdvanced = false;
                connOptions.CallerUseLocalCulture = useLocalCulture;
                connOptions.KeepConnectionAlive = true;
                connOptions.AutoReconnect = true;

                // An exception before this assignment is caught below and leaves lealConnView
                // null, which the constructor checks.
                lealConnView = new ConnectView(connOptions);
                if (null != lealConnView)
                {
                    lealConnView.OnEndConnect += LealConnForm_OnEndConnect;
                    lealConnView.Name = "System Updater Leal Connect";
                }
            }
            catch (Exception ex)
            {
                PrivitixLogger.Exception("System Connect View", "CreateLealConnectionView failed at creating LEAL ConnectView with exception: ", ex);
            }
        }

        private void LealConnForm_OnEndConnect()
        {
            // Dispatcher.Invoke runs InitLEALConnection synchronously on the UI thread, whatever
            // thread raises OnEndConnect.
            this.Dispatcher.Invoke(new Action(InitLEALConnection));
        }

        public LEAL_Connection LEALConnection
        {
            get
            {
                return systemConnectVM?.LEALConnection;
            }
        }

        public void InitLEALConnection()
        {
            PrivitixLogger.Debug("SystemConnectView.InitLEALConnection");

            if (null != lealConnView?.ResultConnection)
            {
                systemConnectVM?.SetLEALConnection(lealConnView?.ResultConnection);

                // Starting the monitor first stops any task still running, so each new connection
                // has a single monitor.
                StartMonitoringConnectionAsync();
            }
        }

        public void Restart()
        {
            if (null != lealConnView?.ResultConnection)
            {
                // ResultConnection is cleared after disconnecting so that a later
                // InitLEALConnection won't hand the old connection over again.
                lealConnView.ResultConnection.Disconnect(false);
                lealConnView.ResultConnection = null;
            }
            if (null != systemConnectVM)
            {
                systemConnectVM.Restart();
                systemConnectVM.SetLEALConnection(null);
            }

            NotifyPropertyChanged("SystemConnect");
        }

        public void Reconnect()
        {
            // Resets the existing connection without clearing it or the view model's copy, and the
            // monitor keeps running.
            lealConnView?.ResultConnection?.ResetConnection();
            NotifyPropertyChanged("SystemConnect");
        }

        public void CloseView()
        {
            if (null != systemConnectVM)
            {
                // The monitor is stopped first, because its loop reads SystemConnectVM and only
                // ends on its own once that becomes null.
                StopMonitoringConnection();
                systemConnectVM.Close();
                systemConnectVM = null;
            }
        }

        private void StartMonitoringConnectionAsync()
        {
            PrivitixLogger.Debug("System Connect View", "StartMonitoringConnection");

            if (null != monitorConnectionTask)
            {
                StopMonitoringConnection();
            }

            monitorConnectionTokenSource = new CancellationTokenSource();
            monitorConnectionToken = monitorConnectionTokenSource.Token;
            monitorConnectionToken.ThrowIfCancellationRequested();
            var tokenSource = monitorConnectionTokenSource;
            monitorConnectionTask = Task.Run(() =>
            {
                try
                {
                    while (true)
                    {
                        // Each pass checks for a cleared view model and for cancellation, updates
                        // the status from the view model's own LEALConnection, then sleeps one
                        // second, so a stop request can take up to about a second to be noticed.
                        if (SystemConnectVM != null)
                        {
                            if (tokenSource.IsCancellationRequested)
                            {
                                break;
                            }
                            SystemConnectVM?.UpdateConnectionStatus(LEALConnection);
                            Thread.Sleep(MonitorConnectionSleepMilliseconds);
                        }
                        else
                        {
                            break;
                        }
                    }
                }
                catch (Exception e)
                {
                    PrivitixLogger.Exception("Keep Connect", "KeepConnected thread caused an exception: ", e);
                }
                finally
                {
                    // Clearing the field, or IsCompleted for a task that ended before its
                    // assignment, is how StopMonitoringConnection learns the loop has ended,
                    // including after an exception. A task that outlived the stop wait leaves a
                    // newer task's field alone.
                    if (monitorConnectionTokenSource == tokenSource)
                    {
                        monitorConnectionTask = null;
                    }
                }
            }, monitorConnectionToken);

            if (null != monitorConnectionTask)
            {
                PrivitixLogger.Info("System Connect View", "Keep Connect Monitor Task started successfully");
            }
            else
            {
                PrivitixLogger.Error("System Connect View", "Keep Connect Monitor Task failed to start");
            }
        }

        private void StopMonitoringConnection()
        {
            PrivitixLogger.Debug("System Connect View", "StopMonitoringConnection");
            if (null != monitorConnectionTask)
            {
                if (null != monitorConnectionTokenSource)
                {
                    monitorConnectionTokenSource.Cancel();
                    // Waits for up to 60 polls of 1000 ms, so a task that doesn't stop blocks the
                    // caller for about 60 seconds before the log reports failure.
                    int retry = 60;
                    while ((monitorConnectionTask?.IsCompleted == false) && (retry-- > 0))
                    {
                        Thread.Sleep(MonitorConnectionSleepMilliseconds);
                    }
                    if (monitorConnectionTask?.IsCompleted == true)
                    {
                        monitorConnectionTask = null;
                    }
                }
            }

            PrivitixLogger.Info("System Connect View", "Connection monitor task " +
                ((null == monitorConnectionTask) ? "is" : "failed to be") + " stopped");
        }

        /// <summary>
        /// Used both as the monitor loop's sleep and as StopMonitoringConnection's poll interval.
        /// </summary>
        private const int MonitorConnectionSleepMilliseconds = 1000;
        private Task monitorConnectionTask = null;
        private CancellationTokenSource monitorConnectionTokenSource = null;
        private CancellationToken monitorConnectionToken;

        bool useLocalCulture;
    }
}
