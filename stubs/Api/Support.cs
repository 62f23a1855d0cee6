// Stand-in for the machine communication library (LEAL): errors, byte-order helpers and the 64-byte "LE" file header.
using System;
using System.IO;
using System.Text;
using LEAL.ArcLink;

namespace LEAL
{
    /// <summary>Error answered by a machine (ArcLink).</summary>
    public class ArcLinkError : Exception
    {
        public ArcLinkError(ALError error, string message, int alid = 0) : base(message)
        {
            this.error = error;
            ALID = alid;
        }

        public ALError error { get; }
        public int ALID { get; }
    }

    public enum ServerError
    {
        ConnectionNotEstablished = 1,
    }

    /// <summary>Error of the link itself (no machine answers).</summary>
    public class ServerException : Exception
    {
        public ServerException(ServerError error) : this(error, null) { }

        public ServerException(ServerError error, string customMessage) : base(customMessage ?? error.ToString())
        {
            this.error = error;
            this.customMessage = customMessage ?? string.Empty;
        }

        public ServerError error { get; }
        public string customMessage { get; }
    }

    /// <summary>Byte-order helpers; other members of this class live in stubs/Discovery.</summary>
    public static partial class Functions
    {
        public static ushort conv_endian(ushort value)
        {
            return (ushort)((value >> 8) | (value << 8));
        }

        public static uint conv_endian(uint value)
        {
            return (value >> 24) | ((value >> 8) & 0xFF00) | ((value << 8) & 0xFF0000) | (value << 24);
        }
    }
}

namespace LEAL.FileOps
{
    /// <summary>
    /// Header at the start of an "LE" file: "LE", u16 type, u32 payload size, u32 checksum (byte sum of the payload),
    /// all big-endian, then the version as ASCII (up to 16 bytes, NUL padded), padded to 64 bytes.
    /// </summary>
    public class FileHeader
    {
        public uint FileHeaderSize => 64;
        public FileType type;
        public uint size;
        public uint checksum;
        public string version = string.Empty;

        public void ReadFromFile(string fileName)
        {
            byte[] bytes = new byte[FileHeaderSize];
            using (FileStream stream = File.OpenRead(fileName))
            {
                stream.Read(bytes, 0, bytes.Length);
            }
            SetBytes(bytes);
        }

        public void SetBytes(byte[] headerBytes)
        {
            type = (FileType)Functions.conv_endian(BitConverter.ToUInt16(headerBytes, 2));
            size = Functions.conv_endian(BitConverter.ToUInt32(headerBytes, 4));
            checksum = Functions.conv_endian(BitConverter.ToUInt32(headerBytes, 8));
            version = Encoding.ASCII.GetString(headerBytes, 12, 16).TrimEnd('\0');
        }

        internal byte[] GetBytes()
        {
            byte[] bytes = new byte[FileHeaderSize];
            bytes[0] = 0x4C;
            bytes[1] = 0x45;
            BitConverter.GetBytes(Functions.conv_endian((ushort)type)).CopyTo(bytes, 2);
            BitConverter.GetBytes(Functions.conv_endian(size)).CopyTo(bytes, 4);
            BitConverter.GetBytes(Functions.conv_endian(checksum)).CopyTo(bytes, 8);
            byte[] text = Encoding.ASCII.GetBytes(version ?? string.Empty);
            Array.Copy(text, 0, bytes, 12, Math.Min(text.Length, 16));
            return bytes;
        }
    }
}
