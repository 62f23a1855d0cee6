/*
 * Attribute carrying one image path string for whatever it decorates.
 */
namespace TorreNix.UpdaterModels {
    public class EnumImagePath : System.Attribute {
        public string ImagePath { get; set; } = null;

        /// <summary>
        /// Stores the argument as given, even null.
        /// </summary>
        public EnumImagePath(string imagePath) {
            ImagePath = imagePath;
        }
    }
}
