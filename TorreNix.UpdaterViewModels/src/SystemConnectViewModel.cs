/*
 * Wraps a SystemConnectModel built in the constructor from the given LEAL connection and re-raises
 * its property changes under the same names for the view and for SystemUpdaterViewModel. Most
 * flags read the model through null-conditionals and become false after Close. Connected queries
 * the model on each read through CheckSystemConnected(true). SystemConnectionInfo reads
 * "Disconnected" once the model is gone. LEALConnection and UpdateConnectionStatus use the model
 * directly and need it to be open.
 */
using LEAL;
using TorreNix.UpdaterModels;
using System.ComponentModel;

namespace TorreNix.UpdaterViewModels
{
    /// <summary>
    /// Provides methods for connect/disconnect servicing requests and monitoring
    /// the connect/disconnect status.
    /// </summary>
    public class SystemConnectViewModel : DraveTec.BaseClasses.ViewModelBase
    {
        /// <summary>
        /// Handles the PropertyChanged event of the SystemConnect control. This is to re-raise an event
        /// yielded from the Model to the View.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.ComponentModel.PropertyChangedEventArgs"/> instance containing the event data.</param>
        private void HandlePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Empty or null names, meaning "all properties changed", are not forwarded.
            if (string.IsNullOrEmpty(e.PropertyName))
                return;

            // Listeners on this view model therefore see the model's own property names, such as
            // BootstrapCommand or MappingInProgress.
            RaisePropertyChanged(e.PropertyName);
        }

        /// <summary>
        /// Gets the system connection model.
        /// </summary>
        public SystemConnectModel SystemConnect { get; private set; }

        /// <summary>
        /// Gets the flag indicating the Widget module is connected.
        /// </summary>
        public bool Connected => SystemConnect?.CheckSystemConnected(true) ?? false;

        /// <summary>
        /// Gets the flag indicating mapping is in progress.
        /// </summary>
        public bool MappingInProgress => SystemConnect?.MappingInProgress ?? false;

        /// <summary>
        /// Gets the flag indicating the active bus drop is being reset.
        /// </summary>
        public bool ResetInProgress => SystemConnect?.ResetInProgress ?? false;

        /// <summary>
        /// Gets the flag indicating the system module(s) bootstrap command was set.
        /// </summary>
        public bool BootstrapCommand => SystemConnect?.BootstrapCommand ?? false;

        /// <summary>
        /// Gets the flag indicating the Widget module connection is open.
        /// </summary>
        public bool LEALConnected => SystemConnect?.LEALConnected ?? false;

        /// <summary>
        /// Gets the value of the connect status.
        /// </summary>
        public string SystemConnectionInfo => SystemConnect != null ? SystemConnect.ConnectionStatus : "Disconnected";

        /// <summary>
        /// Close the view.
        /// </summary>
        public void Close()
        { 
            // The model is closed first and its reference cleared after, so later reads fall back
            // to false or "Disconnected".
            if (SystemConnect != null)
            {
                SystemConnect.Close();
                SystemConnect = null;
            }
        }

        /// <summary>
        /// Restarts this instance.
        /// </summary>
        public void Restart()
        { 
            // Does nothing once Close has run.
            SystemConnect?.Restart();
        }

        /// <summary>
        /// Gets the LEAL connection object.
        /// </summary>
        public LEAL_Connection LEALConnection { get { return SystemConnect.LEALConnection; } }

        /// <summary>
        /// Sets the LEAL connection object.
        /// </summary>
        /// <param name="connection"></param>
        public void SetLEALConnection(LEAL_Connection connection)
        {
            // The debug line is written before the null check, so it also appears when the model
            // is already closed.
            DraveTec.PrivitixLogger.Debug("SystemConnectViewModel.SetLEALConnection");
            if (SystemConnect != null)
            {
                // The serial flag comes from the runtime type of the connection: it is true for a
                // LEAL_SerialConnection or a derived type, and false for any other type or for
                // null.
                SystemConnect.IsSerialConnection = connection is LEALSerial.LEAL_SerialConnection;
                SystemConnect.SetLEALConnection(connection);
            }
        }

        /// <summary>
        /// Updates the LEAL connection status.
        /// </summary>
        /// <param name="connection">The connection object.</param>
        public void UpdateConnectionStatus(LEAL_Connection connection)
        {
            // There is no null check, so this throws after Close.
            SystemConnect.UpdateConnectionStatus(connection);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SystemConnectViewModel"/> class.
        /// </summary>
        public SystemConnectViewModel(LEAL_Connection lealConnect, bool autoProcess = false)
        {
            // The second constructor argument is always false, and autoProcess is passed through
            // with a default of false.
            SystemConnect = new SystemConnectModel(lealConnect, false, autoProcess);
            SystemConnect.PropertyChanged += HandlePropertyChanged;
        }

        /// <summary>
        /// Finalizes an instance of the <see cref="SystemConnectViewModel"/> class.
        /// </summary>
        ~SystemConnectViewModel()
        {
            // The finalizer only drops the reference and never calls the model's Close, so the
            // model is closed only through an explicit Close call.
            if (SystemConnect != null)
            {
                SystemConnect = null;
            }
        }
    }
}
