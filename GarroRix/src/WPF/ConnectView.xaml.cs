/*
 * Code-behind for a WPF connection panel that lets the user choose a discovered machine and
 * connect to it through a ConnectViewModel. The main constructor builds and initializes the view
 * model, hooks its ConnectComplete event, sets it as DataContext, optionally localizes labels and
 * starts an unawaited refresh of adapters and machines. Routed command handlers enable or disable
 * Connect, Stop, RefreshList and Config from the view model's ConnectInProgress flag. Connecting
 * sets a wait cursor and raises OnBeginConnect. ConnectComplete restores the cursor, shows any
 * error and raises OnEndConnect. A successful connection receives this view's message boxes and
 * port picker as its prompt callbacks.
 */
#region

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using LEAL;
using Binding = System.Windows.Data.Binding;
using BindingMode = System.Windows.Data.BindingMode;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using ComboBox = System.Windows.Controls.ComboBox;
using Cursors = System.Windows.Input.Cursors;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using ListBox = System.Windows.Controls.ListBox;
using ListView = System.Windows.Controls.ListView;
using RadioButton = System.Windows.Controls.RadioButton;
using SystemColors = System.Windows.SystemColors;
using TextBox = System.Windows.Controls.TextBox;
using UserControl = System.Windows.Controls.UserControl;
using MessageBox = System.Windows.MessageBox;

#endregion

namespace GarroRix.WPF;

/// <summary>
///     Interaction logic for ConnectView.xaml
/// </summary>
public partial class ConnectView
{
    /// <summary>
    /// Parameterless callback type shared by OnBeginConnect and OnEndConnect.
    /// </summary>
    public delegate void ConnectionStateHandler();

    /// <summary>
    /// Created once in the main constructor and also used as DataContext, so XAML bindings and
    /// these handlers work on the same instance.
    /// </summary>
    private ConnectViewModel ViewModel;
    private readonly bool isForcedUDP;
    private readonly bool disableAdvanced;
    private readonly bool showCiscoMsg;
    /// <summary>
    /// Set the first time RefreshMachineList reaches the Cisco check, so that check runs at most
    /// once per view even when the list is refreshed again.
    /// </summary>
    private bool displayedCiscoMsg;
    /// <summary>
    /// Name of the assembly that defines the main window's type, used as the caption of prompts.
    /// </summary>
    private string appName;

    /// <summary>
    /// Raised only after ConnectToMachine returns without throwing.
    /// </summary>
    public event ConnectionStateHandler OnBeginConnect;
    /// <summary>
    /// Raised on whatever thread ConnectComplete fires on; the handler marshals only its UI work
    /// through the Dispatcher.
    /// </summary>
    public event ConnectionStateHandler OnEndConnect;

    /// <summary>
    /// Defaults to no advanced columns and no configure button; the chained constructor still
    /// enables the Cisco message.
    /// </summary>
    public ConnectView() : this(false, false)
    {
    }

    public ConnectView(bool advanced, bool showConfigureButton)
        : this(advanced,
            showConfigureButton,
            true)
    {
    }

    /// <summary>
    /// The option flags pass through the chained constructor, so the machine-list refresh has
    /// already started before the two settings below are applied.
    /// </summary>
    public ConnectView(ConnectOptions options) : this(options.Advanced,
        options.ShowConfigureButton,
        options.ShowCiscoMessage,
        options.IsForcedUDP,
        options.DisableAdvanced,
        options.CallerUseLocalCulture)
    {
        ViewModel.KeepConnectionAlive = options.KeepConnectionAlive;
        ViewModel.AutoReconnect = options.AutoReconnect;
    }

