using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using AlgoBase;
using AlgoFoundation;
using AlgoSwd;
using DataIO.Logger;
using ViperExceptions;
using System.Threading;
using System.Text;
using DataIO.Viper.DriverInterface.Algo;
using AlgoMSPM0C;
using AlgoPhy;

namespace AlgoMSPM0C
{
    /// <summary>
    /// Shared low-level SWD helper for the MSPM0C operations; Init must run before any method that
    /// touches the link, since both fields start as null.
    /// </summary>
    public class AlgoMSPM0CData
    {
        public AlgoMSPM0C Ref;
        private VhdlMB3_V03Api _api = null;
        private SwdMSPM0CParameters _params = null;
        uint dwTprg = 20000;

        public AlgoMSPM0CData()
        {

        }

        public AlgoMSPM0CData(AlgoMSPM0C classRef)
        {
            this.Ref = classRef;
        }

        /// <summary>
        /// To init class refrence.
        /// </summary>
        public void Init(VhdlMB3_V03Api api, SwdMSPM0CParameters parameter)
        {
            this._api = api;
            this._params = parameter;
        }
        //Logger
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        /// <summary>
        /// Busy-waits, so it holds a CPU core for the whole delay; the argument is in milliseconds,
        /// and the return is the elapsed milliseconds.
        /// </summary>
        public static double delayMs(double time)
        {
            Stopwatch counter = new Stopwatch();
            counter.Start();
            do
            {

            } while (counter.Elapsed.TotalMilliseconds < time);

            counter.Stop();
            return counter.Elapsed.TotalMilliseconds;
        }

