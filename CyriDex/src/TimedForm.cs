/*
 * Shows a standard message box that closes itself after a set number of seconds. ShowMessageBox
 * starts a one-shot thread-pool timer and then blocks in MessageBox.Show. When the timer fires, it
 * finds a top-level window by the caption text and sends it WM_CLOSE, which returns control to
 * ShowMessageBox.
 */
using System;
using System.Windows;
using System.Runtime.InteropServices;

namespace CyriDex
{
    public class TimedForm
    {
        private string caption;
        private int closeInSecond;
        private System.Threading.Timer timeoutTimer;
        private const int WM_CLOSE = 0x10;

        #region DllImports
        [DllImport("user32.dll", EntryPoint = "FindWindow", SetLastError = true)]
        private static extern IntPtr FindWindow(string lpClassName, string lpWindowName);
        [DllImport("user32.dll", EntryPoint = "SendMessage", CharSet = CharSet.Auto)]
        private static extern IntPtr SendMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);
        #endregion

        public TimedForm(string caption, int closedInSeconds)
        {
            this.caption = caption;
            closeInSecond = closedInSeconds;
        }

        /// <summary>
        /// Due time is closeInSecond * 1000 ms with period -1, so the timer fires once; for
        /// example, 3 gives 3000 ms.
        /// </summary>
        public void ShowMessageBox(string message)
        {
            // Setup time to close messagebox popup
            timeoutTimer = new System.Threading.Timer(OnTimerElapsed, null, closeInSecond * 1000, -1);

            // The timer must be started before this call, because Show blocks until the box is
            // closed.
            MessageBox.Show(message, caption, MessageBoxButton.OK, MessageBoxImage.Asterisk);
            timeoutTimer.Dispose();
        }

        private void OnTimerElapsed(object state)
        {
            // A null class name matches a window of any class whose title equals the caption.
            IntPtr mWindow = FindWindow(null, caption);
            if (mWindow != IntPtr.Zero)
                SendMessage(mWindow, WM_CLOSE, IntPtr.Zero, IntPtr.Zero);

            timeoutTimer.Dispose();
        }
    }
}
