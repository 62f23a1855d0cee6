/*
 * Checks the rules the update jobs rest on, one small case per row: how a module's software
 * version compared with a record's gives an action; how hardware revisions match; what version and
 * checksum a firmware or weld-set file yields from its name or LE header; how .ini and .lego files
 * are read and when they fail; and which actions each access level allows. Each instance writes
 * its files into its own temp folder through Write and WriteLe, and small subclasses mark
 * configurations validated and expose the protected checks the tests call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using DraveTec;
using LEAL.ArcLink;
using SydeRen;
using TorreNix.UpdaterModels;
using Xunit;

namespace TorreNix.Tests
{
    // The rules the jobs rest on: version and hardware matching, firmware file names and headers, the .ini/.lego
    // reading rules and their errors, and which update actions the access level allows.
    public class RulesTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own folder.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "tnx-rules-" + Guid.NewGuid().ToString("N"));

        public RulesTests()
        {
            Directory.CreateDirectory(dir);
            // Logging is off for every rule test.
            LoggerTests.NewLoggerRun(noLog: true);
        }

        public void Dispose()
        {
            try { Directory.Delete(dir, true); } catch (Exception) { }
        }

        private string Write(string name, string lines)
        {
            string path = Path.Combine(dir, name);
            // | stands for a line break, so a whole file fits in one string.
            File.WriteAllText(path, lines.Replace("|", Environment.NewLine));
            return path;
        }

        // An LE file: "LE", type, size, checksum (big-endian) and version in a 64-byte header, then its body.
        private string WriteLe(string name, int type, string version, uint checksum, int length)
        {
            // Bytes 0 and 1 spell LE and byte 3 holds the type. Bytes 4 to 7 hold the body size
            // and bytes 8 to 11 the checksum, both big-endian, and the ASCII version starts at
            // byte 12.
            var bytes = new byte[length];
            bytes[0] = 0x4C; bytes[1] = 0x45; bytes[3] = (byte)type;
            // BitConverter gives little-endian bytes on the usual platforms, so Reverse makes them
            // big-endian. A file shorter than the header gets size 0: length 40 would otherwise
            // give -24.
            BitConverter.GetBytes((uint)Math.Max(0, length - 64)).Reverse().ToArray().CopyTo(bytes, 4);
            BitConverter.GetBytes(checksum).Reverse().ToArray().CopyTo(bytes, 8);
            Encoding.ASCII.GetBytes(version).CopyTo(bytes, 12);
            string path = Path.Combine(dir, name);
            File.WriteAllBytes(path, bytes);
            return path;
        }

        /// <summary>
        /// Ends with | so a page section can follow directly.
        /// </summary>
        private const string Setup = "[SETUP]|REV=LEALGO VERSION 6.0|SFPAGES=1|";

        // The tests mark a configuration validated through the class's own protected member (its key check refuses all).
        private class Ini : PrivitixIniConfig
        {
            /// <summary>
            /// ConfigFileValid copies ConfigFileReady, so only a file that read counts as
            /// validated.
            /// </summary>
            public Ini(string file) : base(file) { ReadConfigFile(); ConfigFileValid = ConfigFileReady; }
            /// <summary>
            /// Exposes the protected setup check for the revision rows.
            /// </summary>
            public bool SetupValid => ValidateSetup();
        }

        private class Lego : PrivitixLegoConfig
        {
            public Lego(string file) : base(file) { ReadConfigFile(); ConfigFileValid = ConfigFileReady; }
        }

        private class Page : PrivitixSFPage
        {
            /// <summary>
            /// Exposes the protected hardware match for the revision rows.
            /// </summary>
            public bool Match(string hwRev, string configHwRev, string matchList) => CheckHwMatch(hwRev, configHwRev, matchList);
        }

        private static PrivitixUpdaterModule Module(string hwRev, string swVersion)
        {
            var module = new PrivitixUpdaterModule(1, 0, 1234);
            // The test cannot assign HardwareRevision directly, so reflection reaches its setter.
            typeof(PrivitixUpdaterModule).GetProperty("HardwareRevision").SetValue(module, hwRev);
            module.SetSoftwareVersion(swVersion);
            return module;
        }

        /// <summary>
        /// Rows traced: a different base (S20003) gives CHANGE, and a missing or added dash number
        /// is major. Dash numbers compare as numbers, so -10 against -9 is a downgrade. The part
        /// after the dot is minor and compares as a number (1.9 to 1.10 is up) or a letter (B to A
        /// is down). An underscore counts as a dash, and an empty module version gives NO.
        /// </summary>
        [Theory]
        [InlineData("S20002-1", "S20002-1", UpdaterActionEnum.Action_SAMEVERSION)]
        [InlineData("S20002-1", "S20003-1", UpdaterActionEnum.Action_CHANGE)]
        [InlineData("S20002-1", "S2000A-1", UpdaterActionEnum.Action_MINORUPGRADE)]
        [InlineData("S20002", "S20002-1", UpdaterActionEnum.Action_MAJORUPGRADE)]
        [InlineData("S20002-1", "S20002", UpdaterActionEnum.Action_MAJORDOWNGRADE)]
        [InlineData("S20002-1", "S20002-2", UpdaterActionEnum.Action_MAJORUPGRADE)]
        [InlineData("S20002-10", "S20002-9", UpdaterActionEnum.Action_MAJORDOWNGRADE)]
        [InlineData("S20002-1.9", "S20002-1.10", UpdaterActionEnum.Action_MINORUPGRADE)]
        [InlineData("S20002-1.B", "S20002-1.A", UpdaterActionEnum.Action_MINORDOWNGRADE)]
        [InlineData("S20002-1.1", "S20002-1", UpdaterActionEnum.Action_MINORDOWNGRADE)]
        [InlineData("S20002-1", "S20002-1.1", UpdaterActionEnum.Action_MINORUPGRADE)]
        [InlineData("S20002-1.2", "S20002_1.2", UpdaterActionEnum.Action_SAMEVERSION)]
        [InlineData("", "S20002-1", UpdaterActionEnum.Action_NO)]
        public void SoftwareVersionOfModuleAndRecordGiveTheAction(string module, string record, UpdaterActionEnum expected)
        {
            Assert.Equal(expected, new PrivitixSFPage().CheckSwAction(module, record));
        }

        /// <summary>
        /// Rows traced: a different base never matches, and a record without a suffix matches any
        /// suffix of its base. A module suffix that extends the record's (2A to 2A3) matches, while
        /// a different letter does not. With a match list on a bare record, only the listed
        /// suffixes match.
        /// </summary>
        [Theory]
        [InlineData("G1234-2", "G1234-2", "", true)]
        [InlineData("G1235-2", "G1234", "", false)]
        [InlineData("G1234", "G1234-2", "-3", true)]
        [InlineData("G1234-7", "G1234", "", true)]
        [InlineData("G1234-2A", "G1234-2", "", true)]
        [InlineData("G1234-2A3", "G1234-2A", "", true)]
        [InlineData("G1234-2B", "G1234-2A", "", false)]
        [InlineData("G1234-3", "G1234", "-1,-3", true)]
        [InlineData("G1234-4", "G1234", "-1,-3", false)]
        public void HardwareRevisionMatchesOnItsBaseThenItsSuffix(string module, string hwRev, string hwMatch, bool expected)
        {
            Assert.Equal(expected, new Page().Match(module, hwRev, hwMatch));
        }

        /// <summary>
        /// Only .bin, .sav and .rbf names are parsed, so .BIN and a name without extension give an
        /// empty version. The part before the underscore is the version and a hex part after it is
        /// the checksum. A part that is not hex (XYZ), or no underscore, leaves the checksum 0. The
        /// size is the byte count, and with no LE header the header type is NO.
        /// </summary>
        [Theory]
        [InlineData("S20002-1_1A2B3C4D.bin", "S20002-1", 0x1A2B3C4Du)]
        [InlineData("S20002-1_XYZ.sav", "S20002-1", 0u)]
        [InlineData("S20002-1.rbf", "S20002-1", 0u)]
        [InlineData("S20002-1_1A2B.BIN", "", 0u)]
        [InlineData("S20002-1_1A2B", "", 0u)]
        public void PlainFirmwareTakesVersionAndChecksumFromItsNameForKnownExtensionsOnly(string name, string version, uint checksum)
        {
            string path = Path.Combine(dir, name);
            File.WriteAllBytes(path, new byte[8]);

            var fw = new PrivitixFirmware(path, FirmwareFileType.Main, 0u);

            Assert.Equal($"{version} {checksum:X} 8 NO", $"{fw.FirmwareVersion} {fw.Checksum:X} {fw.Size} {fw.FirmwareHeaderType}");
        }

        /// <summary>
        /// The header's version and checksum win when the file has a body past its 64 bytes and a
        /// version. An empty header or a 40-byte file falls back to the name: 1.0.0 and 0xABCD.
        /// </summary>
        [Theory]
        [InlineData("9.9.9", 0x1234u, 80, "9.9.9", 0x1234u)]
        [InlineData("", 0u, 80, "1.0.0", 0xABCDu)]
        [InlineData("9.9.9", 0x1234u, 40, "1.0.0", 0xABCDu)]
        public void LeHeaderGivesVersionAndChecksumBeforeTheFileName(string headerVersion, uint headerChecksum, int length, string version, uint checksum)
        {
            var fw = new PrivitixFirmware(WriteLe("1.0.0_ABCD.bin", 2, headerVersion, headerChecksum, length), FirmwareFileType.Main, 0u);

            Assert.Equal($"{version} {checksum:X}", $"{fw.FirmwareVersion} {fw.Checksum:X}");
        }

        /// <summary>
        /// LE types 7 and 11 become the weld-set format; type 12 or no LE header gives -1. The
        /// version is the whole base name, so 00AB is not read as a checksum, which comes from the
        /// header (0x55) or stays 0.
        /// </summary>
        [Theory]
        [InlineData(7, 7)]
        [InlineData(11, 11)]
        [InlineData(12, -1)]
        [InlineData(-1, -1)]
        public void WeldSetFormatComesFromTheLeTypeAndItsVersionIsTheWholeName(int leType, int format)
        {
            string path = leType < 0 ? Write("Shop_00AB.pwz", "welds") : WriteLe("Shop_00AB.pwz", leType, "", 0x55u, 70);

            var weldSet = new PrivitixWeldSet(path, FirmwareFileType.WeldSet, 0u);
            weldSet.SetWeldSetDevFormat();

            Assert.Equal($"Shop_00AB {format} {(leType < 0 ? 0 : 0x55)}", $"{weldSet.FirmwareVersion} {weldSet.WeldSetDevFormat} {weldSet.Checksum}");
        }

        /// <summary>
        /// The extension matches regardless of case, and a null name gives false.
        /// </summary>
        [Theory]
        [InlineData("MyWelds.PWZ", true)]
        [InlineData("MyWelds.weldsetV9", true)]
        [InlineData("MyWelds.bin", false)]
        [InlineData(null, false)]
        public void BackupAndRestoreTakeOnlyWeldSetFileNames(string name, bool expected)
        {
            Assert.Equal(expected, PrivitixWeldSet.IsWeldSetFileName(name));
        }

        /// <summary>
        /// The REV line must name a known revision, matched regardless of case and with trailing
        /// text allowed, and a page section must follow. ConfigFileReady stays true in every row,
        /// so these are setup checks on a file that did read.
        /// </summary>
        [Theory]
        [InlineData("REV=Lealgo Version 6.0 (2020)", true, true)]
        [InlineData("REV=LEALGO ADVANCED VERSION 1.0", true, true)]
        [InlineData("REV=LEALGO VERSION 7.0", true, false)]
        [InlineData("REV=LEALGO ADVANCED VERSION 2.0", true, false)]
        [InlineData("TITLE=no revision", true, false)]
        [InlineData("REV=LEALGO VERSION 6.0", false, false)]
        public void IniSetupNeedsAKnownRevisionAndAPage(string revLine, bool page, bool expected)
        {
            var ini = new Ini(Write("rev.ini", "[SETUP]|" + revLine + "|SFPAGES=1|" + (page ? "[SFPAGE1]|HW_REV=G1234|SOFT_REV=S1-1" : "")));

            Assert.True(ini.ConfigFileReady);
            Assert.Equal(expected, ini.SetupValid);
        }

        /// <summary>
        /// Rows traced: no SFPAGES leaves the file not ready with no message. An unknown line, a
        /// value with a trailing comma or an address that is not hex is quoted in the message. An
        /// [EEINIT2] section with one page declared fails with no message.
        /// </summary>
        [Theory]
        [InlineData("[SETUP]|REV=LEALGO VERSION 6.0|[SFPAGE1]|SOFT_REV=S1-1", null)]
        [InlineData("[SETUP]|REV=LEALGO VERSION 6.0|JUNK|SFPAGES=1|[SFPAGE1]", "JUNK")]
        [InlineData(Setup + "[SFPAGE1]|SOFT_REV=S1-1,", "SOFT_REV=S1-1,")]
        [InlineData(Setup + "[SFPAGE1]|SOFT_REV=S1-1|[EEINIT2]|E1=1,2,3", null)]
        [InlineData(Setup + "[SFPAGE1]|FILENAME1=a.bin|FILEADDRESS1=0xZZ", "FILEADDRESS1=0xZZ")]
        public void IniReadErrorLeavesTheConfigurationNotReady(string text, string badLine)
        {
            string file = Write("bad.ini", text);
            var config = new SystemConfigModel();

            config.ReadAndValidateConfigFile(file);

            Assert.False(config.ConfigReady);
            // The message joins the file path and the bad line, with no space after the colon.
            Assert.Equal(badLine == null ? null : "Error in " + file + " on this line:" + badLine, config.FileConfig.ErrorMessage);
        }

        /// <summary>
        /// Without a typed key, the indexed FILENAMEn keys of [FILELOADOPTION1] make up the file
        /// list in index order, whatever their order in the file. FILEADDRESS is read as hex and
        /// defaults to 0xFFFFFFFF; FILELOADSTATE1=1 turns UpdateInBoot off; FILERESTART1=1 sets
        /// RequireReset; FILETARGET gives Target; the unindexed FILENAME is dropped.
        /// </summary>
        [Fact]
        public void FlexibleFilesGoInIndexOrderWithTheirOptionsUnlessATypedFileIsGiven()
        {
            string text = "[SETUP]|REV=LEALGO ADVANCED VERSION 1.0|SFPAGES=1|[SFPAGE1]|SOFT_REV=S1-1|[FILELOADOPTION1]|" +
                "FILENAME2=second.swu|FILETYPE2=11|FILETARGET2=2|FILENAME1=first.bin|FILETYPE1=2|FILEADDRESS1=0x100|" +
                "FILELOADSTATE1=1|FILERESTART1=1|FILENAME=ignored.bin";

            var page = new Ini(Write("flex.ini", text)).ConfigRecordList.Single().SfPage;

            Assert.True(page.AdvancedFileLoad);
            Assert.Equal(new[] { "first.bin 100 False True 0", "second.swu FFFFFFFF True False 2" },
                page.Firmwares.Select(f => $"{Path.GetFileName(f.FileName)} {f.Address:X} {f.UpdateInBoot} {f.RequireReset} {f.Target}"));

            // Adding a MAIN key switches the page back to typed files: AdvancedFileLoad goes false
            // and only main.bin is listed.
            File.WriteAllBytes(Path.Combine(dir, "main.bin"), new byte[4]);
            page = new Ini(Write("typed.ini", text.Replace("[FILELOADOPTION1]", "MAIN=main.bin|[FILELOADOPTION1]"))).ConfigRecordList.Single().SfPage;

            Assert.False(page.AdvancedFileLoad);
            Assert.Equal(new[] { "main.bin" }, page.Firmwares.Select(f => Path.GetFileName(f.FileName)));
        }

        [Fact]
        public void ValueWithABracketIsReadAsAValueNotASection()
        {
            // A bracket inside a value does not start a section, so the caption keeps it.
            var ini = new Ini(Write("caption.ini", Setup + "[SFPAGE1]|CAPTION=Cell [A]|HW_REV=G1234|SOFT_REV=S1-1"));

            Assert.Equal("Cell [A]", ini.ConfigRecordList.Single().SfPage.Caption);
        }

        [Fact]
        public void MultipleHardwareAndModuleIdKeysAreRead()
        {
            // MULTIPLE_HW is read from [SETUP] and MODULE_ID from the page.
            var ini = new Ini(Write("keys.ini", Setup + "MULTIPLE_HW=1|[SFPAGE1]|MODULE_ID=3|HW_REV=G1234|SOFT_REV=S1-1"));

            Assert.True(ini.ConfigSetup.MultipleHw);
            Assert.Equal(3, ini.ConfigRecordList.Single().SfPage.ModuleId);
        }

        [Fact]
        public void UserWeldSetKeyNamesThePagesUserWeldSet()
        {
            // The user weld set is written before the .ini that names it, as an LE file of type
            // 11.
            WriteLe("Shop.weldsetv11", 11, "", 0x1234, 80);

            var ini = new Ini(Write("user.ini", Setup + "[SFPAGE1]|SOFT_REV=S1-1|WELDUSER=Shop.weldsetv11"));

            Assert.True(ini.ConfigFileReady);
            var page = ini.ConfigRecordList.Single().SfPage;
            Assert.Equal("Shop.weldsetv11", Path.GetFileName(page.WeldSetUser.FileName));
            // The named weld set becomes the page's only firmware, typed WeldSetUser.
            Assert.Equal(FirmwareFileType.WeldSetUser, page.Firmwares.Single().FirmwareFileType);
        }

        /// <summary>
        /// Rows traced against the [SOFTWARE] map: SKIP and BLOCK keys give those actions. S6-3 has
        /// no key of its own, yet it gets s6.ini through S6-1 and, against that file's S6-4, a
        /// major upgrade. S4-1 gets s4.INI, read despite the upper-case extension, and its
        /// different base gives CHANGE. A named .ini that does not exist, an unlisted S9-1 and a
        /// bare S9 all give NO and no record.
        /// </summary>
        [Theory]
        [InlineData("S1-1", UpdaterActionEnum.Action_SKIP)]
        [InlineData("S3-1", UpdaterActionEnum.Action_BLOCK)]
        [InlineData("S6-3", UpdaterActionEnum.Action_MAJORUPGRADE)]
        [InlineData("S4-1", UpdaterActionEnum.Action_CHANGE)]
        [InlineData("S5-1", UpdaterActionEnum.Action_NO)]
        [InlineData("S9-1", UpdaterActionEnum.Action_NO)]
        [InlineData("S9", UpdaterActionEnum.Action_NO)]
        public void LegoMapsTheModuleSoftwareToAnIniOrAnAction(string software, UpdaterActionEnum expected)
        {
            Write("s6.ini", Setup + "[SFPAGE1]|HW_REV=G1234|SOFT_REV=S6-4");
            Write("s4.INI", Setup + "[SFPAGE1]|HW_REV=G1234|SOFT_REV=S6-4");
            var lego = new Lego(Write("machine.lego", "[SETUP]|REV=LEGO VERSION 1.0|[SOFTWARE]|S1-1=SKIP|S3-1=BLOCK|S4-1=s4.INI|S5-1=none.ini|S6-1=s6.ini"));

            var record = lego.FindConfigRecord(Module("G1234-1", software), TorreNixAccess.Limited, out UpdaterActionEnum action);

            Assert.Equal(expected, action);
            Assert.Equal(expected == UpdaterActionEnum.Action_MAJORUPGRADE ? "s6.ini" : expected == UpdaterActionEnum.Action_CHANGE ? "s4.INI" : null, record?.IniFileName);
        }

        /// <summary>
        /// Rows traced: a major downgrade stands for Limited on an .ini, becomes NO for Service on
        /// a .lego, and stays allowed for Full. The same version is NO for Factory but SAMEVERSION
        /// for Service. CHANGE to another base is NO for Repair and allowed for Distributor.
        /// </summary>
        [Theory]
        [InlineData(false, TorreNixAccess.Limited, "S20002-2", UpdaterActionEnum.Action_MAJORDOWNGRADE)]
        [InlineData(true, TorreNixAccess.Service, "S20002-2", UpdaterActionEnum.Action_NO)]
        [InlineData(true, TorreNixAccess.Full, "S20002-2", UpdaterActionEnum.Action_MAJORDOWNGRADE)]
        [InlineData(true, TorreNixAccess.Factory, "S20002-1", UpdaterActionEnum.Action_NO)]
        [InlineData(true, TorreNixAccess.Service, "S20002-1", UpdaterActionEnum.Action_SAMEVERSION)]
        [InlineData(false, TorreNixAccess.Repair, "S20001-1", UpdaterActionEnum.Action_NO)]
        [InlineData(false, TorreNixAccess.Distributor, "S20001-1", UpdaterActionEnum.Action_CHANGE)]
        public void AccessAndFileTypeDecideWhichActionIsAllowed(bool lego, TorreNixAccess access, string software, UpdaterActionEnum expected)
        {
            string ini = Write("system.ini", Setup + "[SFPAGE1]|HW_REV=G1234|SOFT_REV=S20002-1");
            var config = new SystemConfigModel
            {
                FileConfig = lego ? (PrivitixFileConfig)new Lego(Write("machine.lego", "[SETUP]|REV=LEGO VERSION 1.0|[SOFTWARE]|S20002-1=system.ini")) : new Ini(ini)
            };
            var module = Module("G1234-1", software);

            // No connection is needed: the module list is passed in, and the action lands on the
            // module's DefaultActionEnum.
            new ModuleUpdaterModel(null, config, access).SetConfigAndActionForModules(new List<PrivitixUpdaterModule> { module });

            Assert.Equal(expected, module.DefaultActionEnum);
        }

        /// <summary>
        /// Rows traced: one .lego wins over an .ini, and two .lego files give null even with an
        /// .ini present. Two .ini files give null, and other extensions are ignored.
        /// </summary>
        [Theory]
        [InlineData("a.ini b.lego", "b.lego")]
        [InlineData("a.lego b.lego c.ini", null)]
        [InlineData("a.ini b.ini", null)]
        [InlineData("a.ini x.txt", "a.ini")]
        public void ConfigFileFoundIsTheOnlyLegoElseTheOnlyIni(string files, string expected)
        {
            foreach (string name in files.Split(' '))
            {
                // The files are empty, since only their names count.
                Write(name, string.Empty);
            }

            Assert.Equal(expected, Path.GetFileName(SystemConfigModel.FindConfigFile(dir)));
        }

        [Fact]
        public void ChecksumAddsTheGivenNumberOfBytesWithoutByteOverflow()
        {
            // Three bytes are summed, 0xFF + 0xFF + 0x02 = 0x200, leaving 0x07 out; the sum keeps
            // its high bits instead of wrapping at a byte.
            Assert.Equal(0x200u, TorreNixUtilities.CalculateChecksum(new byte[] { 0xFF, 0xFF, 0x02, 0x07 }, 3));
        }
    }
}
