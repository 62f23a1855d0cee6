// Stand-in for the machine communication library (LEAL): its attribute, action, class and file-type constants.
// Only the members the project's files use. Members that the callers spell in several ways share one value;
// the numbers are the stand-in's own except where the callers fix them (bare numbers in the code).
namespace LEAL.ArcLink
{
    public static class Attributes
    {
        public enum General
        {
            OBJ_CLASS = 1,
            VENDOR_ID = 2,
            SILICON_SERIAL_NUMBER = 3,
            EMBEDDED_OBJECT_ID = 4,
            EmbObjNumberAttribute = EMBEDDED_OBJECT_ID,
            MODEL_NUMBER = 5,
            ModuleModelNumber = MODEL_NUMBER,
            MODEL_NAME = 6,
            VERSION = 7,
            SoftwareVersion = VERSION,
            HW_REV = 8,
            HardwareRevision = HW_REV,
            NodeAddress = 9,
            BOOTSTRAP = 10,
            HEARTBEAT_DISABLE = 11,
            PROGRAM_IMAGE = 12,
            BUS_AVAILABLE = 13,
            MachineIMSMapped = 14,
            RESTORE_DEFAULTS = 15,
            LCS_MOD_COLD_RESET_ATTR = 16,
        }

        public enum Module
        {
            IBOARDSN = 28680,
            BOOTREV = 28688,
            FIRM_BCHKSUM = 28689,
            PARAMREV = 28690,
            FIRM_PCHKSUM = 28691,
            MAINREV = 28692,
            FIRM_MCHKSUM = 28693,
            FPGAVERST = 28697,
            FPGACS = 28701,
            DSPYNUM = 28706,
            BC_LDR_CHECKSUM_ATTR = 28720,
            LCS_SW_VERSION_ATTR = 28721,
            SYSCFG_WC_ATTR_DATE = 28730,
            SYSCFG_WC_ATTR_TIME = 28731,
            INSTPROG_CSU = 28743,
            INSTPROG_VERSTR = 28744,
        }

        public enum WeldController
        {
            USERWDATANAME = 30800,
            Weld_Set_BuildTO = USERWDATANAME,
            USERWDATACKSUM = 30801,
            Weld_Set_Checksum = USERWDATACKSUM,
            USERWDATA2NAME = 30802,
            Weld_Set_2_BuildTO = USERWDATA2NAME,
            USERWDATA2CKSUM = 30803,
            Weld_Set_2_Checksum = USERWDATA2CKSUM,
            USERWDATALNAME = 30804,
            User_Set_BuildTO = USERWDATALNAME,
            USERWDATALCKSUM = 30805,
            User_Set_Checksum = USERWDATALCKSUM,
            Weld_Set_BuildTO_D = 30806,
            Weld_Set_Checksum_D = 30807,
            Weld_Dev_Version = 30831,
        }

        public enum Ethernet
        {
            IPAddress = 520,
            IpAddress = IPAddress,
            SYS_WC_ATTR_ENET_IP_ADDRESS = 521,
            CurrentIpAddress = 522,
            SYS_WC_ATTR_ENET_DHCP_ENABLED = 523,
        }

        public enum Wifi
        {
            IPAddress = 520,
        }

        public enum PFC
        {
            PFC_WC_ATTR_TRUE_BOOTSTRAP = 700,
        }

        public enum UserInterface
        {
            DISPLAY_TYPE = 800,
        }
    }

    public static class Actions
    {
        public enum General
        {
            CLOSE_FILE = 26,
            FLASHRECORDBYTABLE = 40,
        }
    }

    /// <summary>Report groups of a module (read as longs in the update report).</summary>
    public enum A15_DataGroups
    {
        EECodeBootVer = 28760,
        EECodeRevVer = 28761,
        EEParamRevNum = 28762,
    }

