// Plain stand-in for a TI MSPM0C1103 in the programmer's socket (no real device here): main flash,
// NONMAIN flash, the flash controller's sector erase, CPUID, the core halt, the debug lock and the
// factory reset, as far as the driver reaches them. It is not a model of the whole chip.
using System;
using System.Collections.Generic;
using System.Linq;
using AlgoSwd;

namespace AlgoPhy
{
    /// <summary>
    /// A simulated MSPM0C1103: 8 KiB of main flash at 0x0 in eight 1 KiB sectors and 512 bytes of
    /// NONMAIN at 0x41C00000, both erased (0xFF) when new.
    /// </summary>
    public class SimulatedChip
    {
        public const uint NonMainAddress = 0x41C00000;
        private const int SectorSize = 0x400;
        private const uint CpuIdAddress = 0xE000ED00;
        private const uint DhcsrAddress = 0xE000E000 + SwdAddressOffset.DHCSR_ADDR_OFFSET;
        private const uint FlashControl = 0x400CD000;
        private const uint CmdExec = FlashControl + 0x1100;
        private const uint CmdType = FlashControl + 0x1104;
        private const uint CmdAddr = FlashControl + 0x1120;
        private const uint CmdWeProtA = FlashControl + 0x11D0;
        private const uint CmdWeProtNm = FlashControl + 0x1210;
        private const uint StatCmd = FlashControl + 0x13D0;
        private const uint SectorEraseCommand = 0x42;
        private const uint CmdDone = 0x01;
        private const uint CmdPass = 0x02;
        private const uint FailWeProt = 0x10;
        private static readonly uint[] ProtectionRegisters =
            { CmdWeProtA, FlashControl + 0x11D4, FlashControl + 0x11D8, CmdWeProtNm };

        private readonly byte[] _main = Enumerable.Repeat((byte)0xFF, 0x2000).ToArray();
        private readonly byte[] _nonMain = Enumerable.Repeat((byte)0xFF, 0x200).ToArray();
        private readonly Dictionary<uint, uint> _words = new Dictionary<uint, uint>();
        private readonly uint _cpuId;
        private bool _halted;

        public SimulatedChip(uint cpuId = 0x410CC601)
        {
            _cpuId = cpuId;
            PowerOff();
        }

        /// <summary>
        /// A locked chip answers no MEM-AP access until a factory reset.
        /// </summary>
        public bool Locked { get; set; }

        /// <summary>
        /// Main flash, NONMAIN, then one byte that is 1 while locked.
        /// </summary>
        public byte[] Save()
        {
            return _main.Concat(_nonMain).Append((byte)(Locked ? 1 : 0)).ToArray();
        }

        public static SimulatedChip Load(byte[] saved)
        {
            var chip = new SimulatedChip { Locked = saved[0x2200] == 1 };
            Array.Copy(saved, chip._main, 0x2000);
            Array.Copy(saved, 0x2000, chip._nonMain, 0, 0x200);
            return chip;
        }

        /// <summary>
        /// Keeps flash and the lock and loses the rest; the flash protection registers come back
        /// all ones.
        /// </summary>
        public void PowerOff()
        {
            _words.Clear();
            _halted = false;
            foreach (uint register in ProtectionRegisters)
            {
                _words[register] = 0xFFFFFFFF;
            }
        }

        public uint ReadWord(uint address)
        {
            if (address == CpuIdAddress)
            {
                return _cpuId;
            }
            if (Flash(address, out byte[] flash, out int index))
            {
                return BitConverter.ToUInt32(flash, index & ~3);
            }
            _words.TryGetValue(address, out uint value);
            return address == DhcsrAddress && _halted ? value | SwdRegisterBits.DHCSR_S_HALT : value;
        }

        public void WriteWord(uint address, uint value)
        {
            _words[address] = value;
            if (address == DhcsrAddress && (value & SwdRegisterBits.DHCSR_C_HALT) == SwdRegisterBits.DHCSR_C_HALT)
            {
                _halted = true;
            }
            if (address == CmdExec && value == 1)
            {
                ExecuteFlashCommand();
            }
        }

        public byte ReadByte(uint address)
        {
            return (byte)(ReadWord(address) >> (int)(8 * (address & 3)));
        }

        /// <summary>
        /// Programs one flash byte; programming only clears bits. False outside flash.
        /// </summary>
        public bool Program(uint address, byte value)
        {
            if (!Flash(address, out byte[] flash, out int index))
            {
                return false;
            }
            flash[index] &= value;
            return true;
        }

        /// <summary>
        /// Erases main flash and NONMAIN and unlocks the chip.
        /// </summary>
        public void FactoryReset()
        {
            Array.Fill(_main, (byte)0xFF);
            Array.Fill(_nonMain, (byte)0xFF);
            Locked = false;
        }

        private bool Flash(uint address, out byte[] flash, out int index)
        {
            flash = address < _main.Length ? _main : address - NonMainAddress < _nonMain.Length ? _nonMain : null;
            index = (int)(flash == _main ? address : address - NonMainAddress);
            return flash != null;
        }

        /// <summary>
        /// Runs the command in CMDTYPE. Only a sector erase is known: it erases the sector holding
        /// CMDADDR unless that sector's protection bit is set.
        /// </summary>
        private void ExecuteFlashCommand()
        {
            uint address = _words.GetValueOrDefault(CmdAddr);
            uint status = CmdDone;
            if (_words.GetValueOrDefault(CmdType) == SectorEraseCommand && Flash(address, out byte[] flash, out int index))
            {
                bool main = flash == _main;
                int sector = index / SectorSize;
                uint protection = main ? _words[CmdWeProtA] >> sector : _words[CmdWeProtNm];
                if ((protection & 1) != 0)
                {
                    status |= FailWeProt;
                }
                else
                {
                    Array.Fill(flash, (byte)0xFF, main ? sector * SectorSize : 0, main ? SectorSize : flash.Length);
                    status |= CmdPass;
                }
            }
            _words[StatCmd] = status;
        }
    }
}
