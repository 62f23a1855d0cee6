/*
 * Describes a firmware file to be sent to a device, and parses a fixed-size record from a byte
 * array. The main PrivitixFirmware constructor stores the address and type, reads the file's
 * header when the file exists, then fills version and checksum from the header or else from the
 * file name, and finally builds a PrivitixFirmwareInfo snapshot for display. CheckFlag and
 * KeepCount write through to that snapshot, and FirmwareInfo rebuilds it when the file name
 * changes. Checksum validation sums every byte after the header and compares the total with the
 * header's stored value.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using LEAL;
using LEAL.ArcLink;
using LEAL.FileOps;

namespace SydeRen
{
    /// <summary>
    /// This class is designed for display firmware file names on the update page in UI
    /// </summary>
    [Serializable]
    public class PrivitixFirmwareInfo
    {
        public string FileName { get; set; }
        public string FirmwareName { get; set; }
        public string FirmwareType { get; set; }//weld, no string
        public uint Target { get; set; }  //0: normal pc, 1: USB, 2: FTP, 3: HTTP direct, 4: HTTP proxy
        public bool CheckFlag { get; set; }
        public int KeepCount { get; set; }
        public bool InstallFile { get; set; }


        /// <summary>
        /// Sets KeepCount directly; PrivitixFirmware's KeepCount setter writes into this object the
        /// same way.
        /// </summary>
        public void SetKeepCount(int count)
        {
            KeepCount = count;
        }
    }

    /// <summary>
    /// Subclasses can change parsing through the virtual members. The constructor calls
    /// SetFirmwareVersionAndChecksum, ReadAndValidateHeader and FirmwareName, so overrides of these
    /// run before a subclass constructor body.
    /// </summary>
    [Serializable]
    public class PrivitixFirmware
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="fileName">file name required</param>
        /// <param name="firmwareFileType">file type (number) required</param>
        /// <param name="address">Flash address or zero if no address required</param>
        public PrivitixFirmware(string fileName, FirmwareFileType firmwareFileType, uint address) : this(fileName, (int)firmwareFileType, address, true, firmwareFileType == FirmwareFileType.MSP_BOOT)
        {
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="fileName">file name required</param>
        /// <param name="firmwareFileTypeId">id of the file type (FirmwareFileType) including custom types</param>
        /// <param name="address">Flash address or zero if no address required</param>
        public PrivitixFirmware(string fileName, int firmwareFileTypeId, uint address) : this(fileName, firmwareFileTypeId, address, true, firmwareFileTypeId == (int) FirmwareFileType.MSP_BOOT)
        {
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="fileName">file name required</param>
        /// <param name="firmwareFileTypeId">id of the file type (FirmwareFileType) including custom types</param>
        /// <param name="updateInBoot">if true: update in boot, else: update as an app</param>
        /// <param name="requireReset">if true: update requires resetting the device</param>
        /// <param name="address">Flash address or zero if no address required</param>
        public PrivitixFirmware(string fileName, int firmwareFileTypeId, bool updateInBoot, bool requireReset, uint address) : this(fileName, firmwareFileTypeId, address, updateInBoot, requireReset)
        {
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="fileName">file name required</param>
        /// <param name="firmwareFileTypeId">id of the file type (FirmwareFileType) including custom types</param>
        /// <param name="address">address of file on device</param>
        /// <param name="updateInBoot">if true: update in boot, else: update as an app</param>
        /// <param name="requireReset">if true: update requires resetting the device</param>
        /// <param name="timeOutSeconds">0: default time-out, > 0: # seconds time-out</param>
        /// <param name="target">0: normal pc, 1: USB, 2: FTP, 3: HTTP direct, 4: HTTP proxy, cac</param>
        public PrivitixFirmware(string fileName, int firmwareFileTypeId, uint address, bool updateInBoot = true, bool requireReset = false, uint timeOutSeconds = 0, uint target = 0)
        {
            FileName = fileName;
            FirmwareFileTypeId = firmwareFileTypeId;  //needed for checksum comparison
            // An id that is not a defined FirmwareFileType member is stored as the custom value
            // 0xFFFF, which FirmwareFileTypeString shows as "UNKNOWN"; FirmwareFileTypeId keeps
            // the raw id either way.
            FirmwareFileType = Enum.IsDefined(typeof(FirmwareFileType), FirmwareFileTypeId) ? (FirmwareFileType)FirmwareFileTypeId : (FirmwareFileType)PrivitixCustomFirmwareType;
            FirmwareHeaderType = string.Empty;
            // InitAddress keeps the constructor address, while Address may later move through
            // SetAddress or UpdateAddressAndSize.
            InitAddress = address;
            Address = address;
            // Header parsing needs an existing file; otherwise the object is marked invalid with
            // zero checksum and size, and the remaining steps still run.
            if (!string.IsNullOrEmpty(FileName) && File.Exists(FileName))
            {
                ReadAndValidateHeader(FileName);
            }
            else
            {
                FileValid = false;
                Checksum = 0;
                Size = 0;
            }

            // These defaults are set before SetFirmwareInfo, so the display snapshot starts with
            // CheckFlag true and KeepCount 0.
            _checkFlag = true;
            _keepCount = 0;
            UpdateInBoot = updateInBoot;
            RequireReset = requireReset;
            TimeOut = timeOutSeconds;
            Target = target;

            // Runs after the header read; the file-name fallback inside it only fills a version
            // that is still empty or a checksum that is still 0.
            SetFirmwareVersionAndChecksum(fileName);

            // Built last, so the snapshot sees the final file name, firmware name, type string and
            // flags.
            SetFirmwareInfo();
        }

        /// <summary>
        /// Acts only for the listed extensions, and the match is case-sensitive, so ".BIN" is
        /// skipped. An LE file at least one header long supplies version and checksum from its
        /// header, and the file name then fills whatever is still empty or 0.
        /// </summary>
        protected virtual void SetFirmwareVersionAndChecksum(string path)
        {
            List<string> fileTypeNames = new List<string> { ".bin", ".sav", ".rbf", ".tar", ".swu" };
            string ext = Path.GetExtension(path);

            if (string.IsNullOrEmpty(ext))
            {
                return;
            }

            if (fileTypeNames.Contains(ext))
            {
                if (IsLEFirmware(path))
                {
                    FileHeader fileHeader = new FileHeader();
                    // Keeps ReadFromFile from running on files shorter than the header.
                    if ((long)(ulong)fileHeader.FileHeaderSize <= new FileInfo(path).Length)
                    {
                        fileHeader.ReadFromFile(path);
                        FirmwareVersion = fileHeader.version;
                        Checksum = fileHeader.checksum;
                    }
                }

                ParseFWInfoFromFileName(path, out string version, out uint checksum);
                if (string.IsNullOrEmpty(FirmwareVersion))
                {
                    FirmwareVersion = version;
                }

                if (Checksum == 0)
                {
                    Checksum = checksum;
                }
            }
        }

        /// <summary>
        /// Example: "2.1.0_1A2B3C4D.bin" gives version "2.1.0" and checksum 0x1A2B3C4D, while
        /// "2.1.0.bin" gives checksum 0. A second part that is not valid 32-bit hex throws inside
        /// the try and leaves checksum 0. Split always returns at least one element, so version is
        /// always parts[0].
        /// </summary>
        private void ParseFWInfoFromFileName(string path, out string version, out uint checksum)
        {
            string[] parts = Path.GetFileNameWithoutExtension(path).Split('_');
            version = parts.Length >= 1 ? parts[0] : string.Empty;
            checksum = 0;

            try
            {
                if (parts.Length >= 2)
                {
                    checksum = Convert.ToUInt32(parts[1], 16);
                }
            }
            catch { }
        }

        /// <summary>
        /// An address equal to NonExistAddressAndSize (0xFFFFFFFF) leaves Address unchanged; the
        /// size is always stored.
        /// </summary>
        public void UpdateAddressAndSize(uint address, uint size)
        {
            if (address != NonExistAddressAndSize)
            {
                SetAddress(address);
            }
            SetSize(size);
        }

        public void SetFileName(string fileName)
        {
            FileName = fileName;
        }

        public void SetAddress(uint address)
        {
            Address = address;
        }

        public void SetChecksum(uint checksum)
        {
            Checksum = checksum;
        }

        public void SetSize(uint size)
        {
            Size = size;
        }

        /// <summary>
        /// These are base display values; PrivitixWeldSet overrides DataStructure, FileFormat and
        /// FilePlatform.
        /// </summary>
        public virtual string DataStructure { get { return string.Empty; } }

        public virtual string FileFormat { get { return string.Empty; } }

        public virtual string FilePlatform { get { return string.Empty; } }

        public virtual bool Validated { get { return true; } }

        /// <summary>
        /// This is the default header length used by FirmwareHeaderSize, and through it by
        /// SetDeviceFirmwareParams and CalculateChecksum; overriding FirmwareHeaderSize changes all
        /// three.
        /// </summary>
        protected static int PrivitixFirmwareHeaderSize = 64;

        public static int PrivitixCustomFirmwareType = 0xFFFF;

        /// <summary>
        /// Sentinel meaning "no address" for UpdateAddressAndSize.
        /// </summary>
        public static uint NonExistAddressAndSize = 0xFFFFFFFF;

        public static int MaxNumberFlashRecordToRead = 10;
        public virtual int FirmwareHeaderSize => PrivitixFirmwareHeaderSize;
        public string FileName { get; set; }
        public FirmwareFileType FirmwareFileType { get; set; }
        public bool UpdateInBoot;
        public bool RequireReset;
        public FileType PrivitixFileType { get; set; }  //for LE files only

        public bool InstallFile { get; set; } = true;
        public virtual string FirmwareVersion { get; protected set; } = string.Empty;
        public virtual string FirmwareName => FileName;
        public string FirmwareSerialName { get; set; } //Serial_mcu, powertrain, motion, hand-held, servo, camera
        public string FirmwareHeaderType { get; set; } //LE, PWZ, GUI
        public int FirmwareFileTypeId { get; set; } //convert from either FirmwareFileType enum number or PrivitixLineCheckUnistallType number
        public bool FileValid { get; protected set; }
        /// <summary>
        /// These flags decode Target with the codes listed on PrivitixFirmwareInfo.Target; for 0 or
        /// unlisted values, all four are false.
        /// </summary>
        public bool USBTransfer => Target == 1;
        public bool FTPTransfer => Target == 2;
        public bool HTTPTransfer => Target == 3 || Target == 4;
        public bool HTTPProxyRequired => Target == 4;
        public string FirmwareFileTypeString => FirmwareFileType == (FirmwareFileType)PrivitixCustomFirmwareType ? "UNKNOWN" : FirmwareFileType.ToString();
        public uint TimeOut;
        public uint Target;
        public uint Address { get; protected set; }
        public uint InitAddress { get; protected set; }
        public uint Checksum { get; protected set; }
        public string BinHash { get; set; }
        public uint Size { get; protected set; }
        public string HttpProxy { get; set; }
        protected bool _checkFlag;
        /// <summary>
        /// Writes through to the display snapshot, so FirmwareInfo stays in step without a rebuild.
        /// </summary>
        public bool CheckFlag { 
            get 
            {
                return _checkFlag;
            }
            set 
            {
                _checkFlag = value;
                if (_firmwareInfo != null) {
                    _firmwareInfo.CheckFlag = value;
                }
            }
        }
        protected int _keepCount;
        /// <summary>
        /// Uses the same write-through to the snapshot as CheckFlag.
        /// </summary>
        public int KeepCount {
            get
            {
                return _keepCount;
            }
            set
            {
                _keepCount = value;
                if (_firmwareInfo != null) {
                    _firmwareInfo.KeepCount = value;
                }
            }
        }

        //Set information to display in the UI
        public PrivitixFirmwareInfo _firmwareInfo;

        /// <summary>
        /// Replaces the snapshot with a new one. Only the file-name part of FileName is shown, and
        /// InstallFile starts true whatever the InstallFile property holds.
        /// </summary>
        public void SetFirmwareInfo()
        {
            _firmwareInfo = new PrivitixFirmwareInfo { FileName = Path.GetFileName(FileName), FirmwareName = FirmwareName, FirmwareType = FirmwareFileTypeString, CheckFlag = CheckFlag, KeepCount = KeepCount, Target = Target, InstallFile = true };
        }

        /// <summary>
        /// Rebuilds only when no snapshot exists or the file-name part has changed, for example
        /// after SetFileName. Other changes, such as a different FirmwareName, appear only after an
        /// explicit SetFirmwareInfo.
        /// </summary>
        public PrivitixFirmwareInfo FirmwareInfo
        {
            get
            {
                if (_firmwareInfo == null || _firmwareInfo.FileName != Path.GetFileName(FileName))
                {
                    SetFirmwareInfo();
                }
                return _firmwareInfo;
            }
        }


        /// <summary>
        /// For an LE file, the header supplies the type, the checksum and a size equal to the
        /// header's size field plus the header length. Validity then requires the stored checksum
        /// to equal CalculateChecksum. A file too short for the header returns false with only
        /// FileValid changed. Other files get header type "NO", type 0, checksum 0 and a size equal
        /// to the file length, and they count as valid.
        /// </summary>
        public virtual bool ReadAndValidateHeader(string fileName)
        {
            FileValid = false;
            if (IsLEFirmware(fileName))
            {
                FileHeader fileHeader = new FileHeader();
                if ((ulong)fileHeader.FileHeaderSize > (ulong)new FileInfo(fileName).Length)
                {
                    return false;
                }
                fileHeader.ReadFromFile(fileName);
                FirmwareHeaderType = "LE";
                PrivitixFileType = fileHeader.type;
                Checksum = fileHeader.checksum;
                Size = fileHeader.size + fileHeader.FileHeaderSize;
            }
            else
            {
                FirmwareHeaderType = "NO";
                PrivitixFileType = (FileType)0;
                Checksum = 0;
                Size = (uint)new FileInfo(fileName).Length;
            }

            FileValid = FirmwareHeaderType == "LE" ? Checksum == CalculateChecksum(fileName) : true;  //non-LE products do not need checksum
            return FileValid;
        }

        /// <summary>
        /// Parses a header received as bytes; too few bytes returns false and changes nothing. Only
        /// Size is updated, as the header's size field plus FirmwareHeaderSize; for example, a size
        /// field of 1000 with the default 64 gives 1064.
        /// </summary>
        public virtual bool SetDeviceFirmwareParams(byte[] headerBytes)
        {
            if (headerBytes.Length < (long)(ulong)(uint)FirmwareHeaderSize)
            {
                return false;
            }

            FileHeader fileHeader = new FileHeader();
            fileHeader.SetBytes(headerBytes);
            Size = fileHeader.size + (uint)FirmwareHeaderSize;  //for arc/flash update/compare

            return true;
        }

        /// <summary>
        /// Checks only the first two bytes. A null or empty name, or a missing file, returns false,
        /// and a file shorter than two bytes leaves zeros in the buffer, which also gives false.
        /// </summary>
        public bool IsLEFirmware(string fileName)
        {
            if (string.IsNullOrEmpty(fileName) || !File.Exists(fileName))
            {
                return false;
            }

            byte[] firstBytes = new byte[2];
            using (FileStream fileStream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                fileStream.Read(firstBytes, 0, 2);
            }
            return 0x4C == firstBytes[0] && 0x45 == firstBytes[1];  // "L", "E"
        }

        /// <summary>
        /// Adds every byte from offset FirmwareHeaderSize to the end; for example, a 66-byte file
        /// whose last two bytes are 0x10 and 0x20 gives 0x30. The result is 0 for a file that is
        /// neither LE nor named with a "PWZ" ending in any case, and for a file no longer than the
        /// header.
        /// </summary>
        public virtual uint CalculateChecksum(string fileName)
        {
            uint checksum = 0;
            if (fileName.ToUpper().EndsWith("PWZ") || IsLEFirmware(fileName))
            {
                if (FirmwareHeaderSize < new FileInfo(fileName).Length)
                {
                    byte[] bytes = File.ReadAllBytes(fileName);
                    for (int i = FirmwareHeaderSize; i < bytes.Length; i++)
                    {
                        checksum += bytes[i]; //comparing with the integer checksum stored in file
                    }
                }
            }
            return checksum;
        }
    }

    /// <summary>
    /// Reads a fixed 25-byte layout starting at startIndex: type id in bytes 0–1, address in 2–5,
    /// size in 6–9 and name in 10–24. When fewer than 25 bytes remain, no copy is kept and every
    /// getter returns its invalid marker.
    /// </summary>
    public class PrivitixFirmwareFlashRecord
    {
        public PrivitixFirmwareFlashRecord(byte[] recordBytes, int startIndex)
        {
            if ((recordBytes.Length - startIndex) >= FlashRecordSize)
            {
                _FileRecordBytes = new byte[FlashRecordSize];
                Array.Copy(recordBytes, startIndex, _FileRecordBytes, 0, FlashRecordSize);
            }
        }
        private byte[] _FileRecordBytes;
        public static readonly int FlashRecordSize = 25;
        public static readonly uint InvalidAddressOrSize = 0xFFFFFFFF;
        public static readonly ushort InvalidFileType = 0xFFFF;
        private static readonly int FileTypeStart = 0;
        private static readonly int FileAddressStart = 2;
        private static readonly int FileSizeStart = 6;
        private static readonly int FileNameStart = 10;

        public ushort TypeId
        {
            get
            {
                if (_FileRecordBytes != null)
                {
                    // Each numeric field is read with BitConverter and passed through
                    // Functions.conv_endian before it is returned.
                    return Functions.conv_endian(BitConverter.ToUInt16(_FileRecordBytes, FileTypeStart));
                }
                return InvalidFileType;
            }
        }
        public uint Address
        {
            get
            {
                if (_FileRecordBytes != null)
                {
                    return Functions.conv_endian(BitConverter.ToUInt32(_FileRecordBytes, FileAddressStart));
                }
                return InvalidAddressOrSize;
            }
        }
        public uint Size
        {
            get
            {
                if (_FileRecordBytes != null)
                {
                    return Functions.conv_endian(BitConverter.ToUInt32(_FileRecordBytes, FileSizeStart));
                }
                return InvalidAddressOrSize;
            }
        }
        public string Name
        {
            get
            {
                if (_FileRecordBytes == null)
                {
                    return string.Empty;
                }
                // length is 16, which is the 15 name bytes plus one forced zero. The string
                // therefore always has a terminator and is cut at the first zero byte: "AB"
                // followed by zeros gives "AB", and a full 15-character name is kept whole.
                int length = FlashRecordSize - FileNameStart + 1;
                byte[] fileNameBytes = new byte[length];
                Array.Copy(_FileRecordBytes, FileNameStart, fileNameBytes, 0, length - 1);
                fileNameBytes[length - 1] = 0;
                string name = Encoding.ASCII.GetString(fileNameBytes);
                int end = name.IndexOf('\0');
                return end >= 0 ? name.Substring(0, end) : name;
            }
        }
    }
}
