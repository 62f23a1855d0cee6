/*
 * Wraps an UpdaterMiscViewModel that the constructor builds from the parent view's
 * ModuleUpdaterVM. The control makes that view model its DataContext and subscribes to its
 * PropertyChanged. A change to the report, the log or the print label list shows the matching
 * control and hides the other two. Every change name is raised again on this control. CloseView
 * closes the view model and drops it, after which the wrapper properties return defaults and the
 * setter does nothing. The print command sends the selected row's label to the printer once per
 * copy.
 */
using TorreNix.UpdaterViewModels;
using DraveTec;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace TorreNix.UpdaterViews
{
    /// <summary>
    /// Interaction logic for UpdaterMiscView.xaml
    /// </summary>
    public partial class UpdaterMiscView : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Null before construction finishes and after CloseView; every wrapper member checks it
        /// before use.
        /// </summary>
        public UpdaterMiscViewModel UpdaterMiscVM = null;
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// The default empty name tells WPF bindings that all properties may have changed.
        /// </summary>
        public void NotifyPropertyChanged(string propertyName = "")
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        public void HandleUpdaterMiscPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only these three names switch visibility, and each leaves exactly one of the three
            // display controls visible. Other names skip to the forwarding below.
            switch (e.PropertyName)
            {
                default:
                    break;
                case "RptFileContent":
                    tbxShowRpt.Visibility = Visibility.Visible;
                    tbxDispLog.Visibility = Visibility.Hidden;
                    dataGridSFPrintLabels.Visibility = Visibility.Hidden;
                    break;
                case "LogFileContent":
                    tbxShowRpt.Visibility = Visibility.Hidden;
                    tbxDispLog.Visibility = Visibility.Visible;
                    dataGridSFPrintLabels.Visibility = Visibility.Hidden;
                    break;
                case "PrintLabelInfos":
                    tbxShowRpt.Visibility = Visibility.Hidden;
                    tbxDispLog.Visibility = Visibility.Hidden;
                    dataGridSFPrintLabels.Visibility = Visibility.Visible;
                    break;
            }
            // Raised again under the same name so bindings to this control's wrapper properties
            // refresh too.
            NotifyPropertyChanged(e.PropertyName);
        }

        /// <summary>
        /// Its first entry is the action set when the view is built.
        /// </summary>
        private string[] limitedList = { "Display Report" };
        private string[] factoryList = { "Display Log", "Print Label" };

        public UpdaterMiscView(ModuleUpdaterView moduleUpdaterView, double dockPanelWidth)
        {
            InitializeComponent();
            SetDockPanelWidth(dockPanelWidth);
            // A null moduleUpdaterView passes null to the view model constructor instead of
            // throwing.
            UpdaterMiscVM = new UpdaterMiscViewModel(moduleUpdaterView?.ModuleUpdaterVM);
            double w = MiscViewDockPanel.Width;
            UpdaterMiscVM.PropertyChanged += new PropertyChangedEventHandler(HandleUpdaterMiscPropertyChanged);
            this.UpdaterMiscAction = limitedList[0];
            tbxShowRpt.Visibility = Visibility.Visible;
            tbxDispLog.Visibility = Visibility.Hidden;
            dataGridSFPrintLabels.Visibility = Visibility.Hidden;
            // The factory continue button stays visible only when a module updater exists and its
            // access level is Factory.
            if (UpdaterMiscVM?.UpdaterMisc?.ModuleUpdater == null || UpdaterMiscVM.UpdaterMisc.ModuleUpdater.UpdateAccess != TorreNixAccess.Factory)
                BtnFactoryContinue.Visibility = Visibility.Hidden;
            this.DataContext = UpdaterMiscVM;
        }

        public string RptFileContent
        {
            get 
            { 
                if(UpdaterMiscVM != null)
                    return UpdaterMiscVM.RptFileContent;
                return string.Empty;
            }
        }

        public string LogFileContent
        {
            get
            {
                if (UpdaterMiscVM != null)
                    return UpdaterMiscVM.LogFileContent;
                return string.Empty;
            }
        }

        public string UpdaterMiscAction
        {
            get
            {
                if (UpdaterMiscVM != null)
                    return UpdaterMiscVM.UpdaterMiscAction;
                // Reported when the view model has been released.
                return "none";
            }
            set
            {
                // After CloseView an assignment is silently dropped.
                if (UpdaterMiscVM != null)
                    UpdaterMiscVM.UpdaterMiscAction = value;
            }
        }

        public void PrepareView()
        {
           UpdaterMiscVM?.PrepareView();
        }

        public void CloseView()
        {
            if (UpdaterMiscVM != null)
            {
                UpdaterMiscVM.Close();
                // Nulling makes a second CloseView a no-op.
                UpdaterMiscVM = null;
            }
        }

        public void SetDockPanelWidth(double width)
        {
        }

        /// <summary>
        /// Clearing the grid's selection first leaves only the sender row selected.
        /// </summary>
        private void SelectCurrentItem(object sender, EventArgs e)
        {
            dataGridSFPrintLabels.UnselectAll();
            var item = sender as ListViewItem;
            if (item != null)
                item.IsSelected = true;
        }

        private void OnPreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            var item = sender as ListViewItem;

            if (item != null)
            {
                item.IsSelected = true;
                // Left unhandled so the mouse event keeps routing and normal click processing
                // still runs.
                e.Handled = false;
            }
        }

        private void PrintLabelCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Always enabled; the Executed handler checks for rows and a selection itself.
            e.CanExecute = true;
        }

        private void PrintLabelCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // Printing needs rows, a selected item that is a PrintLabelInfo, and Copies above
            // zero. For example, Copies = 3 calls PrintLabel three times with the same Label,
            // while Copies = 0 prints nothing.
            if (sender != null && dataGridSFPrintLabels.Items.Count > 0)
            {
                var prmNameValue = dataGridSFPrintLabels.SelectedItem;
                if (prmNameValue == null)
                    return;
                var pni = prmNameValue as PrintLabelInfo;
                if (pni != null && pni.Copies > 0)
                {
                    for(int i = 0; i < pni.Copies; i++)
                    {
                        DraveTecUI.TorreNixUtilitiesUI.PrintLabel(pni.Label);
                    }
                }
            }
        }
    }
}
