/*
 * Specializes firmware handling for weld set files. PrivitixWeldSet reuses the base constructor,
 * which reads the header and, through the override at the end, takes the whole file name without
 * extension as the version. SetWeldSetDevFormat() then maps the header type and LE file type to a
 * format number, and that number drives FileFormat and the extension in FirmwareName.
 * PrivitixWeldSetInfo is a value snapshot of these fields for display.
 */
using System;
using System.IO;
using LEAL;
using LEAL.FileOps;
using LEAL.ArcLink;

namespace SydeRen
{
    public struct PrivitixWeldSetInfo
    {
        public string FileName { get; set; }
        public string FirmwareName { get; set; }
        public string FirmwareType { get; set; }//weld, no string
        public string FileFormat { get; set; }  //V7, V8, V-  //use this to distinguish weld sets and gun files in UI
        public uint Address { get; set; }
        public uint Size { get; set; }
        public uint Checksum { get; set; }
        public int WeldSetDevFormat { get; set; }  //7, 8, -1
    }

    [Serializable]
    public class PrivitixWeldSet : PrivitixFirmware
    {
        /// <summary>
        /// The base constructor runs first and calls the overridden FirmwareName while
        /// _weldSetDevFormat is still 0, so the initial display snapshot gets the ".pwz" suffix.
        /// The fields below are set only after that.
        /// </summary>
        public PrivitixWeldSet(string fileName, FirmwareFileType fileType, uint address) : base(fileName, fileType, address)
        {
            _fileType = (FileType)20;  //init as unknown, a bit useless
            _weldSetDevFormat = -1;
            _dataStructure = null;
            _platform = PlatformType.Undefined;
        }

        private Enum _dataStructure; //arbitor data structure: Heading, FullBeads, ...
        private PlatformType _platform;    
        private int _weldSetDevFormat;  //Device weld set application version: Embedded weld set uses record V7 and V8
        private FileType _fileType;

        public override string DataStructure { get { return _dataStructure?.ToString() ?? string.Empty; } }
        /// <summary>
        /// Format 8 gives "V8", and any negative format gives "V-".
        /// </summary>
        public override string FileFormat { get { return _weldSetDevFormat >= 0 ? "V" + _weldSetDevFormat.ToString(): "V-"; } }
        public override string FilePlatform { get { return _platform.ToString(); } }
        public FileType FileType { get { return _fileType; } }
        /// <summary>
        /// Formats 1 and below, including -1, append ".pwz"; higher formats append ".weldsetv" plus
        /// the number, so "abc" with format 9 becomes "abc.weldsetv9".
        /// </summary>
        public override string FirmwareName
        {
            get
            {
                if (FileName == string.Empty)
                {
                    return FileName;
                }
                return FileName + (_weldSetDevFormat <= 1 ? ".pwz" : ".weldsetv" + _weldSetDevFormat.ToString());
            }
        }
        /// <summary>
        /// A case-insensitive prefix test on the extension, so both ".weldsetv8" and ".PWZ" match.
        /// </summary>
        public static bool IsWeldSetFileName(string fileName)
        {
            if (string.IsNullOrEmpty(fileName)) {
                return false;
            }
            string ext = Path.GetExtension(fileName).ToLower();
            return ext.StartsWith(".weldsetv") || ext.StartsWith(".pwz");
        }
        public int WeldSetDevFormat { 
            get 
            {
                return _weldSetDevFormat;
            }
            set 
            {
                _weldSetDevFormat = value; //caution set
            }
        }
        public void SetWeldSetDevFormat(int weldSetFormat)
        {
            _weldSetDevFormat = weldSetFormat;
        }
        /// <summary>
        /// Built fresh on each read, so it reflects current values; because it is a struct, edits
        /// to it do not reach this object.
        /// </summary>
        public PrivitixWeldSetInfo WeldSetInfo
        {
            get
            {
                return new PrivitixWeldSetInfo { FileName = FileName, FirmwareName = FirmwareName, Address = Address, Size = Size, WeldSetDevFormat = _weldSetDevFormat, Checksum = Checksum, FirmwareType = FirmwareFileTypeString, FileFormat = FileFormat };
            }
        }

        private string _fwVersion = string.Empty;

        /// <summary>
        /// Only meaningful after the header read. For LE files it maps WeldSetV7–V11 to 7–11 and
        /// other types to -1; "PWZ" gives 1 and anything else gives -1. The base header read sets
        /// only "LE" or "NO", so the "PWZ" branch needs FirmwareHeaderType assigned through its
        /// setter. Always returns true.
        /// </summary>
        public bool SetWeldSetDevFormat()
        {
            if (FirmwareHeaderType == "LE")
            {
                if (PrivitixFileType == FileType.WeldSetV7)
                {
                    _weldSetDevFormat = 7;
                }
                else if (PrivitixFileType == FileType.WeldSetV8)
                {
                    _weldSetDevFormat = 8;
                }
                else if (PrivitixFileType == FileType.WeldSetV9)
                {
                    _weldSetDevFormat = 9;
                }
                else if (PrivitixFileType == FileType.WeldSetV10)
                {
                    _weldSetDevFormat = 10;
                }
                else if (PrivitixFileType == FileType.WeldSetV11)
                {
                    _weldSetDevFormat = 11;
                }
                else
                {
                    _weldSetDevFormat = -1;
                }
            }
            else if (FirmwareHeaderType == "PWZ")
            {
                _weldSetDevFormat = 1;
            }
            else
            {
                _weldSetDevFormat = -1;
            }

            return true;
        }

        /// <summary>
        /// Replaces the base logic, so the version is the file name without extension, and
        /// "set_01.pwz" gives "set_01". Checksum is left as the header read set it.
        /// </summary>
        protected override void SetFirmwareVersionAndChecksum(string path)
        {
            FirmwareVersion = Path.GetFileNameWithoutExtension(path);
        }
    }
}
