/*
 * Static helpers that show modal prompts and return the answer as a plain value. They return bool
 * for yes/no, OK/cancel and the custom dialog, and a string for folder, file and password, with an
 * empty string meaning no answer. Drive selection returns a DriveInfo, or null when none is
 * chosen. Message boxes use DefaultDesktopOnly, and timed messages are handed to TimedForm.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Forms;
using MessageBox = System.Windows.MessageBox;
using MessageBoxOptions = System.Windows.MessageBoxOptions;

namespace CyriDex
{
    /// <summary>
    /// class to show popup messages
    /// </summary>
    public class TorreNixControls
    {
        public static void PopupMessage(string caption, string message, int closeInSeconds = 0)
        {
            // Any positive count closes the box automatically, so 3 closes it after three seconds;
            // zero or a negative count waits for the user.
            if (0 < closeInSeconds)
            {
                TimedForm messageboxClose = new TimedForm(caption, closeInSeconds);
                messageboxClose.ShowMessageBox(message);
                return;
            }

            // A caption starting with "Error" gets the Hand icon instead of Asterisk; the match is
            // case-sensitive. Timed messages always use Asterisk, even for Error captions.
            if(caption.StartsWith("Error"))
            {
                // Show the message box
                MessageBox.Show(message, caption, MessageBoxButton.OK, MessageBoxImage.Hand, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                return;
            }


            MessageBox.Show(message, caption, MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
        }

        public static bool PopupYesNo(string caption, string message)
        {
            MessageBoxButton buttons = MessageBoxButton.YesNo;
            MessageBoxResult msgResult = MessageBox.Show(message, caption, buttons, MessageBoxImage.Question, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);

            // Only Yes gives true.
            return (msgResult == MessageBoxResult.Yes);
        }

        public static bool PopupOkCancel(string caption, string message)
        {
            MessageBoxButton buttons = MessageBoxButton.OKCancel;
            MessageBoxResult msgResult = MessageBox.Show(message, caption, buttons, MessageBoxImage.Question, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);

            // Cancel or closing the box gives false.
            return (msgResult == MessageBoxResult.OK);
        }

        public static bool USBToUIPromptDialog(string caption, string message)
        {
            System.Drawing.Bitmap iconUri = Properties.Resources.UserInterfaceUSB;

            // Create the dialog
            CustomUserDialog dialog = new CustomUserDialog(caption, message, iconUri)
            {
                Topmost = true // Ensure it stays on top
            };

            // Show the dialog and check the response
            bool? response = dialog.ShowDialog();

            // A null or false dialog result gives false.
            return response.HasValue && response.Value;
        }


        public static string PromptForFolderName(string filePath)
        {
            FolderBrowserDialog dlg = new FolderBrowserDialog();
            // An empty path starts in the application folder. Otherwise it starts in the path's
            // directory part, so passing "C:\data\out" starts in "C:\data".
            dlg.SelectedPath = string.IsNullOrEmpty(filePath) ? AppDomain.CurrentDomain.BaseDirectory : Path.GetDirectoryName(filePath);

            bool exportfile = (DialogResult.OK == dlg.ShowDialog());
            if (exportfile && !string.IsNullOrEmpty(dlg.SelectedPath))
            {
                return dlg.SelectedPath;
            }

            return string.Empty;
        }


        // filter string "PLC files (*.plc)|*.plc"
        public static string PromptFileName(string folderPath, string filter)
        {
            OpenFileDialog dlg = new OpenFileDialog();
            // An existing folder is used as given; otherwise its directory part is used, so
            // passing a file path starts in that file's folder.
            dlg.InitialDirectory = Directory.Exists(folderPath) ? folderPath : Path.GetDirectoryName(folderPath);
            dlg.Filter = filter;
            // Restores the process's current directory after the dialog closes.
            dlg.RestoreDirectory = true;

            bool exportfile = (DialogResult.OK == dlg.ShowDialog());
            // A name is returned only if the file exists when the dialog closes.
            if (exportfile && !string.IsNullOrEmpty(dlg.FileName) 
                && File.Exists(dlg.FileName))
            {
                return dlg.FileName;
            }
            return string.Empty;
        }

        public static System.IO.DriveInfo PromptDriveSelect(DriveType driveType)
        {
            DriveSelect driveSelect = new DriveSelect(driveType)
            {
                Topmost = true // Ensure it stays on top
            };
            // Show the dialog and check the response
           driveSelect.ShowDialog();

            // Null if the user cancelled or closed the window without confirming.
            return driveSelect.DriveSelected;
        }

        public static string PromptUserPassword(string title, string msg)
        {
            PasswordPopup  passwordPopup = new PasswordPopup(title, msg)
            {
                Topmost = true // Ensure it stays on top
            };
            // Show the dialog and check the response
            passwordPopup.ShowDialog();

            // A confirmed password is never empty, so an empty string always means no password was
            // given.
            return passwordPopup.IsConfirmed ? passwordPopup.Password : string.Empty;
        }
    }
}