        /// <summary>
        /// Returns false on success and true on failure, like the other bool methods here, so
        /// callers retry while the result is true.
        /// </summary>
        public bool Factory_Reset()
        {
            Logger.Info(" Start to process Factory_Reset... ");
            // Called for its side effect of switching the link to SWD and reading IDCODE; the
            // value is overwritten by later reads.
            var StatusValue = this.ReadDpID();

            _params.AlgoSwdDesignStm32F.SWD_Write32(SwdCommand.SWD_DP_CTRLSTAT_WR,
                SwdRegisterBits.SWD_DP_CTRLSTAT_CSYSPWRUPREQ | SwdRegisterBits.SWD_DP_CTRLSTAT_CDBGPWRUPREQ | SwdRegisterBits.SWD_DP_CTRLSTAT_ORUNDETECT);
            // A true result from SWD_Compare32 means the power-up acknowledge bits did not match
            // the mask, so the reset is abandoned.
            if (_params.AlgoSwdDesignStm32F.SWD_Compare32(SwdCommand.SWD_DP_CTRLSTAT_RD, SwdRegisterBits.SWD_DP_CTRLSTAT_CSYSDBGPWRUP_MSK,
                                                SwdRegisterBits.SWD_DP_CTRLSTAT_CSYSDBGPWRUP_MSK))
            {
                Logger.Error(" SWD init error0 in Factory_Reset: Expected 0x{0:X8} ",
                    SwdRegisterBits.SWD_DP_CTRLSTAT_CSYSDBGPWRUP_MSK);
                return true;
            }

            // setAP only updates ApSelectInitVal; nothing reaches the chip until the following DP
            // SELECT write.
            this.setAP(2);
            Logger.Info("ApSelectInitVal in setAP(2) is {0:X8}", _params.ApSelectInitVal);
            // OR-ing 0xF0 selects the register bank that holds the AP IDR; the bank is switched
            // back to 0 once the ID has been read.
            _params.AlgoSwdDesignStm32F.SWD_Write32(SwdCommand.SWD_DP_SELECT_WR, _params.ApSelectInitVal | 0xF0);
            _params.AlgoSwdDesignStm32F.SWD_Read32(SwdCommand.SWD_AP_IDR_RD, ref StatusValue, false);
            Thread.Sleep(10);
            // The AP read is posted, so its result only arrives through RDBUFF; this status, not
            // the first read, decides success.
            var res0 = _params.AlgoSwdDesignStm32F.SWD_Read32(SwdCommand.SWD_DP_RDBUFF_RD, ref StatusValue, false);
            Thread.Sleep(10);
            _params.AlgoSwdDesignStm32F.SWD_Write32(SwdCommand.SWD_DP_SELECT_WR, _params.ApSelectInitVal | 0x0000);
            if (res0)
            {
                Logger.Error(" SWD init error1 in Factory_Reset: Expected 0x{0:X8} ", StatusValue);
                return true;
            }
            this.setAP(4);
            Logger.Info("ApSelectInitVal in setAP(4) is {0:X8}", _params.ApSelectInitVal);
            _params.AlgoSwdDesignStm32F.SWD_Write32(SwdCommand.SWD_DP_SELECT_WR, _params.ApSelectInitVal | 0xF0);
            _params.AlgoSwdDesignStm32F.SWD_Read32(SwdCommand.SWD_AP_IDR_RD, ref StatusValue, false);
            Thread.Sleep(10);
            _params.AlgoSwdDesignStm32F.SWD_Read32(SwdCommand.SWD_DP_RDBUFF_RD, ref StatusValue, false);
            Thread.Sleep(10);
            // This AP gets its IDR read twice, each time fetched through RDBUFF, before its CSW is
            // written.
            _params.AlgoSwdDesignStm32F.SWD_Read32(SwdCommand.SWD_AP_IDR_RD, ref StatusValue, false);
            Thread.Sleep(10);
            _params.AlgoSwdDesignStm32F.SWD_Read32(SwdCommand.SWD_DP_RDBUFF_RD, ref StatusValue, false);
            Thread.Sleep(10);

            var res = _params.AlgoSwdDesignStm32F.SWD_Write32(SwdCommand.SWD_AP_CSW_WR, 0x190008);
            Thread.Sleep(10);
            if (res)
            {
                Logger.Error(" SWD init error2 in Factory_Reset: Expected ");
                return true;
            }
            // The ABORT write clears sticky error flags left by the previous accesses before
            // switching back to AP 2.
            _params.AlgoSwdDesignStm32F.SWD_Write32(SwdCommand.SWD_DP_ABORT_WR, 0x1E);
            Thread.Sleep(10);
            this.setAP(2);
            if (_params.AlgoSwdDesignStm32F.SWD_Write32(SwdCommand.SWD_DP_SELECT_WR, _params.ApSelectInitVal | 0x0000))
            {
                Logger.Error(" SWD init error2 in Factory_Reset: Expected 0x{0:X8} ", StatusValue);
                return true;
            }
            _params.AlgoSwdDesignStm32F.SWD_Write32(SwdCommand.SWD_AP_TAR_WR, 0x020a);
            Thread.Sleep(1);
            _params.AlgoSwdDesignStm32F.SWD_Write32(SwdCommand.SWD_AP_CSW_WR, 0x0);
            Thread.Sleep(10);
            // The 10 ms and 1100 ms waits add up to about 1.1 s, which gives the chip time to
            // carry out the request before EX5 is toggled.
            Thread.Sleep(1100);
            //  IWCpowerCycle

            _api.SetPin("EX5", false);
            Thread.Sleep(500);
            _api.SetPin("EX5", true);
            Thread.Sleep(10);

            // These reads check that the link still responds after the pin toggle; their results
            // are not checked.
            _params.AlgoSwdDesignStm32F.SWD_Read32(SwdCommand.SWD_AP_IDR_RD, ref StatusValue, false);
            _params.AlgoSwdDesignStm32F.SWD_Read32(SwdCommand.SWD_DP_RDBUFF_RD, ref StatusValue, false);

            Thread.Sleep(3000);
            // A full power cycle after the 3 s wait, so the chip restarts before the next
            // ConnectSwd.
            Ref.PowerDown.Run();
            Thread.Sleep(50);
            Ref.PowerUp.Run();
            Thread.Sleep(500);

            return false;
        }



