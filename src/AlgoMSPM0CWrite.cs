/*
 * Programs the host's data into the device by DMA over SWD. BeginRange sets the starting byte
 * offset and a 32-bit access port setting. For the region named Flash1, it first erases a sector
 * through the flash controller: it writes the command type and address, clears the write-protect
 * registers, executes, checks the status, and then sets protection back to all ones. BeginWrite
 * starts a DMA write of each multi-slice, EndWrite waits for it and moves the offset forward, and
 * EndRange(int[]) does nothing.
 */
using System;
using System.Collections.ObjectModel;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;
using AlgoPhy;
using AlgoFoundation;
using AlgoSwd;
using System.Threading;
using System.Diagnostics;

namespace AlgoMSPM0C
{
    [Serializable]
    public class AlgoMSPM0CWrite : IConsumeDataV3
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        private readonly Stopwatch _timer;
        private SwdMSPM0CParameters _params;
        private VhdlMB3_V03Api _api;
        public long SliceSize { get; set; }
        /// <summary>
        /// Byte offset of the next slice; set by BeginRange and advanced by EndWrite.
        /// </summary>
        private UInt32 _startOffset;
        private bool _enabled = true;
        public AlgoMSPM0CWrite(VhdlMB3_V03Api api, SwdMSPM0CParameters parameters, long writePageSize)
        {
            _params = parameters;
            _api = api;
            _timer = new Stopwatch();
            SliceSize = writePageSize;
        }


        public bool Optional => true;

        public bool Enabled
        {
            get { return _enabled; }
            set { _enabled = value; }
        }

        public string Name
        {
            get { return "Program"; }
        }

        public bool ModifiesDevice
        {
            get { return true; }
        }
        public bool RunSerial => false;

        public void BeginWrite(IMultiSlice slice)
        {
            // Only starts the transfer, passing the AP CSW value and ProgDelay to the design
            // object. EndWrite must wait for it before the next slice begins.
            MbApiResponse result = _params.AlgoSwdDesignStm32F.SWD_StartWriteBlockDma(_startOffset, (uint)slice.Length,
                _params.ApCswInitValue, _params.ProgDelay);
            if (result.Fail)
                throw new ViperException(ErrorCodes.ProgrammingError, result.ResponseString);
        }   

        public void EndWrite(IMultiSlice slice)
        {
            MbApiResponse result = _params.AlgoSwdDesignStm32F.SWD_WaitBlockDma(_startOffset, (uint)slice.Length);
            if (result.Fail)
                throw new ViperException(ErrorCodes.ProgrammingError, result.ResponseString);
            // Advances by the bytes just written, e.g. offset 0x800 plus a 0x400-byte slice gives
            // 0xC00.
            _startOffset += (uint)slice.Length;
        }        

        public void BeginRange(IMemoryRegion region, long startSliceIndex)
        {
            _startOffset = (uint)(startSliceIndex * region.SliceSizeBytes);
            // Unlike the read and verify steps, address increment is not set here.
            _params.AlgoSwdDesignStm32F.SWD_Write32(SwdCommand.SWD_AP_CSW_WR, _params.ApCswInitValue | SwdRegisterBits.SWD_AP_CSW_32BIT);

            // An exact, case-sensitive name match; every other region is programmed without this
            // erase.
            if (region.Name == "Flash1")
            {
                Logger.Info(" Start to erase NONMAIN AREA...!!!!!!!!!!!!!!!!................. ");
               // Writes 0x42 (erase plus sector) to CMDTYPE. A true return from SWD_WriteMemSet is
               // raised as an EraseError.
               if (_params.AlgoSwdDesignStm32F.SWD_WriteMemSet(Stm32FRegisters.CMDTYPE_ADDR,
                    Stm32FRegisterValues.ERASE_CMD | Stm32FRegisterValues.A_FLASH_SECTOR_CMD))
                    throw new ViperException(ErrorCodes.EraseError, "A FLASH SECTOR CMD error in NONMAIN ERASE...");
                // Device address of the sector to erase, loaded into CMDADDR as given.
                UInt32 rgCTLBaseSector = 0x41C00000;
                _params.AlgoSwdDesignStm32F.SWD_WriteMemSet(Stm32FRegisters.CMDADDR_ADDR, rgCTLBaseSector);
                // All four write-protect registers are cleared before CMDEXEC is set, and are set
                // back to 0xFFFFFFFF after the status check.
                _params.AlgoSwdDesignStm32F.SWD_WriteMemSet(Stm32FRegisters.CMDWEPROTA_ADDR, 0x0);
                _params.AlgoSwdDesignStm32F.SWD_WriteMemSet(Stm32FRegisters.CMDWEPROTB_ADDR, 0x0);
                _params.AlgoSwdDesignStm32F.SWD_WriteMemSet(Stm32FRegisters.CMDWEPROTC_ADDR, 0x0);
                _params.AlgoSwdDesignStm32F.SWD_WriteMemSet(Stm32FRegisters.CMDWEPROTNM_ADDR, 0x0);
                _params.AlgoSwdDesignStm32F.SWD_WriteMemSet(Stm32FRegisters.CMDEXEC_ADDR, Stm32FRegisterValues.EXECUTE_CMD);
                // Waits 1 ms after executing before the status is checked.
                Thread.Sleep(1);
                 // Compares STATCMD, masked with 0x37, against 0x3 (done and passed), passing
                 // 20000 as the last argument. A true return raises an EraseError.
                 if (_params.AlgoSwdDesignStm32F.SWD_CompareMemSet(Stm32FRegisters.STATCMD_ADDR, Stm32FRegisterValues.STATCMD_CMDPASS | Stm32FRegisterValues.STATCMD_CMDDONE,
                    Stm32FRegisterValues.STATCMD_CMDPASS | Stm32FRegisterValues.STATCMD_CMDDONE | Stm32FRegisterValues.STATCMD_CMDINPROGRESS | Stm32FRegisterValues.STATCMD_FAILVERIFY |
                    Stm32FRegisterValues.STATCMD_FAILWEPROT, 20000))
                    throw new ViperException(ErrorCodes.EraseError, "A FLASH SECTOR error in NONMAIN after ...");
                // Reached only when the status check passes; if the check throws, protection stays
                // cleared.
                _params.AlgoSwdDesignStm32F.SWD_WriteMemSet(Stm32FRegisters.CMDWEPROTA_ADDR, 0xFFFFFFFF);
                _params.AlgoSwdDesignStm32F.SWD_WriteMemSet(Stm32FRegisters.CMDWEPROTB_ADDR, 0xFFFFFFFF);
                _params.AlgoSwdDesignStm32F.SWD_WriteMemSet(Stm32FRegisters.CMDWEPROTC_ADDR, 0xFFFFFFFF);
                _params.AlgoSwdDesignStm32F.SWD_WriteMemSet(Stm32FRegisters.CMDWEPROTNM_ADDR, 0xFFFFFFFF);
            }
            
        }

        /// <summary>
        /// Ends a range without reading the CRCs or changing the access port.
        /// </summary>
        public void EndRange(int[] rangeCrcs)
        {
        }

        public void EndRange()
        {
            throw new NotSupportedException();
        }

        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        #region IOperation
        public string Get(string msg)
        {
            return null;
        }

        public string Put(string cmd)
        {
            return null;
        }
        #endregion

    }
}
