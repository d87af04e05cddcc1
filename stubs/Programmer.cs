// Plain stand-in for the device programmer (not available here): its supplies, pins and control
// lines are recorded, its helper firmware is a mailbox that answers the driver's start-up
// handshake, and its socket holds a SimulatedChip or nothing. It is not the real hardware.
using System.Collections.Generic;
using AlgoPhy;
using DataIO.Logger;

namespace AlgoPhy
{
    public enum MBControlE
    {
        VIO_PULLUP_CONNECT,
    }

    /// <summary>
    /// Outcome of a programmer call; Fail is true on failure.
    /// </summary>
    public class MbApiResponse
    {
        public MbApiResponse(bool fail, string responseString)
        {
            Fail = fail;
            ResponseString = responseString;
        }

        public bool Fail { get; }

        public string ResponseString { get; }
    }

    /// <summary>
    /// Base of the programmer designs.
    /// </summary>
    public abstract class FpgaDesign
    {
        public static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
    }

    /// <summary>
    /// The programmer, with a socket that holds a chip or nothing.
    /// </summary>
    public class VhdlMB3_V03Api
    {
        private readonly Dictionary<uint, uint> _mailbox = new Dictionary<uint, uint>();
        private bool _firmwareLoaded;
        private bool _firmwareRunning;

        public VhdlMB3_V03Api(SimulatedChip chip = null)
        {
            Chip = chip;
        }

        public SimulatedChip Chip { get; }

        public Dictionary<string, bool> Pins { get; } = new Dictionary<string, bool>();

        public Dictionary<MBControlE, bool> Controls { get; } = new Dictionary<MBControlE, bool>();

        public float Vcc { get; private set; }

        public float Vio { get; private set; }

        /// <summary>
        /// Start address and bytes of the region the host works on, for the DMA steps.
        /// </summary>
        public long RegionStart { get; private set; }

        public byte[] RegionData { get; private set; }

        /// <summary>
        /// The chip the SWD link reaches: none unless the helper firmware runs and a chip sits in
        /// the socket with Vcc between 1.62 V and 3.6 V.
        /// </summary>
        internal SimulatedChip LinkChip
        {
            get { return _firmwareRunning && Vcc >= 1.62f && Vcc <= 3.6f ? Chip : null; }
        }

        /// <summary>
        /// Loads the programmer's buffer with the data of the region the next steps work on.
        /// </summary>
        public void LoadRegionData(long startAddress, byte[] data)
        {
            RegionStart = startAddress;
            RegionData = data;
        }

        public void SetPin(string pin, bool level)
        {
            Pins[pin] = level;
        }

        public void MBControl(MBControlE control, bool on)
        {
            Controls[control] = on;
        }

        public void VccPowerUp(float volts)
        {
            Vcc = volts;
        }

        public void VioPowerUp(float volts)
        {
            Vio = volts;
        }

        public void VccPowerDown()
        {
            Vcc = 0;
            StopFirmware();
            Chip?.PowerOff();
        }

        public void VioPowerDown()
        {
            Vio = 0;
            StopFirmware();
        }

        /// <summary>
        /// Writes the helper firmware's mailbox: 0x14 at 0x00020008 starts it, after which address
        /// 0 reads 0x120055AA; 4 at 0x0F is its first handshake, answered with 0x6700AA55.
        /// </summary>
        public void MBWriteMemory(uint address, uint value)
        {
            if (!_firmwareLoaded)
            {
                return;
            }
            if (address == 0x00020008 && value == 0x14)
            {
                _firmwareRunning = true;
                _mailbox[0] = 0x120055AA;
            }
            else if (_firmwareRunning && address == 0x0F && value == 0x04)
            {
                _mailbox[0] = 0x6700AA55;
            }
            else
            {
                _mailbox[address] = value;
            }
        }

        /// <summary>
        /// Reads the mailbox; without loaded firmware nothing answers and the read is 0.
        /// </summary>
        public uint MBReadMemory(uint address)
        {
            return _firmwareLoaded && _mailbox.TryGetValue(address, out uint value) ? value : 0;
        }

        internal void LoadFirmware()
        {
            StopFirmware();
            _firmwareLoaded = true;
        }

        private void StopFirmware()
        {
            _firmwareLoaded = false;
            _firmwareRunning = false;
            _mailbox.Clear();
        }
    }
}

namespace DataIO.Viper.DriverInterface.Algo
{
    public static class MicroBlazeHandler
    {
        /// <summary>
        /// Loads the helper firmware of the design into the programmer; it starts when the driver
        /// writes its start command.
        /// </summary>
        public static void LoadByteCode(FpgaDesign design, VhdlMB3_V03Api api)
        {
            api.LoadFirmware();
        }
    }
}