        /// <summary>
        /// Returns true only when ConnectSwd fails; every later access ignores its own result and
        /// the method always reports success.
        /// </summary>
        public bool Unlock_tradition_protect()
        {
            if (ConnectSwd())
            {
                Logger.Error(" Failed to unlock SWD for protect!");
                return true;
            }

            _api.SetPin("EX5", false);
            Thread.Sleep(1);
            _api.SetPin("EX5", true);
            Thread.Sleep(1);

            // Selects AP 1 (1 << 24 = 0x1000000) directly, without going through setAP, so
            // ApSelectInitVal is left unchanged.
            _params.AlgoSwdDesignStm32F.SWD_Write32(SwdCommand.SWD_DP_SELECT_WR, 0x1000000);
            var DataOut = (UInt32)0x0;
            // Each register is read twice because an AP read returns the previous transfer's data,
            // so only the second read of each pair shows the current value.
            _params.AlgoSwdDesignStm32F.SWD_Read32(SwdCommand.SWD_AP_CSW_RD, ref DataOut, false);
            Logger.Info("{0:X8}", DataOut);
            _params.AlgoSwdDesignStm32F.SWD_Read32(SwdCommand.SWD_AP_CSW_RD, ref DataOut, false);
            Logger.Info("{0:X8}", DataOut);
            _params.AlgoSwdDesignStm32F.SWD_Read32(SwdCommand.SWD_AP_TAR_RD, ref DataOut, false);
            Logger.Info("{0:X8}", DataOut);
            _params.AlgoSwdDesignStm32F.SWD_Read32(SwdCommand.SWD_AP_TAR_RD, ref DataOut, false);
            Logger.Info("{0:X8}", DataOut);
            // Two TAR writes in a row, and the last one written stays in effect.
            _params.AlgoSwdDesignStm32F.SWD_Write32(SwdCommand.SWD_AP_TAR_WR, 0x0011);
            _params.AlgoSwdDesignStm32F.SWD_Write32(SwdCommand.SWD_AP_TAR_WR, 0x0010);
            Thread.Sleep(1000);
            _params.AlgoSwdDesignStm32F.SWD_Read32(SwdCommand.SWD_AP_CSW_RD, ref DataOut, false);
            Logger.Info("{0:X8}", DataOut);
            _params.AlgoSwdDesignStm32F.SWD_Read32(SwdCommand.SWD_AP_CSW_RD, ref DataOut, false);
            Logger.Info("{0:X8}", DataOut);
            _params.AlgoSwdDesignStm32F.SWD_Read32(SwdCommand.SWD_AP_TAR_RD, ref DataOut, false);
            Logger.Info("{0:X8}", DataOut);
            _params.AlgoSwdDesignStm32F.SWD_Read32(SwdCommand.SWD_AP_TAR_RD, ref DataOut, false);
            Logger.Info("{0:X8}", DataOut);

            _params.AlgoSwdDesignStm32F.SWD_Write32(SwdCommand.SWD_AP_TAR_WR, 0x0008);
            _params.AlgoSwdDesignStm32F.SWD_Write32(SwdCommand.SWD_AP_TAR_WR, 0x0000);

            _params.AlgoSwdDesignStm32F.SWD_Read32(SwdCommand.SWD_AP_CSW_RD, ref DataOut, false);
            Logger.Info("{0:X8}", DataOut);
            _params.AlgoSwdDesignStm32F.SWD_Read32(SwdCommand.SWD_AP_CSW_RD, ref DataOut, false);
            Logger.Info("{0:X8}", DataOut);
            _params.AlgoSwdDesignStm32F.SWD_Read32(SwdCommand.SWD_AP_TAR_RD, ref DataOut, false);
            Logger.Info("{0:X8}", DataOut);
            _params.AlgoSwdDesignStm32F.SWD_Read32(SwdCommand.SWD_AP_TAR_RD, ref DataOut, false);
            Logger.Info("{0:X8}", DataOut);
            // Going back to AP 0, bank 0 leaves the DP the way ConnectSwd expects, before the
            // power cycle.
            _params.AlgoSwdDesignStm32F.SWD_Write32(SwdCommand.SWD_DP_SELECT_WR, 0);
            Thread.Sleep(1000);
            Ref.PowerDown.Run();
            Thread.Sleep(500);
            Ref.PowerUp.Run();
            Thread.Sleep(500);

            return false;
        }



