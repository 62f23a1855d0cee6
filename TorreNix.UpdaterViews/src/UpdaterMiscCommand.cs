/*
 * Defines the routed PrintLabel command, which the misc view handles to print the selected label.
 */
using System.Windows.Input;

namespace TorreNix.UpdaterViews
{
    public static class UpdaterMiscCommand
    {
        public static readonly RoutedUICommand PrintLabel = new RoutedUICommand("PrintLabel", "PrintLabel", typeof(UpdaterMiscCommand));
    }
}
