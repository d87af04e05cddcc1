/*
 * Reads device memory into the host's slices over SWD. BeginRange switches the access port to
 * 32-bit transfers with address increment. Each Read turns the slice offset into a device address
 * and fills the slice with a DMA block read. The parameterless EndRange sets the port back to
 * 32-bit without increment; the overload taking CRCs is not supported for this step.
 */
using System;
using System.Collections.ObjectModel;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;
using AlgoPhy;
using AlgoFoundation;
using AlgoSwd;

namespace AlgoMSPM0C
{
    [Serializable]
    public class AlgoMSPM0CRead : IProduceDataV3
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        private AlgoPhy.VhdlMB3_V03Api _api;
        private SwdMSPM0CParameters _params;
        private long _pageSize;
        private UInt32 _memStartAddr;
        /// <summary>
        /// Shares its field with the page size passed to the constructor, so setting it also
        /// changes the address computed in Read.
        /// </summary>
        public long SliceSize
        {
            get { return _pageSize; }
            set { _pageSize = value; }
        }

        private bool _enabled = true;
        /// <summary>
        /// startAddress is the device address of slice 0 and defaults to 0.
        /// </summary>
        public AlgoMSPM0CRead(VhdlMB3_V03Api api, SwdMSPM0CParameters parameters, long pageSize, UInt32 startAddress = 0)
        {
            _api = api;
            _params = parameters;
            _pageSize = pageSize;
            _memStartAddr = startAddress;
        }

        public void Read(IMultiSlice dataSlice)
        {
            uint readStartAddress;
            Logger.Info("   DUT{0}  ****   SWD Read **** - Length:0x{1:X}, NumOfSlice:0x{2:X}, SliceOffset:{3:X} ",
                _params.DutId, dataSlice.Length, dataSlice.NumberOfSlices, dataSlice.SliceOffset);
            // Example: start 0x1000, SliceOffset 3 and page size 0x400 give 0x1000 + 0xC00 =
            // 0x1C00. The cast to uint keeps only the low 32 bits.
            readStartAddress = (uint)(_memStartAddr + dataSlice.SliceOffset * _pageSize);
            Console.WriteLine(" DUT{0} - Read Flash: Address: 0x{1:X}, Length:0x{2:X}", _params.DutId, readStartAddress, dataSlice.Length);
            // The block read fills dataSlice.Data with Length bytes. A failed response becomes an
            // internal-error ViperException carrying the response text.
            MbApiResponse readResult = _params.AlgoSwdDesignStm32F.SWD_ReadBlockDma(readStartAddress, (int)dataSlice.Length, dataSlice.Data);
            if (readResult.Fail)
                throw new ViperException(ErrorCodes.ProgramAlgorithmInternalError, readResult.ResponseString);
        }

        public void BeginRange(IMemoryRegion region, long startSliceIndex)
        {
            Logger.Info("   DUT{0}  ****   SWD Read **** - BeginRange ", _params.DutId);
            // Address increment lets one block transfer walk through consecutive words; EndRange
            // turns it off again.
            _params.AlgoSwdDesignStm32F.SWD_Write32(SwdCommand.SWD_AP_CSW_WR, _params.ApCswInitValue | SwdRegisterBits.SWD_AP_CSW_32BIT | SwdRegisterBits.SWD_AP_CSW_ADDRINC);
        }

        public void EndRange(int[] rangeCrcs)
        {
            Logger.Info("   DUT{0}  ****   SWD Read **** - EndRange ", _params.DutId);
            // Throws after logging, so read ranges must be ended with the parameterless overload.
            throw new NotSupportedException();
        }

        public void EndRange()
        {
            Logger.Info("   DUT{0}  ****   SWD Read **** - EndRange ", _params.DutId);
            _params.AlgoSwdDesignStm32F.SWD_Write32(SwdCommand.SWD_AP_CSW_WR, _params.ApCswInitValue | SwdRegisterBits.SWD_AP_CSW_32BIT);
        }

        public bool Validate(Collection<DriverValidationError> errors)
        {
            return true;
        }

        public bool Optional => true;

        public bool Enabled
        {
            get { return _enabled; }
            set { _enabled = value; }
        }

        public string Name => "Read";
        public bool ModifiesDevice => false;
        public bool RunSerial => false;
        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public byte[] GetData(byte[] dat)
        {
            return null;
        }

        public byte[] PutData(byte[] dat)
        {
            return null;
        }

        public string Get(string msg)
        {
            return null;
        }

        public string Put(string cmd)
        {
            return null;
        }
    }
}
