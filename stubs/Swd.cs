// Stand-in for the host framework's SWD definitions (not available here): the parameters a driver
// hands its steps, the SWD request bytes and the ARM debug register values.
using System;
using System.Numerics;
using AlgoFoundation;

namespace AlgoSwd
{
    /// <summary>
    /// Parameters the SWD steps of a driver share.
    /// </summary>
    [Serializable]
    public class SwdParameters
    {
        public int DutId { get; set; }

        public VoltageLevels IoVoltage { get; set; }

        /// <summary>
        /// DP SELECT value: AP number in bits 31:24.
        /// </summary>
        public uint ApSelectInitVal { get; set; }

        public uint ApCswInitValue { get; set; }

        public uint NvicBaseAddress { get; set; }

        public uint DwtBaseAddress { get; set; }

        public uint FlashStartAddress { get; set; }

        public uint McuId { get; set; }

        public uint McuFlashSize { get; set; }

        public bool IWDGon { get; set; }

        public uint DP_ID { get; set; }
    }

    /// <summary>
    /// SWD request bytes: start as bit 7, then APnDP, RnW, A2, A3, parity, stop and park as bit 0.
    /// </summary>
    public static class SwdCommand
    {
        public static readonly byte SWD_DP_IDCODE_RD = Request(false, true, 0x0);
        public static readonly byte SWD_DP_ABORT_WR = Request(false, false, 0x0);
        public static readonly byte SWD_DP_CTRLSTAT_RD = Request(false, true, 0x4);
        public static readonly byte SWD_DP_CTRLSTAT_WR = Request(false, false, 0x4);
        public static readonly byte SWD_DP_SELECT_WR = Request(false, false, 0x8);
        public static readonly byte SWD_DP_RDBUFF_RD = Request(false, true, 0xC);
        public static readonly byte SWD_AP_CSW_RD = Request(true, true, 0x0);
        public static readonly byte SWD_AP_CSW_WR = Request(true, false, 0x0);
        public static readonly byte SWD_AP_TAR_RD = Request(true, true, 0x4);
        public static readonly byte SWD_AP_TAR_WR = Request(true, false, 0x4);

        /// <summary>
        /// The AP IDR sits at register 0x0C of bank 0xF.
        /// </summary>
        public static readonly byte SWD_AP_IDR_RD = Request(true, true, 0xC);

        private static byte Request(bool accessPort, bool read, int address)
        {
            int bits = (accessPort ? 8 : 0) | (read ? 4 : 0) | ((address >> 2) & 1) << 1 | ((address >> 3) & 1);
            return (byte)(0x81 | bits << 3 | (BitOperations.PopCount((uint)bits) & 1) << 2);
        }
    }

    public static class SwdRegisterBits
    {
        public const uint SWD_DP_CTRLSTAT_CSYSPWRUPREQ = 1u << 30;
        public const uint SWD_DP_CTRLSTAT_CDBGPWRUPREQ = 1u << 28;
        public const uint SWD_DP_CTRLSTAT_ORUNDETECT = 1u << 0;

        /// <summary>
        /// Both power-up requests with their acknowledge bits.
        /// </summary>
        public const uint SWD_DP_CTRLSTAT_CSYSDBGPWRUP_MSK = 0xF0000000;

        public const uint SWD_AP_CSW_32BIT = 0x2;
        public const uint SWD_AP_CSW_ADDRINC = 0x10;

        /// <summary>
        /// DHCSR control bits carry the write key 0xA05F in the upper half.
        /// </summary>
        public const uint DHCSR_C_DEBUGEN = 0xA05F0000 | 1u << 0;
        public const uint DHCSR_C_HALT = 0xA05F0000 | 1u << 1;
        public const uint DHCSR_S_HALT = 1u << 17;
        public const uint DEMCR_VC_CORERESET = 1u << 0;

        /// <summary>
        /// AIRCR bits carry the write key 0x05FA in the upper half.
        /// </summary>
        public const uint AIRCR_SYSRESETREQ = 0x05FA0000 | 1u << 2;
    }

    /// <summary>
    /// Offsets of the debug registers from the NVIC base, 0xE000E000.
    /// </summary>
    public static class SwdAddressOffset
    {
        public const uint AIRCR_ADDR_OFFSET = 0xD0C;
        public const uint DHCSR_ADDR_OFFSET = 0xDF0;
        public const uint DEMCR_ADDR_OFFSET = 0xDFC;
    }
}
