/*
 * One release-note entry: product, software and an optional document path, with read-only
 * properties derived from that path for display, for example ConfigFile "C:\notes\rel.pdf" gives
 * Document "rel.pdf" and ViewDocument "View".
 */
using System.IO;

namespace DraveTec.CommonDefs
{
    public struct PrivitixWeldReleaseNote
    {
        public string Product { get; set; }
        public string Software { get; set; }
        public string ConfigFile { get; set; }
        public string Document {
            get {
                if (!string.IsNullOrEmpty(ConfigFile)) {
                    return Path.GetFileName(ConfigFile);
                }
                return string.Empty;
            }
        }
        /// <summary>
        /// Empty whenever Document is empty, so the "View" text only appears when a file name could
        /// be taken from the path.
        /// </summary>
        public string ViewDocument {
            get {
                if (!string.IsNullOrEmpty(Document)) {
                    return "View";
                }
                return string.Empty;
            }
        }
        /// <summary>
        /// Checks the raw path, not Document, so a folder-only path such as "C:\notes\" gives true
        /// here while Document and ViewDocument stay empty.
        /// </summary>
        public bool HasDocument {
            get {
                return !string.IsNullOrEmpty(ConfigFile);
            }
        }
    }
}
