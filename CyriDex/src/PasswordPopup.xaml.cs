/*
 * Shows a modal prompt with a title and message and collects a password from a PasswordBox.
 * Confirm is enabled only while the box holds text; executing it sets IsConfirmed and closes the
 * window. Cancel clears the box, leaves IsConfirmed false and closes. Callers read IsConfirmed
 * after the dialog returns to know whether Password holds an answer; closing the window any other
 * way also leaves it false.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;

namespace CyriDex
{
    /// <summary>
    /// Interaction logic for PasswordPopup.xaml
    /// </summary>
    public partial class PasswordPopup : Window, INotifyPropertyChanged
    {
        private string _passwordMessage;

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;
        public void NotifyPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion

        public bool IsConfirmed
        {
            get;
            private set;
        } = false;

        /// <summary>
        /// Read live from the control on each access, so a cancel, which clears the box, leaves it
        /// empty.
        /// </summary>
        public string Password
        {
            get
            {
                return pbxPassword.Password;
            }
        }

        public string PasswordMessage
        {
            get => _passwordMessage;
            set
            {
                _passwordMessage = value;
                NotifyPropertyChanged("PasswordMessage");
            }
        }

        /// <summary>
        /// Starts with an empty box and an unconfirmed state, whatever the control held before.
        /// </summary>
        public PasswordPopup(string title, string msg)
        {
            InitializeComponent();
            this.Title = title;
            UserMessageText.Text = msg;
            CleanPassword();
            IsConfirmed = false;
        }

        public void CleanPassword()
        {
            pbxPassword.Clear();
        }

        private void ConfirmCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // Empty input keeps the window open and unconfirmed; CanExecute normally keeps this
            // path from being reached.
            if(pbxPassword.Password == null || String.IsNullOrEmpty(pbxPassword.Password))
            {
                pbxPassword.Clear();
                IsConfirmed = false;
                return;
            }

            IsConfirmed = true;
            this.Close();
        }

        private void ConfirmCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Re-queried by WPF as input changes, so Confirm turns on as soon as one character is
            // typed.
            e.CanExecute = !String.IsNullOrEmpty(pbxPassword.Password); 
        }

        private void CancelCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            IsConfirmed = false;
            CleanPassword();
            this.Close();
        }

        private void CancelCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }
    }

    public static class UserPromptCommand
    {
        public static readonly RoutedUICommand ConfirmCommand = new RoutedUICommand("Confirm", "Confirm", typeof(UserPromptCommand));
        public static readonly RoutedUICommand CancelCommand = new RoutedUICommand("Cancel", "Cancel", typeof(UserPromptCommand));
    }
}
