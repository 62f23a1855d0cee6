/*
 * Holds one printable label row: hardware, software, label text, a copy count and the copy choices
 * 0 to 8.
 */
namespace TorreNix.UpdaterViewModels
{
    public class PrintLabelInfo
    {
        public string Hardware { get; set; }

        public string Software { get; set; }

        public string Label { get; set; }

        public int Copies { get; set; }

        public int[] CopySelectList { get; set; } = { 0, 1, 2, 3, 4, 5, 6, 7, 8 };
    }
}