    public ConnectView(bool advanced, bool showConfigureButton, bool showCiscoMsg, bool isForcedUDP = false,
        bool disableAdvanced = false, bool callerUseLocalCulture = true)
    {
        // The view model exists, is initialized and is the DataContext before InitializeComponent,
        // so bindings created from XAML find it from the start.
        ViewModel = new ConnectViewModel();
        ViewModel.Initialize(isForcedUDP, showConfigureButton);
        ViewModel.ConnectComplete += ViewModel_ConnectComplete;
        DataContext = ViewModel;

        // Must run before any named element below (tabs, buttons, grid columns) is touched.
        InitializeComponent();

        // store passed-in connection flags
        this.showCiscoMsg = showCiscoMsg;
        this.isForcedUDP = isForcedUDP;
        this.disableAdvanced = disableAdvanced;

        // Requires Application.Current.MainWindow to be set when this view is constructed.
        appName = Application.Current.MainWindow.GetType().Assembly.GetName().Name;

        // Localize the UI display strings if possible, but override by callerUseLocalCulture param
        if (callerUseLocalCulture && Localizer.UseLocalCulture)
        {
            // Labels are replaced only when both the caller and Localizer allow local culture;
            // otherwise the XAML text stays.
            ConnectTab.Header = Localizer.GetLocalizedUIString("cnx_tabConnect");
            AdvancedTab.Header = Localizer.GetLocalizedUIString("cnx_tabAdvanced");
            rbSerial.Content = Localizer.GetLocalizedUIString("cnx_rbSerial");
            rbBluetooth.Content = Localizer.GetLocalizedUIString("cnx_Bluetooth");
            rbEthernet.Content = Localizer.GetLocalizedUIString("cnx_rbEthernet");
            rbKnowIP.Content = Localizer.GetLocalizedUIString("cnx_rbKnowIP");
            rbDontKnowIP.Content = Localizer.GetLocalizedUIString("cnx_rbDontKnowIP");
            cmdConfigure.Content = Localizer.GetLocalizedUIString("cnx_btnConfigure");
            cmdRefreshList.Content = Localizer.GetLocalizedUIString("cnx_btnRefreshList");
            cmdStop.Content = Localizer.GetLocalizedUIString("cnx_btnStop");
            cmdConnect.Content = Localizer.GetLocalizedUIString("cnx_cmdConnect");
            hlpWelderNotInList.Text = Localizer.GetLocalizedUIString("cnx_lblNotInList");
            columnIPAddress.Header = Localizer.GetLocalizedUIString("cnx_columnHeader1");
            columnModelName.Header = Localizer.GetLocalizedUIString("cnx_columnHeader2");
            columnMachineName.Header = Localizer.GetLocalizedUIString("cnx_columnHeader3");
            columnMACAddress.Header = Localizer.GetLocalizedUIString("cnx_columnHeader4");
            hlpConnectingText.Text = Localizer.GetLocalizedUIString("cnx_Trouble");
        }

        // hide advanced columns
        if (!advanced)
        {
            // The column objects survive in their fields, so ShowAdvancedCommand_Executed can add
            // the same three columns back later.
            machineGridView.Columns.Remove(columnMACAddress);
            machineGridView.Columns.Remove(columnAdapter);
            machineGridView.Columns.Remove(columnAdapterIP);
        }

        // force the list refresh but don't await done because this isn't an async method.
        RefreshMachineList();

        // setup the event trap for when the app closes
        Dispatcher.ShutdownStarted += Dispatcher_ShutdownStarted;

        cmdConnect.Focus();
    }

    /// <summary>
    /// The getter tolerates a null view model; the setter does not.
    /// </summary>
    public LEAL_Connection ResultConnection
    {
        get => ViewModel?.ResultConnection;
        set => ViewModel.ResultConnection = value;
    }

    /// <summary>
    ///     called when connection tasks are completed (regardless of success or failure)
    ///     Override the user prompts in the Connection so base can prompt user
    /// </summary>
    private void ViewModel_ConnectComplete(object sender, string errMsg)
    {
        // The connection's own prompts are replaced only when a connection was produced.
        if (ViewModel.ResultConnection != null)
        {
            ViewModel.ResultConnection.UserConfirmingPrompt = UserConfirmationPopup;
            ViewModel.ResultConnection.UserMessagingPrompt = UserMessagingPopup;
            ViewModel.ResultConnection.SelectPort = SelectRobotPort;
        }

        // Only an error message that is exactly the empty string counts as success; any other
        // value, including null, goes to the message box.
        if (!string.Empty.Equals(errMsg))
        {
            Dispatcher.Invoke(() => MessageBox.Show(errMsg,
                Localizer.GetLocalizedUIString("Message_Error"),
                MessageBoxButton.OK,
                MessageBoxImage.Exclamation));
        }

        OnEndConnect?.Invoke();
        // Going through Dispatcher.Invoke lets this work whether the event arrives on the UI
        // thread or a worker thread.
        Dispatcher.Invoke(() => Cursor = Cursors.Arrow);
    }

