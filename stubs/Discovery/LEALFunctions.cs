// Stand-in for the machine communication library's dialog helpers (LEAL.LEALFunctions, also spelt GARSAREXFunctions),
// used by the GarroRix connect dialogs: the system dialog font, and the size of a help tooltip.
using System;
using System.Drawing;
using System.Windows.Forms;

namespace LEAL
{
    public static class LEALFunctions
    {
        /// <summary>Gives the dialog the system's message-box font.</summary>
        public static void FixDialogFont(Control control)
        {
            Font font = SystemFonts.MessageBoxFont;
            if (control != null && font != null)
                control.Font = font;
        }

        /// <summary>
        /// The size of a tooltip showing title and text wrapped to no wider than maxSize, and no smaller than minSize.
        /// </summary>
        public static Size AdjustFlyoverHelpSize(string text, string title, Font font, Size size, Size maxSize, Size minSize, bool isBalloon)
        {
            int margin = isBalloon ? 24 : 8;
            int width = Math.Min(size.Width, maxSize.Width) - margin;
            if (width < 1) width = 1;
            TextFormatFlags flags = TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix;
            Size body = TextRenderer.MeasureText(text ?? string.Empty, font, new Size(width, int.MaxValue), flags);
            int height = body.Height + margin;
            if (!string.IsNullOrEmpty(title))
            {
                using (Font bold = new Font(font, FontStyle.Bold))
                    height += TextRenderer.MeasureText(title, bold, new Size(width, int.MaxValue), flags).Height;
            }
            if (maxSize.Height > 0) height = Math.Min(height, maxSize.Height);
            return new Size(Math.Max(width + margin, minSize.Width), Math.Max(height, minSize.Height));
        }
    }
}
