/*
 * Shows a system configuration's SF page list and builds firmware info for the selected page. The
 * constructor keeps the view model only if it is non-null and ConfigReadyAndValidated returns
 * true. It then subscribes to the view model's PropertyChanged, makes it the DataContext and
 * selects the first page if there is one. View-model notifications are re-raised unchanged from
 * the view, a selection change raises "FirmwareInfos" and the Done button raises
 * "DoneShowConfigDetail". Prepare and CloseView do nothing.
 */
using TorreNix.UpdaterModels;
using TorreNix.UpdaterViewModels;
using DraveTec;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using CyriDex;

namespace TorreNix.UpdaterViews
{
    /// <summary>
    /// Interaction logic for ShowConfigDetailView.xaml
    /// </summary>
    public partial class ShowConfigDetailView : UserControl, INotifyPropertyChanged, IPrivitixUserControlBase
    {
        #region Constructor and Private Variables

        /// <summary>
        /// Reference to associated SystemConfigViewModel
        /// </summary>
        public SystemConfigViewModel SystemConfigVM;

        /// <summary>
        /// Constructor for ShowConfigDetailView
        /// Takes a SystemConfigViewModel as a parameter
        /// </summary>
        /// <param name="systemConfigVM"></param>
        public ShowConfigDetailView(SystemConfigViewModel systemConfigVM)
        {
            InitializeComponent();

            this.PreviousTabItem = null;

            // 校验系统配置对象是否可用
            if (systemConfigVM != null && systemConfigVM.ConfigReadyAndValidated())
            {
                // Otherwise SystemConfigVM stays null, the DataContext becomes null, and no
                // subscription or preselection happens.
                this.SystemConfigVM = systemConfigVM;
            }

            // 监听属性
            if (this.SystemConfigVM != null)
            {
                this.SystemConfigVM.PropertyChanged += OnSystemConfigVMPropertyChanged;
            }

            // 设置绑定
            this.DataContext = this.SystemConfigVM;

            // 初始化
            if (this.SystemConfigVM != null && this.SystemConfigVM.SystemConfig.SFPageInfos.Count > 0)
            {
                // With zero pages, no row is preselected.
                this.DataGridSFPageList.SelectedIndex = 0;
            }
        }

        #endregion

        #region INotifyPropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// An empty name, the default, tells WPF bindings that every property may have changed.
        /// </summary>
        public void NotifyPropertyChanged(string propertyName = "")
        {
            // The null-conditional call reads the event once and skips raising it when no handler
            // is attached.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion

        #region Prepare/Close Methods

        public TabItem PreviousTabItem { get; set; }

        private void OnSystemConfigVMPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Names pass through unchanged, so a listener on the view sees the view model's own
            // property names.
            NotifyPropertyChanged(e.PropertyName);
        }

        public void Prepare()
        {
        }

        public void CloseView()
        {
        }

        #endregion

        #region Event Handlers

        public void OnDataGridSFPageListSelectedChanged(object sender, SelectionChangedEventArgs e)
        {
            // Does nothing when the grid has no items source or no selection. With several
            // selected rows, only the first is used.
            if (this.DataGridSFPageList?.ItemsSource != null && 0 < this.DataGridSFPageList.SelectedItems.Count)
            {
                // 取第 0 个 SFPage 已构建固件信息
                if (this.DataGridSFPageList.SelectedItems[0] is ConfigSFPageInfo)
                {
                    this.SystemConfigVM.SystemConfig?.BuildSFPageFwInfos(
                        (ConfigSFPageInfo)this.DataGridSFPageList.SelectedItems[0]);
                }

                // Raised for any selected row, even one that is not a ConfigSFPageInfo, where
                // nothing was built.
                NotifyPropertyChanged("FirmwareInfos");
            }
        }

        private void OnClickConfigDetailDone(object sender, RoutedEventArgs e)
        {
            // Back to the systemConfigView with global settings
            NotifyPropertyChanged("DoneShowConfigDetail");
        }

        #endregion
    }
}
