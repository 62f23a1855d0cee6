/*
 * Builds a modal message box with a caption, text that may carry <b>…</b> markup, an optional
 * picture and one of four button layouts. The second constructor runs the first for component
 * setup, places the buttons, converts and shows the bitmap, then renders the text into the
 * UserMessage inlines. The Yes/OK and No buttons set DialogResult, which closes a window opened
 * with ShowDialog and returns true or false to the caller. CustomCommand supplies two routed
 * commands with keyboard gestures.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Documents;
using System.Windows.Media.Imaging;
using DraveTec;
using System.Text.RegularExpressions;

namespace CyriDex
{
    /// <summary>
    /// Interaction logic for CustomUserDialog.xaml
    /// </summary>
    public partial class CustomUserDialog : Window
    {
        public CustomUserDialog()
        {
            InitializeComponent();
            DataContext = this;
        }

        public CustomUserDialog(string caption, string textMessage="", Bitmap bmp=null, UserDialogButtons buttons = UserDialogButtons.OK)
            :this()
        {
            Title = caption;
            ShowButtons(buttons);
            if (bmp != null)
            {
                this.imageShowMe.Source = BitmapToImageSource(bmp);
                // The window grows by a tenth of the picture's pixel size; a 400 by 200 bitmap
                // adds 40 to the width and 20 to the height.
                this.Width += bmp.Width/10d;
                this.Height += bmp.Height/10d;
            }
            ShowMessage(textMessage);
        }
        /// <summary>
        /// Displays a text in the Label but also supports pre-declared bold text by enclosing it in <b> and </b> within the text
        /// e.g.
        /// This is a <b>demonstration about</b> WPF's capabilities
        /// </summary>
        /// <example>
        /// This is <b>bold</b> text
        /// Also we could <b>include bold</b> or <b>even</b><b>text</b>
        /// </example>
        public void ShowMessage(string text)
        {
            // Each call replaces what was shown before; AddMessage and its siblings append
            // instead.
            ClearMessage();
            //Check if bold markups are contained within the text, if so, we need to split it for 
            //individual parsing of the string
            if (text.IndexOf("<b>", StringComparison.Ordinal) >= 0)
            {
                string pattern = @"<b.*?>(.*?)<\/b>";
                // Regex.Split keeps the text captured by the group, so the pieces alternate
                // between plain and bold. "This is <b>bold</b> text" splits into "This is ",
                // "bold" and " text", and the odd indices are the bold ones. Adjacent tags such as
                // <b>even</b><b>text</b> leave an empty plain piece between them, which is added
                // as an empty run.
                string[] splittedText = Regex.Split(text, pattern);
                for (int i = 0; i < splittedText.Length; i++)
                {
                    if (i > 0 && i % 2 != 0)
                    {
                        AddBoldMessage(splittedText[i]);
                    }
                    else
                    {
                        AddMessage(splittedText[i]);
                    }
                }
            }
            else 
            {
                // Without markup the whole text becomes one plain run.
                UserMessage.Inlines.Add(new Run(text));
            }
        }
        /// <summary>
        /// ShowButtons sets these to say which of the Cancel and No buttons the chosen layout uses.
        /// </summary>
        public bool CancelButtonEnabled { get; set; }
        public bool NoButtonEnabled { get; set; }

        private BitmapImage BitmapToImageSource(Bitmap bitmap)
        {
            using (MemoryStream memory = new MemoryStream())
            {
                // The bitmap is written to memory as BMP and loaded back. OnLoad makes BitmapImage
                // read the whole stream during EndInit, so the stream can be disposed on return
                // without losing the image.
                bitmap.Save(memory, ImageFormat.Bmp);
                memory.Position = 0;
                BitmapImage bitmapimage = new BitmapImage();
                bitmapimage.BeginInit();
                bitmapimage.StreamSource = memory;
                bitmapimage.CacheOption = BitmapCacheOption.OnLoad;
                bitmapimage.EndInit();

                return bitmapimage;
            }
        }
        private void ShowButtons(UserDialogButtons button)
        {
            // Buttons fill grid columns from the right. Yes/OK takes column 2 when it is alone and
            // moves left as No and Cancel are added, and the rightmost button always lands in
            // column 2. A value not listed here leaves the layout and both flags as they were.
            switch (button)
            {
                case UserDialogButtons.OK:
                    buttonYesOK.Content = "OK";
                    Grid.SetColumn(buttonYesOK, 2);
                    CancelButtonEnabled = NoButtonEnabled = false;
                    break;
                case UserDialogButtons.OKCancel:
                    buttonYesOK.Content = "OK";
                    Grid.SetColumn(buttonYesOK, 1);
                    Grid.SetColumn(buttonCancel, 2);
                    CancelButtonEnabled = true; 
                    NoButtonEnabled = false;
                    break;
                case UserDialogButtons.YesNo:
                    buttonYesOK.Content = "Yes";
                    Grid.SetColumn(buttonYesOK, 1);
                    Grid.SetColumn(buttonNo, 2);
                    CancelButtonEnabled = false; 
                    NoButtonEnabled = true;
                    break;
                case UserDialogButtons.YesNoCancel:
                    buttonYesOK.Content = "Yes";
                    Grid.SetColumn(buttonYesOK, 0);
                    Grid.SetColumn(buttonNo, 1);
                    Grid.SetColumn(buttonCancel, 2);
                    CancelButtonEnabled = true; 
                    NoButtonEnabled = true;
                    break;
            }
        }

        public void ClearMessage()
        {
            UserMessage.Inlines.Clear();
        }
        public void AddMessage(string text)
        {
            UserMessage.Inlines.Add(new Run(text));
        }
        public void AddBoldMessage(string text)
        {
            UserMessage.Inlines.Add(new Bold(new Run(text)));
        }
        public void AddItalicMessage(string text)
        {
            UserMessage.Inlines.Add(new Italic(new Run(text)));
        }

        private void OnCancelButtonClick(object sender, RoutedEventArgs e)
        {
        }

        private void OnNoButtonClick(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes a dialog opened with ShowDialog and makes that call
            // return false; the Yes/OK handler below returns true the same way.
            DialogResult = false;
        }

        private void OnYesOKButtonClick(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

    }

    public static class CustomCommand
    {
        /// <summary>
        /// Confirm is bound to Alt+F4 and Cancel to Alt+F5 through their input gesture collections.
        /// </summary>
        public static readonly RoutedUICommand Confirm =
            new RoutedUICommand("Confirm", "Confirm", typeof (CustomCommand),
                new InputGestureCollection()
                {
                    new KeyGesture(Key.F4, ModifierKeys.Alt)
                });
        public static readonly RoutedUICommand Cancel =
            new RoutedUICommand("Cancel", "Cancel", typeof(CustomCommand),
                new InputGestureCollection()
                {
                    new KeyGesture(Key.F5, ModifierKeys.Alt)
                });
    }
}