        /// <summary>
        /// Powers up the debug domain and sets CSW to 32-bit access on AP 0. Returns true only if
        /// the power-up acknowledge fails.
        /// </summary>
        public bool ConnectSwd()
        {
            // This sets AP 0, so the ApSelectInitVal writes below go to AP 0.
            setAP(0);
            var StatusValue = this.ReadDpID();
            _api.SetPin("EX5", true);
            Thread.Sleep(1);
            _params.AlgoSwdDesignStm32F.SWD_Write32(SwdCommand.SWD_DP_CTRLSTAT_WR,
                SwdRegisterBits.SWD_DP_CTRLSTAT_CSYSPWRUPREQ | SwdRegisterBits.SWD_DP_CTRLSTAT_CDBGPWRUPREQ | SwdRegisterBits.SWD_DP_CTRLSTAT_ORUNDETECT);
            if (_params.AlgoSwdDesignStm32F.SWD_Compare32(SwdCommand.SWD_DP_CTRLSTAT_RD, SwdRegisterBits.SWD_DP_CTRLSTAT_CSYSDBGPWRUP_MSK, SwdRegisterBits.SWD_DP_CTRLSTAT_CSYSDBGPWRUP_MSK))
            {
                Logger.Error(" SWD init error0: Expected 0x{0:X8} ", SwdRegisterBits.SWD_DP_CTRLSTAT_CSYSDBGPWRUP_MSK);

                return true;
            }
            _params.AlgoSwdDesignStm32F.SWD_Write32(SwdCommand.SWD_DP_SELECT_WR, 0x0000);
            // CSW is written once before reading the ID and again afterwards, so the bank switch
            // around the IDR read cannot leave a different access size in place.
            _params.AlgoSwdDesignStm32F.SWD_Write32(SwdCommand.SWD_AP_CSW_WR, _params.ApCswInitValue | SwdRegisterBits.SWD_AP_CSW_32BIT);
            _params.AlgoSwdDesignStm32F.SWD_Write32(SwdCommand.SWD_DP_SELECT_WR, _params.ApSelectInitVal | 0x00F0);
            _params.AlgoSwdDesignStm32F.SWD_Read32(SwdCommand.SWD_AP_IDR_RD, ref StatusValue, false);
            _params.AlgoSwdDesignStm32F.SWD_Read32(SwdCommand.SWD_DP_RDBUFF_RD, ref StatusValue, false);
            _params.AlgoSwdDesignStm32F.SWD_Write32(SwdCommand.SWD_DP_SELECT_WR, _params.ApSelectInitVal | 0x0000);
            _params.AlgoSwdDesignStm32F.SWD_Write32(SwdCommand.SWD_AP_CSW_WR, _params.ApCswInitValue | SwdRegisterBits.SWD_AP_CSW_32BIT);
            return false;
        }
        
        /// <summary>
        /// AP number goes in bits 31:24 of DP SELECT; for example, ap = 4 gives 0x04000000. The
        /// bank bits are cleared, so callers OR in a bank as needed.
        /// </summary>
        public void setAP(uint ap)
        {
            _params.ApSelectInitVal = ap << 24;
        }



        /// <summary>
        /// Halts the core on reset and enters debug mode.
        /// </summary>
        /// <returns>
        /// Return false: Success
        /// Return true: Failure
        /// </returns>
        public bool EnterDebugMode()
        {
            _api.SetPin("EX5", true);
            Thread.Sleep(1);
            // Order matters: vector catch on reset must be armed and the core halted before
            // SYSRESETREQ, so the core stops at the reset vector rather than running user code.
            _params.IWDGon = false;
            _params.AlgoSwdDesignStm32F.SWD_WriteMemSet(_params.NvicBaseAddress + SwdAddressOffset.DEMCR_ADDR_OFFSET,
                SwdRegisterBits.DEMCR_VC_CORERESET);
            _params.AlgoSwdDesignStm32F.SWD_WriteMemSet(_params.NvicBaseAddress + SwdAddressOffset.DHCSR_ADDR_OFFSET,
                                                  SwdRegisterBits.DHCSR_C_DEBUGEN | SwdRegisterBits.DHCSR_C_HALT);
            _params.AlgoSwdDesignStm32F.SWD_WriteMemSet(_params.NvicBaseAddress + SwdAddressOffset.AIRCR_ADDR_OFFSET,
                SwdRegisterBits.AIRCR_SYSRESETREQ);
            Thread.Sleep(10);
            _api.SetPin("EX5", true);
            Thread.Sleep(1);
            // A true result means S_HALT did not read back as set, so the core is not halted.
            if (_params.AlgoSwdDesignStm32F.SWD_CompareMemSet(_params.NvicBaseAddress + SwdAddressOffset.DHCSR_ADDR_OFFSET,
                                                            SwdRegisterBits.DHCSR_S_HALT,
                                                            SwdRegisterBits.DHCSR_S_HALT))
            {
                Logger.Error(" chip is not in HALT status: Expected 0x{0:X8}", SwdRegisterBits.DHCSR_S_HALT);

                return true;
            }
            return false;
        }

