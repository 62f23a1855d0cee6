/*
 * Declares the five routed UI commands whose CanExecute and Executed handlers live in ConnectView,
 * each using its own name as text and name.
 */
using System.Windows.Input;

namespace GarroRix.WPF;

public static class ConnectViewCommands
{
    /// <summary>
    /// ConnectViewCommands is the owner type for every command here.
    /// </summary>
    public static readonly RoutedUICommand Connect = new (
        "Connect",
        "Connect",
        typeof(ConnectViewCommands)
    );

    public static readonly RoutedUICommand Stop = new (
        "Stop",
        "Stop",
        typeof(ConnectViewCommands)
    );

    public static readonly RoutedUICommand RefreshList = new (
        "RefreshList",
        "RefreshList",
        typeof(ConnectViewCommands)
    );

    public static readonly RoutedUICommand Config = new (
        "Config",
        "Config",
        typeof(ConnectViewCommands)
    );

    public static readonly RoutedUICommand ShowAdvanced = new (
        "ShowAdvanced",
        "ShowAdvanced",
        typeof(ConnectViewCommands)
    );
}
