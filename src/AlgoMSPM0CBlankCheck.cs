using System;
using System.Collections.ObjectModel;
using AlgoFoundation;
using ViperExceptions;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;

namespace AlgoMSPM0C
{
    /// <summary>
    /// Blank check for main flash. The framework compares the device contents against RepeatData, a
    /// 1024-byte block of 0xFF repeated across the data buffer.
    /// </summary>
    [Serializable]
    public class AlgoMSPM0CBlankCheck : IRepeatDataV3
    {        
        private SwdMSPM0CParameters _parms;
        private long _pageSize;
        private uint _startOffset;
        private AlgoPhy.VhdlMB3_V03Api _api;
        
        private byte[] buffer;

        public AlgoMSPM0CBlankCheck(AlgoPhy.VhdlMB3_V03Api api, SwdMSPM0CParameters parameters, long pageSize)
        {
            this._parms = parameters;
            this._api = api;
            this.enabled = true;
            this._pageSize = pageSize;
            // 1024 bytes must match RepeatLength. Every byte is set to 0xFF, the erased flash
            // value.
            this.buffer = new byte[1024];

            int i = 0;
            foreach (byte b in this.buffer)
            {
                this.buffer[i] = 0xFF;
                i++;
            }
        }    

        #region IRepeatDataV3 Members

        /// <summary>
        /// Gets a value indicating whether this <see cref="IOperation"/> is optional.
        /// </summary>
        /// <value><c>true</c> if optional; otherwise, <c>false</c>.</value>
        public bool Optional { get { return true; } }

        /// <summary>
        /// Gets a value indicating whether this <see cref="IOperation"/> is enabled.
        /// </summary>
        /// <value><c>true</c> if enabled; otherwise, <c>false</c>.</value>
        private bool enabled = true;
        public bool Enabled
        {
            get { return this.enabled; }
            set { this.enabled = value; }
        }

        /// <summary>
        /// Gets the descriptive name for the <see cref="IOperation"/>.
        /// </summary>
        public string Name { get { return "BlankCheck"; } }

        /// <summary>
        /// Gets a value indicating whether the operation has inherent device modification
        /// that impacts desired data.
        /// </summary>
        /// <value><c>true</c> if modifies device; otherwise, <c>false</c>.</value>
        public bool ModifiesDevice { get { return false; } }

        /// <summary>
        /// Gets the size, in bytes of the unit handled by this operation. 
        /// A BlankCheck Operation would read a memory slice independent of 
        /// this parameter.  Potentially it could migrate to the ExecutionContext in the future.
        /// </summary>
        /// <value>The size, in bytes, of the slice.</value>
        public long SliceSize { get { return this._pageSize; } }

        /// <summary>
        /// Gets the number of bytes in the repeat data.
        /// </summary>
        /// <value>The length of the repeat data.</value>
        public long RepeatLength { get { return 1024; } set { } }

        /// <summary>
        /// Gets the repeat data buffer that will be repeated over the entire buffer.  
        /// It repeats this buffer across the DataBuffer (not the individual slices)
        /// </summary>
        /// <value>The repeat buffer.</value>
        public byte[] RepeatData { get { return this.buffer; } set { } }


        #endregion

        #region IOperation Members

        /// <summary>
        /// perform whatever begin work is required for the fast write data.
        /// assumption is that this is being called while we've started a multi-slice
        /// </summary>
        /// <param name="slice">The slice to be written.</param>
        public void BeginWrite(IMultiSlice slice)
        {
            // Starts a hardware verify of slice.Length bytes at the offset set in BeginRange. Any
            // failure is raised as a region API error.
            AlgoPhy.MbApiResponse response = this._parms.AlgoSwdDesignStm32F.SWD_StartVerifyBlockDma(this._startOffset,(uint) ( slice.Length) );
            if (response.Fail)
                throw new ViperException(ErrorCodes.SingleRegionApiFailure, response.ResponseString);
        }

        /// <summary>
        /// Perform whatever timing, or other housekeeping work is required to perform a SPI Programming operation.
        /// </summary>
        /// <param name="slice">The slice to be written.</param>
        public void EndWrite(IMultiSlice slice)
        {
            // Waits for the block started in BeginWrite, using the same offset and length, then
            // moves the offset past it for the next multi-slice. BeginWrite and EndWrite must be
            // paired.
            AlgoPhy.MbApiResponse response = this._parms.AlgoSwdDesignStm32F.SWD_WaitBlockDma(this._startOffset, (uint)(slice.Length));
            if (response.Fail)
                throw new ViperException(ErrorCodes.SingleRegionApiFailure, response.ResponseString);
            this._startOffset += (uint)(slice.Length);
       }

        /// <summary>
        /// overloaded to accept the index into the region as part of the begin range method
        /// </summary>
        /// <param name="region">Contains the total numbers of total slices to write out</param>
        /// <param name="startSliceIndex">number of slices to skip</param>
        public void BeginRange(IMemoryRegion region, long startSliceIndex)
        {
            // Byte offset of the first slice in the range. For example, slice index 3 with
            // 0x200-byte slices gives 0x600. The cast to uint truncates offsets of 4 GiB or more.
            this._startOffset = (uint)(startSliceIndex * region.SliceSizeBytes);
            //reset AP CSW control to 32 bit 
            this._parms.AlgoSwdDesignStm32F.SWD_Write32(AlgoSwd.SwdCommand.SWD_AP_CSW_WR, this._parms.ApCswInitValue |
                            AlgoSwd.SwdRegisterBits.SWD_AP_CSW_32BIT |
                            AlgoSwd.SwdRegisterBits.SWD_AP_CSW_ADDRINC);
        }

        /// <summary>
        /// SPI Implementation to convert accumulated crc data into slice crcs since they can't be
        /// done as simple as on write.
        /// </summary>
        public void EndRange(int[] rangeCrc)
        {
            // Force 32 bit mode.
            this._parms.AlgoSwdDesignStm32F.SWD_Write32(AlgoSwd.SwdCommand.SWD_AP_CSW_WR, this._parms.ApCswInitValue |
                            AlgoSwd.SwdRegisterBits.SWD_AP_CSW_32BIT);
            // Counting on managed code to do nothing
        }


        /// <summary>
        /// Stub method to perform operations required at the end of a range.
        /// </summary> 
        public void EndRange()
        {
        }

        #endregion

        #region IDriverBase Members

        /// <summary>
        /// Always returns false and leaves the error list unchanged.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }


        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        #endregion

        #region IChannel Members

        /// <summary>
        /// This channel is unused by this operation: Get and Put both return null.
        /// </summary>
        public string Get(string msg)
        {
            return null;
        }

        public string Put(string cmd)
        {
            return null;
        }

        #endregion

        /// <summary>
        /// Gets the logger.
        /// </summary>
        /// <value>The logger.</value>
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
    }
}
