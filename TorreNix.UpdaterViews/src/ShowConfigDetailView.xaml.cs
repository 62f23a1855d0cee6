/*
 * Shows a validated system configuration's page list and, for the selected page, its firmware
 * details. It uses the SystemConfigViewModel as DataContext and passes the view model's change
 * notifications on as its own. The Done button raises "DoneShowConfigDetail" so the host can close
 * the page.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

using DraveTec;
using DraveTec.CommonDefs;

using TorreNix.UpdaterModels;
using TorreNix.UpdaterViewModels;

using CyriDex;

namespace TorreNix.UpdaterViews
{
    /// <summary>
    /// Interaction logic for ShowConfigDetailView.xaml
    /// </summary>
    public partial class ShowConfigDetailView : UserControl, INotifyPropertyChanged, IPrivitixUserControlBase
    {
        public event PropertyChangedEventHandler PropertyChanged;
        private void NotifyPropertyChanged(string propertyName = "")
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public TabItem PreviousTabItem { get; set; }

        public ShowConfigDetailView(SystemConfigViewModel viewModel)
        {
            InitializeComponent();

            PreviousTabItem = null;

            // A null or unvalidated view model leaves SystemConfigVM null and DataContext unset,
            // so the view shows nothing.
            if ((null != viewModel) && viewModel.ConfigReadyAndValidated())
            {
                SystemConfigVM = viewModel;

                SystemConfigVM.PropertyChanged += OnSystemConfigVMPropertyChanged;
                this.DataContext = SystemConfigVM;

                if (0 < SystemConfigVM.SFPageInfos.Count)
                {
                    // Choosing the first page raises SelectionChanged, so its firmware list is
                    // built without a click.
                    DataGridSFPageList.SelectedIndex = 0;
                }
            }
        }

        private void OnSystemConfigVMPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            NotifyPropertyChanged(e.PropertyName);
        }

        private readonly SystemConfigViewModel SystemConfigVM;

        public void Prepare()
        {

        }

        public void CloseView()
        {

        }

        private void OnDataGridSFPageListSelectedChanged(object sender, SelectionChangedEventArgs e)
        {
            // Only the first selected item is used, and "FirmwareInfos" is raised even when that
            // item is not a ConfigSFPageInfo.
            if ((null != DataGridSFPageList?.ItemsSource) && (0 < DataGridSFPageList.SelectedItems.Count))
            {
                if (DataGridSFPageList.SelectedItems[0] is ConfigSFPageInfo)
                {
                    SystemConfigVM.BuildFirmwareInfoList((ConfigSFPageInfo)DataGridSFPageList.SelectedItems[0]);
                }
                NotifyPropertyChanged("FirmwareInfos");
            }
        }

        private void OnClickConfigDetailDone(object sender, RoutedEventArgs e)
        {
            // No property has this name; it only signals the listener to leave the view.
            NotifyPropertyChanged("DoneShowConfigDetail");
        }
    }
}
