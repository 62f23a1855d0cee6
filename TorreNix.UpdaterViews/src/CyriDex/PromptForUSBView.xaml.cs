/*
 * Shows a window that asks how to handle copying to USB. Each of the three button handlers stores
 * a USBCopyOption in USBOption and closes the window, so the caller reads the choice after the
 * window closes. ShowMessage rebuilds the inlines of the message area and turns <b>…</b> spans
 * into bold runs, while the other helpers append plain, bold or italic runs.
 */
using System.Windows;
using System.Windows.Media.Imaging;
using DraveTec;

namespace CyriDex
{
    public partial class PromptForUSBView
    {
        /// <summary>
        /// Only the three button handlers set this; if the window is closed any other way, it keeps
        /// its default value.
        /// </summary>
        public USBCopyOption USBOption { get; private set; }

        public PromptForUSBView()
        {
            InitializeComponent();
            DataContext = this;
        }

        /// <summary>
        /// Chains to the parameterless constructor first, because UserMessage exists only after
        /// InitializeComponent has run.
        /// </summary>
        public PromptForUSBView(string caption, string textMessage = "")
            : this()
        {
            Title = caption;
            ShowMessage(textMessage);
        }

        public void ShowMessage(string text)
        {
            UserMessage.Inlines.Clear();
            // An ordinal search for a literal "<b>"; text without it, including an empty string,
            // becomes a single plain run.
            if (text.IndexOf("<b>", System.StringComparison.Ordinal) >= 0)
            {

                var boldExpr = @"<b.*?>(.*?)<\/b>";
                // Split on bold words
                var words = System.Text.RegularExpressions.Regex.Split(text, boldExpr);
                for (int i = 0; i < words.Length; i++)
                {
                    if (i > 0 && i % 2 != 0)
                        // Create Run for every other element, starting with the second
                        AddBoldMessage(words[i]);
                    else
                        // Create normal Run for other elements
                        AddMessage(words[i]);
                }
            }
            else
            {
                UserMessage.Inlines.Add(new System.Windows.Documents.Run(text));
            }
        }

        public void ClearMessage()
        {
            UserMessage.Inlines.Clear();
        }

        public void AddMessage(string text)
        {
            UserMessage.Inlines.Add(new System.Windows.Documents.Run(text));
        }

        public void AddBoldMessage(string text)
        {
            UserMessage.Inlines.Add(new System.Windows.Documents.Bold(new System.Windows.Documents.Run(text)));
        }

        public void AddItalicMessage(string text)
        {
            UserMessage.Inlines.Add(new System.Windows.Documents.Italic(new System.Windows.Documents.Run(text)));
        }

        private void OnCopyToUSB(object sender, RoutedEventArgs e)
        {
            USBOption = USBCopyOption.CopyToUSB;
            Close();
        }

        private void OnUSBReady(object sender, RoutedEventArgs e)
        {
            USBOption = USBCopyOption.NoCopyRequired;
            Close();
        }


        private void OnCancelButtonClick(object sender, RoutedEventArgs e)
        {
            USBOption = USBCopyOption.Cancel;
            Close();
        }

        private BitmapImage BitmapToImageSource(System.Drawing.Bitmap bitmap)
        {
            using (System.IO.MemoryStream memory = new System.IO.MemoryStream())
            {
                bitmap.Save(memory, System.Drawing.Imaging.ImageFormat.Bmp);
                memory.Position = 0;
                BitmapImage bitmapimage = new BitmapImage();
                bitmapimage.BeginInit();
                bitmapimage.StreamSource = memory;
                // OnLoad reads the whole stream during EndInit, so the image stays usable after
                // the using block disposes the MemoryStream.
                bitmapimage.CacheOption = BitmapCacheOption.OnLoad;
                bitmapimage.EndInit();

                return bitmapimage;
            }
        }
    }
}
