/*
 * Defines two shared routed commands, View and Close, which a window handles through command
 * bindings that match on these exact instances.
 */
using System.Windows.Input;

namespace CyriDex
{
    /// <summary>
    /// Custom commands for Release Note handling
    /// </summary>
    public static class ReleaseNoteCommand
    {
        /// <summary>
        /// The arguments are the display text, the command name and the owning type.
        /// </summary>
        public static readonly RoutedUICommand ViewCommand = new RoutedUICommand("View",
                                                                                "View",
                                                                                typeof(ReleaseNoteCommand));
        public static readonly RoutedUICommand CloseCommand = new RoutedUICommand("Close",
                                                                                    "Close",
                                                                                    typeof(ReleaseNoteCommand));
    }
}
