/*
 * Holds the constants and settings the MSPM0C programming steps share. Stm32FRegisters gives
 * register addresses, most of the command ones as offsets from FCTRL_BASE. Stm32FRegisterValues
 * gives the bit masks and command codes written to or compared against those registers, and the
 * Program step's nonmain erase combines the two. SwdMSPM0CParameters is the one settings object
 * handed to the power-up, read, verify and program steps. It also carries the SWD design object
 * through which every read, verify and write reaches the device. DeviceFamily names the family
 * stored in those parameters.
 */
using System;
using System.IO;
using AlgoBase;
using AlgoFoundation;
using AlgoPhy;
using AlgoSwd;
using SwdDesignMSPM0C;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using Path = System.IO.Path;
using ViperExceptions;
using Newtonsoft.Json;


namespace AlgoMSPM0C
{
    /// <summary>
    /// Each property returns a fixed address. The FCTRL-based ones add an offset to FCTRL_BASE on
    /// every read, e.g. CMDEXEC_ADDR = 0x400CD000 + 0x1100 = 0x400CE100.
    /// </summary>
    public class Stm32FRegisters
    {
        public static UInt32 FLASH_KEYR { get { return 0x40022004; } }
        public static UInt32 FLASH_OPTKEYR { get { return (0x40022008); } }
        public static UInt32 FLASH_SR { get { return (0x4002200C); } }
        public static UInt32 FLASH_CR { get { return (0x40022010); } }
        public static UInt32 FLASH_OBR { get { return (0x4002201C); } }
        public static UInt32 FLASH_WRPR { get { return (0x40022020); } }
        /// <summary>
        /// Base for every command register below it, so changing it moves all of them together.
        /// </summary>
        public static UInt32 FCTRL_BASE { get { return (0x400CD000); } }
        public static UInt32 CMDEXEC_ADDR { get { return (FCTRL_BASE + 0x1100); } }
        public static UInt32 CMDTYPE_ADDR { get { return (FCTRL_BASE + 0x1104); } }
        public static UInt32 CMDCTL_ADDR { get { return (FCTRL_BASE + 0x1108); } }
        public static UInt32 CMDADDR_ADDR { get { return (FCTRL_BASE + 0x1120); } }
        /// <summary>
        /// Status register that the erase in AlgoMSPM0CWrite compares against the STATCMD_ bits
        /// after setting CMDEXEC.
        /// </summary>
        public static UInt32 STATCMD_ADDR { get { return (FCTRL_BASE + 0x13D0); } }
        public static UInt32 CMDWEPROTA_ADDR { get { return (FCTRL_BASE + 0x11D0); } }
        public static UInt32 CMDBYTEN_ADDR { get { return (FCTRL_BASE + 0x1124); } }
        public static UInt32 CMDDATA0_ADDR { get { return (FCTRL_BASE + 0x1130); } }
        public static UInt32 CMDDATA1_ADDR { get { return (FCTRL_BASE + 0x1134); } }
        public static UInt32 CMDWEPROTB_ADDR { get { return (FCTRL_BASE + 0x11D4); } }
        public static UInt32 CMDWEPROTC_ADDR { get { return (FCTRL_BASE + 0x11D8); } }
        public static UInt32 CMDWEPROTNM_ADDR { get { return (FCTRL_BASE + 0x1210); } }
        public static UInt32 CFGPCNT_ADDR { get { return (FCTRL_BASE + 0x13B4); } }
    }//-------------End of class Stm32FRegisters

    /// <summary>
    /// Bit masks and command codes. The getters return constants, so they can be combined with | at
    /// each use.
    /// </summary>
    public class Stm32FRegisterValues
    {
        public static UInt32 FLASH_SR_MSK { get { return (0x00000015); } }
        public static UInt32 FLASH_CR_UNLOCKED_MSK { get { return (0x000036F7); } }
        public static UInt32 FLASH_CR_PG { get { return (0x00000001); } }
        public static UInt32 FLASH_CR_PER { get { return (0x00000002); } }
        public static UInt32 FLASH_CR_MER { get { return (0x00000004); } }
        public static UInt32 FLASH_CR_OPTPG { get { return (0x00000010); } }
        public static UInt32 FLASH_CR_OPTER { get { return (0x00000020); } }
        public static UInt32 FLASH_CR_START { get { return (0x00000040); } }
        public static UInt32 FLASH_CR_LOCK { get { return (0x00000080); } }
        public static UInt32 FLASH_CR_OPTWRE { get { return (0x00000200); } }
        public static UInt32 FLASH_CR_OBL_LAUNCH { get { return (0x00002000); } }
        public static UInt32 FLASH_SR_EOP { get { return (0x00000020); } }
        public static UInt32 FLASH_KEY1 { get { return (0x45670123); } }
        public static UInt32 FLASH_KEY2 { get { return (0xCDEF89AB); } }
        public static UInt32 FLASH_OBR_RDPRT1 { get { return (0x00000002); } }
        public static UInt32 FLASH_OBR_WDG_SW { get { return (0x00000100); } }
        public static UInt32 FLASH_OBR_BLANK_VAL { get { return (0xFFFFFF00); } }
        public static UInt32 FLASH_OBR_MSK { get { return (0xFFFF7707); } }
        public static UInt32 FLASH_WRPR_MSK { get { return (0x0000ffff); } }
        public static UInt32 OPTION_NUSER_MSK { get { return (0xFFFF0000); } }

