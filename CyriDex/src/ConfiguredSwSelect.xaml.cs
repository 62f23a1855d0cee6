/*
 * Shows a list of configured software, each entry pairing a software name with an ini file name,
 * and lets the user pick one. The caller passes the list and a module id to the second
 * constructor, shows the window, then reads SelectedSwName and SelectedIniName once it closes. The
 * selection handler and the Select command fill both names from the list's current selection. The
 * Close command empties them, so an empty name tells the caller nothing was chosen.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace CyriDex
{
    /// <summary>
    /// Available comands for ConfiguredSwSelect dialog
    /// </summary>
    public static class ConfiguredSwSelectCommand
    {
        /// <summary>
        /// Routed commands for the dialog; their CanExecute and Executed handlers are the matching
        /// public methods of ConfiguredSwSelect, and both CanExecute handlers report the command as
        /// available at all times.
        /// </summary>
        public static readonly RoutedUICommand SelectCommand =
            new RoutedUICommand("Select", "Select", typeof (ConfiguredSwSelectCommand));
        public static readonly RoutedUICommand CloseCommand =
            new RoutedUICommand("Close", "Close", typeof(ConfiguredSwSelectCommand));
    }
    /// <summary>
    /// Interaction logic for ConfiguredSwSelect.xaml
    /// </summary>
    public partial class ConfiguredSwSelect : Window
    {
        public int ModuleId { get; private set; }
        public string SelectedSwName { get; private set; }
        public string SelectedIniName { get; private set; }
        /// <summary>
        /// In each entry, Item1 is the software name and Item2 the ini file name; the handlers
        /// below read them in that order.
        /// </summary>
        public ObservableCollection<Tuple<string, string>> ConfiguredSoftwares { get; set; }

        public ConfiguredSwSelect()
        {
            InitializeComponent();
            ModuleId = -1;
            SelectedSwName = string.Empty;
            SelectedIniName = string.Empty;
            // This constructor leaves DataContext unset, so bindings on the window do not reach
            // ConfiguredSoftwares.
            ConfiguredSoftwares = null;
        }

        public ConfiguredSwSelect(int moduleId, ObservableCollection<Tuple<string, string>> configuredSoftwares)
        {
            InitializeComponent();
            ModuleId = moduleId;
            SelectedSwName = string.Empty;
            SelectedIniName = string.Empty;
            ConfiguredSoftwares = configuredSoftwares;
            DataContext = this;
        }

        public void SelectCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        public void SelectCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // Nothing happens while the list is empty or nothing is selected, so the window stays
            // open. The item is read through dynamic, so it must expose Item1 and Item2 as
            // strings.
            if (sender != null && 0 < LstViewConfiguredSoftwares.Items.Count)
            {
                dynamic selectedItem = LstViewConfiguredSoftwares.SelectedItem;
                if (selectedItem != null)
                {
                    SelectedSwName = selectedItem.Item1;
                    SelectedIniName = selectedItem.Item2;
                    Close();
                }
            }
        }

        public void CloseCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        public void CloseCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            SelectedSwName = string.Empty;
            SelectedIniName = string.Empty;
            Close();
        }

        private void OnPreviewMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            System.Windows.Controls.ListViewItem item = sender as System.Windows.Controls.ListViewItem;
            if (item != null)
            {
                item.IsSelected = true;
                // Leaving Handled false lets the mouse press keep routing to controls inside the
                // item after the item becomes selected.
                e.Handled = false;
            }
        }

        /// <summary>
        /// Stores the names of the currently selected software and its ini file, if any
        /// </summary>
        public void LstViewConfiguredSoftwares_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (sender != null && 0 < LstViewConfiguredSoftwares.SelectedItems.Count)
            {
                if (LstViewConfiguredSoftwares.SelectedItem == null)
                {
                    TorreNixControls.PopupMessage("Configured software", "There was no software selected");
                    return;
                }
                dynamic selectedItem = LstViewConfiguredSoftwares.SelectedItem;
                if (selectedItem != null)
                {
                    // Keeps the names in step with the selection, so closing the window any way
                    // other than the Close command leaves the last picked entry in place.
                    SelectedSwName = selectedItem.Item1;
                    SelectedIniName = selectedItem.Item2;
                }
            }
        }

        private void SelectCurrentItem(object sender, EventArgs e)  
    
        {  
            // Clearing first means only the sender item remains selected afterwards.
            LstViewConfiguredSoftwares.UnselectAll();  
            ListViewItem item = sender as ListViewItem;  
            if (item != null)  
            {  
                item.IsSelected = true;  
            }  
        }  
    }
}
