/*
 * Holds three fixed-length byte buffers for a mode directory's name (9 bytes), version (7 bytes)
 * and serial number (16 bytes), each starting zero-filled.
 */
using System;
using LEAL;

namespace SydeRen
{
    [Serializable]
    public class ModeDirectoryHeader
    {
        private const int MODE_DIR_NAME_SIZE = 9;
        private const int MODE_DIR_VERSION_SIZE = 7;
        private const int MODE_DIR_SERNUM_SIZE = 16;

        public byte[] MDirName = new byte[MODE_DIR_NAME_SIZE];
        public byte[] MDirVersion = new byte[MODE_DIR_VERSION_SIZE];
        public byte[] MDirSerNum = new byte[MODE_DIR_SERNUM_SIZE];
    }

}
