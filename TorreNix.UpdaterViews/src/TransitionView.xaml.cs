/*
 * Shows a fixed block of text in a user control that uses itself as its binding source, through
 * the DisplayContent property. Prepare, CloseView and the three command Executed handlers have
 * empty bodies. All three commands always report that they can run.
 */
using TorreNix.UpdaterViewModels;
using TorreNix.UpdaterViews;
using CyriDex;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace TorreNix.UpdaterViews
{
    public partial class TransitionView : UserControl, IPrivitixUserControlBase
    {
        public void Prepare()
        {

        }

        public void CloseView()
        {

        }

        public string DisplayContent
        {
            // Returns the same constant string every time and never raises a change notification,
            // so a binding reads it once.
            get { return "testing\ntesting\ntesting\ntesting\ntesting\n";  }
        }

        public TransitionView()
        {
            InitializeComponent();
            // This forces the text box visible whatever the XAML markup sets.
            tbxDisplayContent.Visibility = System.Windows.Visibility.Visible;
            // Bindings in the XAML resolve against this control, which is how the text box reaches
            // DisplayContent.
            this.DataContext = this;
        }


        private void GoBackCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Enabled unconditionally.
            e.CanExecute = true;
        }

        private void GoBackCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
        }

        private void CancelCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        private void CancelCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
        }

        private void CustomCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        private void CustomCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
        }
    }
}
