// Plain stand-in for the programmer's SWD design (not available here): it decodes the driver's SWD
// requests and DMA block calls and carries them out on the SimulatedChip in the programmer's
// socket. Every bool result is true on failure.
using System.Collections.Generic;
using System.Diagnostics;
using System.Numerics;
using AlgoPhy;

namespace SwdDesignMSPM0C
{
    /// <summary>
    /// The SWD link of the programmer: the debug port, AP 0 (the MEM-AP), AP 2 (the security
    /// mailbox) and AP 1 and AP 4, which keep what is written to them.
    /// </summary>
    public class AlgoSwdDesignMSPM0C : FpgaDesign
    {
        private const uint IdCode = 0x6BA02477;
        private const uint FactoryResetCommand = 0x020A;
        private readonly VhdlMB3_V03Api _api;
        private readonly Dictionary<uint, uint> _apRegisters = new Dictionary<uint, uint>();
        private uint _ctrlStat;
        private uint _select;
        private uint _readBuffer;
        private MbApiResponse _blockOutcome;

        public AlgoSwdDesignMSPM0C(VhdlMB3_V03Api api)
        {
            _api = api;
        }

        /// <summary>
        /// Resets the link: the DP registers go back to zero.
        /// </summary>
        public void SwitchJtagToSwd()
        {
            _ctrlStat = 0;
            _select = 0;
            _readBuffer = 0;
        }

        /// <summary>
        /// One read transfer. firstAccess marks the ID read after the switch to SWD; it changes
        /// nothing here.
        /// </summary>
        public bool SWD_Read32(byte request, ref uint value, bool firstAccess)
        {
            return !Decode(request, true, out bool accessPort, out uint address)
                || Transfer(accessPort, true, address, ref value);
        }

        public bool SWD_Write32(byte request, uint value)
        {
            return !Decode(request, false, out bool accessPort, out uint address)
                || Transfer(accessPort, false, address, ref value);
        }

        /// <summary>
        /// Fails unless the read succeeds and (value &amp; mask) == expected.
        /// </summary>
        public bool SWD_Compare32(byte request, uint expected, uint mask)
        {
            uint value = 0;
            return SWD_Read32(request, ref value, false) || (value & mask) != expected;
        }

        /// <summary>
        /// One 32-bit write through the selected MEM-AP: TAR, then DRW.
        /// </summary>
        public bool SWD_WriteMemSet(uint address, uint value)
        {
            return Transfer(true, false, 0x4, ref address) || Transfer(true, false, 0xC, ref value);
        }

        /// <summary>
        /// One 32-bit read through the selected MEM-AP: TAR, the posted DRW read, then RDBUFF.
        /// </summary>
        public bool SWD_ReadMemSet(ref uint value, uint address)
        {
            return Transfer(true, false, 0x4, ref address) || Transfer(true, true, 0xC, ref value)
                || Transfer(false, true, 0xC, ref value);
        }

        /// <summary>
        /// Polls the word at address until (value &amp; mask) == expected, for up to timeout
        /// microseconds.
        /// </summary>
        public bool SWD_CompareMemSet(uint address, uint expected, uint mask, uint timeout = 0)
        {
            var timer = Stopwatch.StartNew();
            while (true)
            {
                uint value = 0;
                bool fail = SWD_ReadMemSet(ref value, address) || (value & mask) != expected;
                if (!fail || timer.Elapsed.TotalMicroseconds >= timeout)
                {
                    return fail;
                }
            }
        }

        /// <summary>
        /// Starts programming bytes [offset, offset + length) of the loaded region data at the
        /// region's start plus offset.
        /// </summary>
        public MbApiResponse SWD_StartWriteBlockDma(uint offset, uint length, uint csw, uint delay)
        {
            return StartBlock(offset, length, true);
        }

        /// <summary>
        /// Starts comparing the chip with bytes [offset, offset + length) of the loaded region data.
        /// </summary>
        public MbApiResponse SWD_StartVerifyBlockDma(uint offset, uint length)
        {
            return StartBlock(offset, length, false);
        }

        /// <summary>
        /// The outcome of the block last started.
        /// </summary>
        public MbApiResponse SWD_WaitBlockDma(uint offset, uint length)
        {
            return _blockOutcome ?? new MbApiResponse(true, "No block was started.");
        }

