/*
 * Verifies device contents against the host's data, one multi-slice at a time, using DMA on the
 * SWD design object. BeginRange sets the starting byte offset and turns on 32-bit access with
 * address increment. BeginWrite starts a verify of the slice at that offset, and EndWrite waits
 * for it and advances the offset. EndRange(int[]) turns address increment off again. Each
 * BeginWrite must be matched by an EndWrite before the next slice.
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
    public class AlgoMSPM0CVerify : IConsumeDataV3
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        private SwdMSPM0CParameters _params;
        private long _pageSize;
        /// <summary>
        /// A byte offset computed from the slice index, not a full address; both DMA calls receive
        /// it as is.
        /// </summary>
        private UInt32 _startOffset;
        private VhdlMB3_V03Api _api;
        private bool _enabled = true;
        public AlgoMSPM0CVerify(VhdlMB3_V03Api api, SwdMSPM0CParameters parameters, long writePageSize)
        {
            _params = parameters;
            _api = api;
            SliceSize = writePageSize;
        }
        public string Name
        {
            get { return "Verify"; }
        }

        public bool ModifiesDevice
        {
            get { return false; }
        }

        public long SliceSize
        {
            get { return _pageSize; }
            set { _pageSize = value; }
        }

        public void BeginWrite(IMultiSlice slice)
        {
            // _startOffset comes from BeginRange and is moved past each multi-slice by EndWrite, so
            // BeginRange must run first.
            MbApiResponse result = _params.AlgoSwdDesignStm32F.SWD_StartVerifyBlockDma(_startOffset, (uint)slice.Length);
            if (result.Fail)
                throw new ViperException(ErrorCodes.VerificationError, result.ResponseString);
        }

        public void EndWrite(IMultiSlice slice)
        {
            // Waits on the transfer that BeginWrite started, using the same offset and length. A
            // failed response is raised here as a VerificationError.
            MbApiResponse result = _params.AlgoSwdDesignStm32F.SWD_WaitBlockDma(_startOffset, (uint)slice.Length);
            if (result.Fail)
                throw new ViperException(ErrorCodes.VerificationError, result.ResponseString);
            // Example: offset 0x1000 and slice length 0x800 leave 0x1800 for the next BeginWrite.
            _startOffset += (uint)slice.Length;
        }

        public void BeginRange(IMemoryRegion region, long startSliceIndex)
        {
            // Example: startSliceIndex 2 with 0x400-byte slices starts at 0x800. The product is
            // truncated to 32 bits.
            _startOffset = (uint)(startSliceIndex * region.SliceSizeBytes);
            _params.AlgoSwdDesignStm32F.SWD_Write32(SwdCommand.SWD_AP_CSW_WR, _params.ApCswInitValue | SwdRegisterBits.SWD_AP_CSW_32BIT | SwdRegisterBits.SWD_AP_CSW_ADDRINC);
        }        

        public void EndRange(int[] rangeCrcs)
        {
            // Restores the CSW value without address increment; the CRC array is not read.
            _params.AlgoSwdDesignStm32F.SWD_Write32(SwdCommand.SWD_AP_CSW_WR, _params.ApCswInitValue | SwdRegisterBits.SWD_AP_CSW_32BIT);
        }

        public void EndRange()
        {
            // Only the CRC overload ends a verify range.
            throw new NotSupportedException();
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

        public bool RunSerial => false;
        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        #region IConsumeData
        public byte[] GetData(byte[] dat)
        {
            return null;
        }

        public byte[] PutData(byte[] dat)
        {
            return null;
        }
        #endregion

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