    public enum ObjectClass
    {
        Sequencer = 0,
        Controller = 1,
        SYSCTRL_CONTROLLER = Controller,
        ETHERNET = 0x10,
        Ethernet = ETHERNET,
        LEAL_OBJECT_ETHERNET = ETHERNET,
        SYSCTRL_NETWORK_LAYERS = 0x11,
        WIFI = 0x12,
        Wifi = WIFI,
        WiFi = WIFI,
        LEAL_OBJECT_WIFI = WIFI,
        PFC = 0x13,
        Pfc = PFC,
        LEAL_OBJECT_PROCESS_MANAGER = 0x14,
        LEAL_OBJECT_PROCESS_MANAGER_EXTENDED = 0x15,
        USER_INTERFACE = 0x20,
        REMOTE_USER_INTERFACE = 0x21,
        PENDANT_USER_INTERFACE = 0x22,
        GUI_USER_INTERFACE = 0x23,
        GUI_WORK_CELL_INTERFACE = 0x24,
        AUTOMATION_INTERFACE_CONTROLLER = 0x25,
        AUTOMATION_INTERFACE_PENDANT = 0x26,
        EV_CHARGER_CONTROLLER = 0x30,
        EV_CHARGER_POWER = 0x31,
        EV_CHARGER_INTERFACE = 0x32,
        WeldResults = 0x40,
        INV_OBJ_ID = 0x8000,
        SequencerAlt = INV_OBJ_ID,
        ControlProprietary = 0x8001,
    }

    /// <summary>File types of the flash map; a flash record's type id is one of these numbers.</summary>
    public enum FirmwareFileType
    {
        Boot = 1,
        BootCode = Boot,
        LCS_FIRMWARE_FILE_BOOT_REC = Boot,
        Main = 2,
        MainCode = Main,
        LCS_FIRMWARE_FILE_MAIN_IMAGE = Main,
        Param = 3,
        ParameterFile = Param,
        EEInit = Param,
        FPGA = 4,
        FPGACode = FPGA,
        FGen = 5,
        FGEN = FGen,
        FGENCode = FGen,
        DSP = 6,
        DSPCode = DSP,
        SWBD = 7,
        WeldSet = 8,
        WeldSet1 = WeldSet,
        WeldConfigFile = WeldSet,
        LCS_FIRMWARE_FILE_WELDSET_APP = WeldSet,
        SYSTEMWELDSET_FIRMWARE_TYPE = WeldSet,
        WeldSet2 = 9,
        WeldConfig2File = WeldSet2,
        MSP_BOOT = 10,
        LCS_FIRMWARE_FILE_APPLICATION_IMAGE = 11,
        LCS_FIRMWARE_FILE_WELDSET_COMBINED = 12,
        LCS_FIRMWARE_FILE_WEB_INTERFACE = 13,
        LCS_FIRMWARE_FILE_PRU_IMAGE = 14,
        WeldSetUser = 15,
        UserWeldSetName = WeldSetUser,
        CustomWeldSet = WeldSetUser,
        USERWELDSET_FIRMWARE_TYPE = WeldSetUser,
        LCS_FIRMWARE_FILE_CUSTOM_WELDSET_COMBINED = WeldSetUser,
        LCS_FIRMWARE_FILE_PK_PRU_IMAGE = 16,
        LCS_FIRMWARE_FILE_CO_PROC_IMAGE = 17,
        LCS_FIRMWARE_FILE_WIFI = 18,
        PSEE2Main = 19,
        Version = 20,
        FPGA_PS = 21,
        NonModuleFile = 22,
        FFT_QA_TOOL = 0xFFFF,
    }

    public enum PropertyType
    {
        Unknown = 0,
        PT_BOOL = 1,
        PT_UCHAR = 2,
        PT_USHORT = 3,
        PT_ULONG = 4,
        PT_STRING = 5,
        PT_UTCTIME = 6,
    }

    public enum AttributeEE
    {
        RAM = 0,
        RE = 1,
    }

    public enum ALError
    {
        ObjectNotFound = 2,
        ActionNotFound = 3,
        AttributeNotFound = 4,
        FileNotOpen = 20,
        BadValue = 21,
        NotConnected = 100,
    }

    public static class ErrorCode
    {
        public const ALError ACTION_NOT_FOUND = ALError.ActionNotFound;
    }

    public static class FIRM_TYPE_ID
    {
        public const ushort FIRM_TYPE_RESERVED1 = 0xFFF0;
        public const ushort FIRM_TYPE_RESERVED2 = 0xFFF1;
        public const ushort FIRM_TYPE_RESERVED3 = 0xFFF2;
    }
}

namespace LEAL.FileOps
{
    public enum FileType
    {
        WeldSetV7 = 7,
        WeldSetV8 = 8,
        WeldSetV9 = 9,
        WeldSetV10 = 10,
        WeldSetV11 = 11,
        NumberOfFwFileTypes = 32,
    }
}