        /// <summary>
        /// Reads length bytes of chip memory from an absolute address into data.
        /// </summary>
        public MbApiResponse SWD_ReadBlockDma(uint address, int length, byte[] data)
        {
            SimulatedChip chip = _api.LinkChip;
            if (chip == null || chip.Locked)
            {
                return new MbApiResponse(true, "No device answers on SWD.");
            }
            for (int i = 0; i < length; i++)
            {
                data[i] = chip.ReadByte(address + (uint)i);
            }
            return new MbApiResponse(false, string.Empty);
        }

        private MbApiResponse StartBlock(uint offset, uint length, bool write)
        {
            _blockOutcome = null;
            SimulatedChip chip = _api.LinkChip;
            byte[] data = _api.RegionData;
            if (chip == null || chip.Locked)
            {
                return new MbApiResponse(true, "No device answers on SWD.");
            }
            if (data == null || offset + length > data.Length)
            {
                return new MbApiResponse(true, "The block lies outside the loaded region data.");
            }
            _blockOutcome = new MbApiResponse(false, string.Empty);
            for (uint i = offset; i < offset + length; i++)
            {
                uint address = (uint)(_api.RegionStart + i);
                if (write ? !chip.Program(address, data[i]) : chip.ReadByte(address) != data[i])
                {
                    _blockOutcome = new MbApiResponse(true, string.Format("{0} failed at 0x{1:X8}: expected 0x{2:X2}, read 0x{3:X2}",
                        write ? "Program" : "Verify", address, data[i], chip.ReadByte(address)));
                    break;
                }
            }
            return new MbApiResponse(false, string.Empty);
        }

        /// <summary>
        /// Checks start, stop, park, direction and parity, and takes APnDP and the register address
        /// A[3:2] from the request byte.
        /// </summary>
        private static bool Decode(byte request, bool read, out bool accessPort, out uint address)
        {
            accessPort = (request & 0x40) != 0;
            address = (uint)(((request >> 4) & 1) << 2 | ((request >> 3) & 1) << 3);
            bool parity = (BitOperations.PopCount((uint)(request >> 3) & 0xF) & 1) == ((request >> 2) & 1);
            return (request & 0x83) == 0x81 && ((request & 0x20) != 0) == read && parity;
        }

        private bool Transfer(bool accessPort, bool read, uint address, ref uint value)
        {
            SimulatedChip chip = _api.LinkChip;
            if (chip == null)
            {
                return true;
            }
            if (!accessPort)
            {
                return DebugPortTransfer(read, address, ref value);
            }
            uint ap = _select >> 24;
            uint register = (_select & 0xF0) | address;
            if ((ap == 0 && chip.Locked) || ap == 3 || ap > 4)
            {
                return true;
            }
            uint result = 0;
            if (register == 0xFC)
            {
                result = 0x04770001 + ap;
            }
            else if (ap == 0 && register == 0xC)
            {
                uint tar = _apRegisters.GetValueOrDefault(0x4u);
                if (read)
                {
                    result = chip.ReadWord(tar);
                }
                else
                {
                    chip.WriteWord(tar, value);
                }
                if ((_apRegisters.GetValueOrDefault(0x0u) & 0x30) == 0x10)
                {
                    _apRegisters[0x4] = tar + 4;
                }
            }
            else if (read)
            {
                result = _apRegisters.GetValueOrDefault(ap << 8 | register);
            }
            else
            {
                _apRegisters[ap << 8 | register] = value;
                if (ap == 2 && register == 0x4 && value == FactoryResetCommand)
                {
                    chip.FactoryReset();
                }
            }
            if (read)
            {
                // AP reads are posted: each returns the previous one's result.
                value = _readBuffer;
                _readBuffer = result;
            }
            return false;
        }

        /// <summary>
        /// IDCODE, ABORT, CTRL/STAT (power-up requests come back acknowledged), SELECT and RDBUFF.
        /// </summary>
        private bool DebugPortTransfer(bool read, uint address, ref uint value)
        {
            switch (address)
            {
                case 0x0:
                    value = read ? IdCode : value;
                    return false;
                case 0x4:
                    if (read)
                    {
                        value = _ctrlStat | (_ctrlStat & 0x50000000) << 1;
                    }
                    else
                    {
                        _ctrlStat = value;
                    }
                    return false;
                case 0x8:
                    _select = read ? _select : value;
                    return read;
                default:
                    value = read ? _readBuffer : value;
                    return !read;
            }
        }
    }
}