        /// <summary>
        /// Starts the helper code and waits for two magic words at address 0; each step polls at
        /// most 10 times with no delay, then throws.
        /// </summary>
        private void HandshakeWithMbCodeAtStartup()
        {
            _api.MBWriteMemory(0x00020008, 0x00000014);

            var tries = 0;
            // This first read is overwritten inside the loop; only the reads from address 0 count.
            var answer = _api.MBReadMemory(0x00000010);
            for (tries = 0; tries < 10; tries++)
            {
                answer = _api.MBReadMemory(0x00000000);
                if (answer == 0x120055AA)
                {
                    break;
                }
            }

            if (answer != 0x120055AA)
            {
                throw new ViperException(AlgoFoundation.ErrorCodes.TTPHardError, " MB - ByteCode did not start up. ");
            }

            _api.MBWriteMemory(0x000F, 0x04);
            for (tries = 0; tries < 10; tries++)
            {
                answer = _api.MBReadMemory(0x00000000);
                if (answer == 0x6700AA55)
                {
                    break;
                }
            }

            if (answer != 0x6700AA55)
            {
                throw new ViperException(AlgoFoundation.ErrorCodes.TTPHardError, " MB - ByteCode did not react to first initial handshake. ");
            }
        }

        /// <summary>
        /// Loads the helper bytecode, completes the handshake, then writes 4 to address 0 and waits
        /// 10 ms before any SWD traffic.
        /// </summary>
        public void SetUpMicroBlaze()
        {
            MicroBlazeHandler.LoadByteCode(_params.AlgoSwdDesignStm32F, _api);
            HandshakeWithMbCodeAtStartup();
            _api.MBWriteMemory(0x00000000, 0x00000004);
            Thread.Sleep(10);
        }


        /// <summary>
        /// Runs the JTAG-to-SWD switch sequence first, so it can be used to re-establish the link;
        /// the result stays 0 if the read does not fill it in.
        /// </summary>
        public UInt32 ReadDpID()
        {
            _params.AlgoSwdDesignStm32F.SwitchJtagToSwd();
            var StatusValue = (UInt32)0;
            _params.AlgoSwdDesignStm32F.SWD_Read32(SwdCommand.SWD_DP_IDCODE_RD, ref StatusValue, true);
            return StatusValue;
        }



        public string ConvertByteToString(byte[] buffer)
        {
            var stringBuilder = new StringBuilder();
            foreach (var temp in buffer)
            {
                stringBuilder.Append(string.Format(" {0:X2}", temp));
            }
            return stringBuilder.ToString();
        }

        public byte LowByte(long value)
        {
            return (byte)(value & 0xFF);
        }

        public byte SecondByte(long value)
        {
            return (byte)((value >> 8) & 0xFF);
        }

        /// <summary>
        /// Lays out the three words byte by byte, lowest byte first; for example, one = 0x11223344
        /// gives " 44 33 22 11" as the first four entries.
        /// </summary>
        public string FormatUniqueId(uint one, uint two, uint three)
        {
            var array = new byte[12];
            for (var i = 0; i < 4; i++)
            {
                array[i] = (byte)((one >> (i * 8)) & 0xFF);
                array[i + 4] = (byte)((two >> (i * 8)) & 0xFF);
                array[i + 8] = (byte)((three >> (i * 8)) & 0xFF);
            }

            return ConvertByteToString(array);
        }

        /// <summary>
        /// Write content of given buffer into log file so it can be looked up in case of error.
        /// </summary>
        /// <param name="startText">Text that should be added to each log line that is about to be written.</param>
        /// <param name="buffer">Buffer whose content should be included in log.</param>
        public void WriteBufferToLogFile(String startText, byte[] buffer)
        {
            var logLine = new StringBuilder();
            logLine.Append(startText);

            if (buffer != null)
            {
                foreach (var byteValue in buffer)
                {
                    logLine.Append(String.Format("{0:X2} ", byteValue));
                }
            }

            Logger.Info(logLine.ToString());
        }
    }

}
