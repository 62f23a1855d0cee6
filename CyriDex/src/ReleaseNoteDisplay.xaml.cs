/*
 * Shows release notes in a window bound to itself and opens the file for the selected note. A View
 * request, from the command or a mouse handler, finds each listed note whose Document equals the
 * selected one's and passes its ConfigFile to Process.Start, or shows a popup when ConfigFile is
 * empty. Mouse handlers select the clicked row first, so these lookups read it from SelectedItem.
 */
using DraveTec.CommonDefs;
using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.TextFormatting;
using System.Windows.Threading;
using System.Runtime.CompilerServices;
using System.Windows.Controls;
using System.Linq;
using System.Collections.ObjectModel;

namespace CyriDex
{
    /// <summary>
    /// Interaction logic for ReleaseNoteDisplay.xaml
    /// </summary>
    public partial class ReleaseNoteDisplay : Window
    {
        /// <summary>
        /// Stays null when the parameterless constructor is used; only the other constructor sets
        /// it.
        /// </summary>
        public ObservableCollection<PrivitixWeldReleaseNote> ReleaseNotes { get; set; } = null;
        public ReleaseNoteDisplay()
        {
            InitializeComponent();
        }
        public ReleaseNoteDisplay(ObservableCollection<PrivitixWeldReleaseNote> releaseNotes)
        {
            InitializeComponent();
            this.ReleaseNotes = releaseNotes;
            // Binding the window to itself lets XAML expressions reach ReleaseNotes; the
            // parameterless constructor never sets this.
            this.DataContext = this;
        }
        public void ViewCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        public void ViewCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // Does nothing, with no popup, when there is no sender or the list is empty.
            if (sender != null && 0 < LstViewReleaseNotes.Items.Count)
            {
                if (LstViewReleaseNotes.SelectedItem == null)
                {
                    TorreNixControls.PopupMessage("Release Note", "There was no document selected", 0);

                    return;
                }
                // Read as dynamic, so Document is resolved at run time on whatever type the
                // selected item has.
                dynamic lst = LstViewReleaseNotes.SelectedItem;
                // Matching is by Document value, so each item sharing the selected Document is
                // opened or reported in turn; the cast requires every item to be a
                // PrivitixWeldReleaseNote.
                foreach (PrivitixWeldReleaseNote lwrn in LstViewReleaseNotes.Items)
                    {
                        if (lwrn.Document == lst.Document)
                    {
                        if (!string.IsNullOrEmpty(lwrn.ConfigFile))
                        {
                            System.Diagnostics.Process.Start(lwrn.ConfigFile);
                        }
                        else
                        {
                            TorreNixControls.PopupMessage("Release Note", "There is no release note for this software", 0);
                        }
                    }
                }
            }
        }

        public void CloseCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;

        }

        public void CloseCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            this.Close();
        }

        void OnPreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            ListViewItem listViewItem = sender as ListViewItem;
            if (listViewItem != null)
            {
                listViewItem.IsSelected = true;
                // Leaving the event unhandled lets the click go on to the list and later handlers
                // once the row is selected.
                e.Handled = false;
            }
        }

        private void SelectCurrentItem(object sender, System.EventArgs e)
        {
            // Clearing first leaves only the sender selected, even when the list allows several
            // selections.
            LstViewReleaseNotes.UnselectAll();

            ListViewItem item = sender as ListViewItem;
            if (item != null)
            {
                item.IsSelected = true;
            }
        }

        /// <summary>
        /// Repeats the ViewCommand_Executed lookup without its popup for an empty selection.
        /// </summary>
        private void ViewSelectedDocument(object sender, MouseButtonEventArgs e)
        {
            if (sender != null && 0 < LstViewReleaseNotes.Items.Count)
            {
                dynamic lst = LstViewReleaseNotes.SelectedItem;
                foreach (PrivitixWeldReleaseNote lwrn in LstViewReleaseNotes.Items)
                {
                    if (lwrn.Document == lst.Document)
                    {
                        if (!string.IsNullOrEmpty(lwrn.ConfigFile))
                        {
                            System.Diagnostics.Process.Start(lwrn.ConfigFile);
                        }
                        else
                        {
                            TorreNixControls.PopupMessage("Release Note", "There is no release note for this software", 0);
                        }
                    }
                }
            }
        }
    }
}