        public static UInt32 BLANKSTATE { get { return (0xFFFFFFFF); } }
        public static UInt32 OPTION_BYTE_BLANKSTATE { get { return (0x00FF55AA); } }

        /// <summary>
        /// The STATCMD_ values are single bits of the status word. The erase check expects CMDDONE
        /// | CMDPASS = 0x3 under the mask CMDDONE | CMDPASS | CMDINPROGRESS | FAILVERIFY |
        /// FAILWEPROT = 0x37. If a fail or in-progress bit is set, the masked value is no longer
        /// 0x3.
        /// </summary>
        public static UInt32 ECCGENOVR { get { return (0x00020000); } }
        public static UInt32 STATCMD_CMDDONE { get { return (0x00000001); } }
        public static UInt32 STATCMD_CMDPASS { get { return (0x00000002); } }
        public static UInt32 STATCMD_CMDINPROGRESS { get { return (0x00000004); } }
        public static UInt32 STATCMD_FAILWEPROT { get { return (0x00000010); } }
        public static UInt32 STATCMD_FAILVERIFY { get { return (0x00000020); } }
        public static UInt32 STATCMD_FAILMISC { get { return (0x00001000); } }
        /// <summary>
        /// Command type codes are ORed together into CMDTYPE. The sector erase writes ERASE_CMD |
        /// A_FLASH_SECTOR_CMD = 0x2 | 0x40 = 0x42.
        /// </summary>
        public static UInt32 PROGRAM_CMD { get { return (0x00000001); } }
        public static UInt32 ERASE_CMD { get { return (0x00000002); } }
        public static UInt32 ENTIRE_FLASH_BANK_CMD { get { return (0x00000050); } }
        public static UInt32 A_FLASH_SECTOR_CMD { get { return (0x00000040); } }
        public static UInt32 READ_VERIFY_CMD { get { return (0x00000003); } }
        public static UInt32 BLANK_VERIFY_CMD { get { return (0x00000006); } }
        /// <summary>
        /// Written to CMDEXEC to launch the command already set up in CMDTYPE and CMDADDR.
        /// </summary>
        public static UInt32 EXECUTE_CMD { get { return (0x00000001); } }
        public static UInt32 NOT_EXECUTE_CMD { get { return (0x00000000); } }

    }//-------------End of class Stm32FRegisterValues

    /// <summary>
    /// Serializable settings shared by the steps. DutId, IoVoltage and ApCswInitValue come from
    /// SwdParameters; the steps read them for logging, supply voltage and the AP CSW value.
    /// </summary>
    [Serializable]
    public class SwdMSPM0CParameters : SwdParameters
    {
        /// <summary>
        /// The constructor leaves this null, yet the read, verify and program steps call it on
        /// every operation, so it must be assigned before they run.
        /// </summary>
        public SwdDesignMSPM0C.AlgoSwdDesignMSPM0C AlgoSwdDesignStm32F;
        /// <summary>
        /// Handed unchanged to SWD_StartWriteBlockDma for each programmed slice; defaults to 20.
        /// </summary>
        public UInt32 ProgDelay;

        #region Constructor
        public SwdMSPM0CParameters() : base()
        {
            AlgoSwdDesignStm32F = null;
            ProgDelay = 20;
            // The default equals the start offset that the parameterless ImageSpecialFeatureInv
            // uses.
            OptionBytesStartAddress = 0x1FFFF800;
            FamilyType = DeviceFamily.MSPM0Cxx;
            // The sector layout values start at zero until set through the properties below.
            TotalSectorCount = 0;
            StartSectorFlash0 = 0;
            StartSectorFlash1 = 0;
            StartSectorFlash0IFR = 0;
        }
        #endregion

        public UInt32 OptionBytesStartAddress { get; set; }

        public DeviceFamily FamilyType { get; set; }
        public UInt32 TotalSectorCount { get; set; }
        public UInt32 StartSectorFlash0 { get; set; }
        public UInt32 StartSectorFlash1 { get; set; }
        public UInt32 StartSectorFlash0IFR { get; set; }

    }//-----------End of parameter class

    /// <summary>
    /// The family stored in FamilyType; the parameter constructor picks MSPM0Cxx.
    /// </summary>
    public enum DeviceFamily
    {
        MSPM0Cxx = 0,
        MSPM0Gxx = 1,
    }
}