    private void Dispatcher_ShutdownStarted(object sender, EventArgs e)
    {
        // Stops the view model's work when the application's dispatcher begins shutting down.
        ViewModel.Shutdown();
    }

    #region Commands

    #region ConnectCommand

    private void ConnectCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
    {
        // Connect and Stop are enabled in opposite states of ConnectInProgress.
        e.CanExecute = !ViewModel.ConnectInProgress;
    }

    private void ConnectCommand_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        BeginConnecting();
    }

    /// <summary>
    ///     Initiate connection to specified machine by entering the selected machine on <see cref="ViewModel" />
    /// </summary>
    private void BeginConnecting()
    {
        // On success the wait cursor stays until ViewModel_ConnectComplete resets it; each failure
        // branch resets it here.
        try
        {
            Cursor = Cursors.Wait;
            // The port picker is passed so the connection can ask the user for a port while
            // connecting.
            ViewModel.ConnectToMachine(SelectRobotPort);

            // Notify caller connection has started
            OnBeginConnect?.Invoke();
        }
        catch (InvalidOperationException err)
        {   // a local exception we threw
            MessageBox.Show(err.Message,
                Localizer.GetLocalizedUIString("Message_Error"),
                MessageBoxButton.OK,
                MessageBoxImage.Exclamation);
            Cursor = Cursors.Arrow;
        }
        catch (Exception err)
        {   // all the other possible connection exceptions
            MessageBox.Show(err.Message,
                Localizer.GetLocalizedUIString("Message_Error"),
                MessageBoxButton.OK,
                MessageBoxImage.Exclamation);
            Cursor = Cursors.Arrow;
        }
    }

    /// <summary>
    /// Returns true only when the user picks Yes; closing the box any other way gives false.
    /// </summary>
    private bool UserConfirmationPopup(string msg)
    {
        var result = MessageBox.Show(msg,
            appName,
            MessageBoxButton.YesNo,
            MessageBoxImage.Exclamation);
        return result == MessageBoxResult.Yes;
    }

    private void UserMessagingPopup(string msg)
    {
        MessageBox.Show(msg,
            appName,
            MessageBoxButton.OK,
            MessageBoxImage.Exclamation);
    }

    /// <summary>
    ///     Prompt for port of available ports of the selected <see cref="LEAL_Connection" />
    /// </summary>
    /// <param name="portChoices"></param>
    private string SelectRobotPort(List<string> portChoices)
    {
        // PortSelectForm is a Windows Forms dialog, disposed when the method exits.
        using var f = new PortSelectForm();

        for (var i = 0; i < portChoices.Count; i++)
        {
            string p = portChoices[i];
            f.lstPorts.Items.Add(p);
            // Items are added in list order, so index i is the item just added; entries containing
            // the localized no-port text get the gray image 1, the rest image 0.
            if (p.Contains(Localizer.GetLocalizedUIString("ServerError_NoPortCaptured")))
            {
                f.lstPorts.Items[i].ImageIndex = 1; // set the gray port image for unavailable colors
            }
            else
            {
                f.lstPorts.Items[i].ImageIndex = 0;
            }
        }

        // select first available port
        if (f.lstPorts.Items.Count > 0)
        {
            // Item 0 is preselected whatever its image.
            f.lstPorts.Items[0].Selected = true;
        }

        // Cancelling throws ConnectionNotEstablished, which aborts the connection attempt.
        if (f.ShowDialog() == System.Windows.Forms.DialogResult.Cancel)
        {
            throw new ServerException(ServerError.ConnectionNotEstablished);
        }

        if (f.lstPorts.Items.Count > 0)
        {
            // Returns the text before the first hyphen, e.g. "COM3-USB Serial" gives "COM3"; text
            // without a hyphen is returned unchanged.
            if (f.lstPorts.SelectedItems[0].Text.Contains("-"))
            {
                return f.lstPorts.SelectedItems[0].Text.Substring(0, f.lstPorts.SelectedItems[0].Text.IndexOf("-",
                    StringComparison.Ordinal));
            }

            return f.lstPorts.SelectedItems[0].Text;
        }

        // An empty port list also ends the attempt with ConnectionNotEstablished.
        throw new ServerException(ServerError.ConnectionNotEstablished);
    }

    #endregion

    #region StopCommand

    private void StopCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
    {
        e.CanExecute = ViewModel.ConnectInProgress;
    }

    private void StopCommand_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        ViewModel.StopConnecting();
        Cursor = Cursors.Arrow;
    }

    #endregion

    #region RefreshListCommand

    private void RefreshListCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
    {
        // Refreshing is possible only in the don't-know-IP mode and while no connection is being
        // made.
        e.CanExecute = ViewModel.DontKnowIPAddress && !ViewModel.ConnectInProgress;
    }

    /// <summary>
    /// async void because it is an event handler; RefreshMachineList itself returns a Task.
    /// </summary>
    private async void RefreshListCommand_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        await RefreshMachineList();
    }

    private async Task RefreshMachineList()
    {
        Cursor = Cursors.Wait;

        // A null Adapters list means adapter discovery failed outright: its error is shown and no
        // machine search runs.
        ViewModel.RefreshAdapterList(out string adapterError);

        if (ViewModel.Adapters == null)
        {
            MessageBox.Show(adapterError,
                appName,
                MessageBoxButton.OK,
                MessageBoxImage.Exclamation);
            Cursor = Cursors.Arrow;
            return;
        }

        // The flag is set before the check, so the Cisco warning is considered once even if no
        // agent is found.
        if (showCiscoMsg && !displayedCiscoMsg)
        {
            displayedCiscoMsg = true;
            if (ViewModel.CiscoAgentRunning())
            {
                MessageBox.Show($"{appName} has detected that Cisco Security Agent is running, which may prevent communication with the machine.",
                    appName,
                    MessageBoxButton.OK,
                    MessageBoxImage.Exclamation);
            }
        }

        // A non-empty error with a valid adapter list is treated as a warning and shown only for
        // Ethernet connections.
        if (adapterError != string.Empty && ViewModel.IsEthernetConnection)
        {
            MessageBox.Show(adapterError,
                appName,
                MessageBoxButton.OK,
                MessageBoxImage.Exclamation);
        }

        // Holding either Shift key at the moment of refresh, including the refresh started by the
        // constructor, asks FindMachines to include robots.
        bool includeRobots = Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift);

        await ViewModel.FindMachines(includeRobots);

        Cursor = Cursors.Arrow;
    }

    #endregion

    #region ConfigureCommand

    private void ConfigCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
    {
        // Enabled only with a selected machine and no connection in progress.
        e.CanExecute = ViewModel?.SelectedMachine != null && !ViewModel.ConnectInProgress;
    }

    private void ConfigCommand_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        // Checks the list control's own selection as well as the view model's SelectedMachine used
        // by CanExecute.
        if (machineList.SelectedItems.Count == 0)
        {
            MessageBox.Show(Localizer.GetLocalizedUIString("Error_MustSelectWelder"),
                Localizer.GetLocalizedUIString("Message_Error"),
                MessageBoxButton.OK,
                MessageBoxImage.Exclamation);

            return;
        }

        // Extra confirmation when the remote finder may lack subnet mask or gateway; any answer
        // other than Yes cancels.
        if (ViewModel.UsingRemoteMachineFinderWithNoGateway())
        {
            string msg = "This dialog uses Remote Machine Finder which may not contain Subnet mask or gateway address, are you sure you want to continue?";
            msg += Environment.NewLine +
                   "Configuring connections with these missing entries like 0.0.0.0 can result in bad network settings and not being able to connect to your machine!";
            var result = MessageBox.Show(msg,
                appName,
                MessageBoxButton.YesNo,
                MessageBoxImage.Exclamation);
            if (result != MessageBoxResult.Yes)
            {
                return;
            }
        }

        // Get the selected machine record from the view model
        var machineFinderRecord = ViewModel.SelectedMachine.MFRecord;
        var socket = ViewModel.GetSelectedMachineSocket();
        // TopMost keeps this Windows Forms dialog above the WPF window; it gets the selected
        // record, its socket, the adapters and the multicast address and port.
        using var f = new NetworkSettingsForm(null, machineFinderRecord, socket, ViewModel.Adapters,
            ViewModel.multicastIP, ViewModel.multicastPort) { TopMost = true };

        if (f.ShowDialog() == System.Windows.Forms.DialogResult.OK)
        {
            // After an OK result the user is told to wait while the machine resets.
            MessageBox.Show(Localizer.GetLocalizedUIString("enet_waitReset"), appName, MessageBoxButton.OK,
                MessageBoxImage.Asterisk);
        }
    }

    #endregion

    #region ShowAdvanced

    /// <summary>
    /// Appends the three advanced columns removed by the constructor to the end of the grid.
    /// </summary>
    private void ShowAdvancedCommand_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        ViewModel.ShowAdvancedOptions = true;
        machineGridView.Columns.Add(columnMACAddress);
        machineGridView.Columns.Add(columnAdapter);
        machineGridView.Columns.Add(columnAdapterIP);
    }

    /// <summary>
    /// A new tooltip is created on each click and opened at once; WelderNotInList_OnLeave closes
    /// it.
    /// </summary>
    private void WelderNotInList_OnClick(object sender, RoutedEventArgs e)
    {
        var tooltip = new ToolTip { Content = Localizer.GetLocalizedUIString("Message_MachineNotInList") };
        ((Hyperlink)sender).ToolTip = tooltip;
        ((ToolTip)((Hyperlink)sender).ToolTip).IsOpen = true;
    }

    /// <summary>
    /// Nothing is done if the link has no tooltip yet, i.e. it was never clicked.
    /// </summary>
    private void WelderNotInList_OnLeave(object sender, System.Windows.Input.MouseEventArgs e)
    {
        if ((ToolTip)((Hyperlink)sender).ToolTip != null)
        {
            ((ToolTip)((Hyperlink)sender).ToolTip).IsOpen = false;
        }
    }

    #endregion

    #endregion

    #region IP Tooltip

    /// <summary>
    /// The help text comes from the view model each time, so it reflects the current IP mode.
    /// </summary>
    private void HelpIP_OnMouseDown(object sender, MouseButtonEventArgs e)
    {
        var tooltip = new ToolTip { Content = ViewModel.GetIPHelpTipText() };
        ((Image)sender).ToolTip = tooltip;
        ((ToolTip)((Image)sender).ToolTip).IsOpen = true;
    }

    private void HelpIP_OnMouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
    {
        if ((ToolTip)((Image)sender).ToolTip != null)
        {
            ((ToolTip)((Image)sender).ToolTip).IsOpen = false;
        }
    }

    #endregion

    #region Browse machine list

    /// <summary>
    ///     Turn off blinking of old machine and set it to new machine selected
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void MachineList_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The sender is expected to be the machine list; either branch updates SelectedMachine and
        // sends SendBlinkRequest(false).
        var view = sender as ListBox;
        if (view.SelectedItems.Count < 1)
        {
            ViewModel.SelectedMachine = null;
            ViewModel.SendBlinkRequest(false);
        }
        else
        {
            ViewModel.SelectedMachine = view.SelectedItem as Machine;
            ViewModel.SendBlinkRequest(false);
        }
    }

    /// <summary>
    /// Double-click calls BeginConnecting directly, outside the Connect command's CanExecute check.
    /// </summary>
    private void MachineList_OnMouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        BeginConnecting();
    }

    /// <summary>
    /// Looks for the connection guide PDF in a Doc folder under the application base directory; if
    /// it is missing, a tooltip is shown instead.
    /// </summary>
    private void ConnectionTroubleLink_OnClick(object sender, RoutedEventArgs e)
    {
        // check for help file otherwise show tooltip
        if (File.Exists($"{AppContext.BaseDirectory}Doc\\Help Me Connect Guide.pdf"))
        {
            // open help file
            System.Diagnostics.Process.Start($"{AppContext.BaseDirectory}Doc\\Help Me Connect Guide.pdf");
        }
        else
        {
            var tooltip = new ToolTip
                { Content = Localizer.GetLocalizedUIString(Convert.ToString("msg_ConnectionTrouble")) };
            ((Hyperlink)sender).ToolTip = tooltip;
            ((ToolTip)((Hyperlink)sender).ToolTip).IsOpen = true;
        }
    }

    /// <summary>
    /// Closes the tooltip opened by ConnectionTroubleLink_OnClick, if any.
    /// </summary>
    private void ConnectionTroubleLink_OnLeave(object sender, System.Windows.Input.MouseEventArgs e)
    {
        if ((ToolTip)((Hyperlink)sender).ToolTip != null)
        {
            ((ToolTip)((Hyperlink)sender).ToolTip).IsOpen = false;
        }
    }

    #endregion
}
