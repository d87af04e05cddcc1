using System;
using System.Collections.ObjectModel;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Algo;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;
using System.Threading;
using AlgoPhy;
using AlgoSwd;
using AlgoFoundation;

namespace AlgoMSPM0C
{
    /// <summary>
    /// Erases every sector one at a time through the flash command registers. Each sector is
    /// unprotected only for its own command and protected again afterwards.
    /// </summary>
    [Serializable]
    public class AlgoMSPM0CErase : IRun, IOperation
    {
        private readonly VhdlMB3_V03Api _api;
        private SwdMSPM0CParameters _params;
        private AlgoMSPM0CData _swdMSPM0CData;
        private bool _enabled = true;
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        uint dwTprg = 20000;

        public AlgoMSPM0CErase(VhdlMB3_V03Api api, SwdMSPM0CParameters parameter, AlgoMSPM0CData swdMSPM0CData)
        {
            this._api = api;
            this._params = parameter;
            this._swdMSPM0CData = swdMSPM0CData;
        }
        public void Run()
        {
            uint address = 0;
            // Sets 32-bit CSW access once, before the loop, because every register access below is
            // a 32-bit memory write.
            _params.AlgoSwdDesignStm32F.SWD_Write32(SwdCommand.SWD_AP_CSW_WR, _params.ApCswInitValue | SwdRegisterBits.SWD_AP_CSW_32BIT);
            for (uint uiSectorNum = 0; uiSectorNum < _params.TotalSectorCount; uiSectorNum++)
            {
                if (_params.AlgoSwdDesignStm32F.SWD_WriteMemSet(Stm32FRegisters.CMDTYPE_ADDR, Stm32FRegisterValues.ERASE_CMD | Stm32FRegisterValues.A_FLASH_SECTOR_CMD))
                {
                    throw new ViperException(AlgoFoundation.ErrorCodes.KernelRomError, "A FLASH SECTOR CMD error...");
                }
                // Sectors are 1 KiB apart: sector 3 goes to 3 * 0x400 = 0xC00. Flash1's sectors, from
                // StartSectorFlash1 on, follow at the same pitch.
                address = uiSectorNum * 0x400;
                _params.AlgoSwdDesignStm32F.SWD_WriteMemSet(Stm32FRegisters.CMDADDR_ADDR, address);
                // Clearing all three protection registers unlocks the sector for this single
                // command; they are written again after every command.
                _params.AlgoSwdDesignStm32F.SWD_WriteMemSet(Stm32FRegisters.CMDWEPROTA_ADDR, 0x00000000);
                _params.AlgoSwdDesignStm32F.SWD_WriteMemSet(Stm32FRegisters.CMDWEPROTB_ADDR, 0x00000000);
                _params.AlgoSwdDesignStm32F.SWD_WriteMemSet(Stm32FRegisters.CMDWEPROTC_ADDR, 0x00000000);
                _params.AlgoSwdDesignStm32F.SWD_WriteMemSet(Stm32FRegisters.CMDEXEC_ADDR, Stm32FRegisterValues.EXECUTE_CMD);
                Thread.Sleep(1);
                // Polls up to dwTprg for both DONE and PASS to be set among the status bits; a
                // failed verify or protection flag, or a timeout, throws.
                if (_params.AlgoSwdDesignStm32F.SWD_CompareMemSet(Stm32FRegisters.STATCMD_ADDR,
                                                               Stm32FRegisterValues.STATCMD_CMDDONE | Stm32FRegisterValues.STATCMD_CMDPASS,
                                                               Stm32FRegisterValues.STATCMD_CMDPASS |
                                                               Stm32FRegisterValues.STATCMD_CMDDONE | Stm32FRegisterValues.STATCMD_CMDINPROGRESS |
                                                               Stm32FRegisterValues.STATCMD_FAILVERIFY | Stm32FRegisterValues.STATCMD_FAILWEPROT,
                                                               dwTprg))
                {
                    throw new ViperException(AlgoFoundation.ErrorCodes.KernelRomError, "A FLASH SECTOR error after ...");
                }
                _params.AlgoSwdDesignStm32F.SWD_WriteMemSet(Stm32FRegisters.CMDWEPROTA_ADDR, 0xffffffff);
                _params.AlgoSwdDesignStm32F.SWD_WriteMemSet(Stm32FRegisters.CMDWEPROTB_ADDR, 0xffffffff);
                _params.AlgoSwdDesignStm32F.SWD_WriteMemSet(Stm32FRegisters.CMDWEPROTC_ADDR, 0xffffffff);
            }
        }

        public Boolean Validate(Collection<DriverValidationError> errors)
        {
            return true;
        }

        public bool Optional => false;

        #region IOperation Members

        public Boolean Enabled
        {
            get { return _enabled; }
            set { _enabled = value; }
        }

        public String Name => "Chip Erase";

        public Boolean ModifiesDevice => true;

        public Boolean RunSerial => false;

        public virtual Boolean Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public Byte[] GetData(Byte[] dat)
        {
            return null;
        }

        public Byte[] PutData(Byte[] dat)
        {
            return null;
        }

        public String Get(String msg)
        {
            return null;
        }

        public String Put(String cmd)
        {
            return null;
        }

        #endregion

    }
}
