using System;
using System.Collections.ObjectModel;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Algo;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;
using AlgoPhy;
using AlgoSwd;
using AlgoFoundation;
using AlgoBase;

namespace AlgoMSPM0C
{
    /// <summary>
    /// Entry operation: starts the helper firmware, optionally factory-resets, connects, halts the
    /// core, and compares the ID word with McuId.
    /// </summary>
    [Serializable]
    public class AlgoMSPM0CIdCheck : IRun, IOperation
    {
        private readonly VhdlMB3_V03Api _api;
        private SwdMSPM0CParameters _params;
        private AlgoMSPM0CData _swdMSPM0CData;
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        private bool _enabled = true;

        public AlgoMSPM0CIdCheck(VhdlMB3_V03Api api, SwdMSPM0CParameters parameter, AlgoMSPM0CData swdMSPM0CData)
        {
            this._api = api;
            this._params = parameter;
            this._swdMSPM0CData = swdMSPM0CData;
        }
        public void Run()
        {
            _swdMSPM0CData.SetUpMicroBlaze();

            var sec_break = false;

            // Factory reset only runs for a Program job with CheckUnlock set; verify-only jobs
            // never erase a locked chip here.
            if (Convert.ToInt32(_swdMSPM0CData.Ref.JobProcessEnum) == Convert.ToInt32(JobProgVerifyProcess.Program) &&
                _swdMSPM0CData.Ref.CheckUnlock)
            {
                Logger.Info(" May need to exit sleep power and run factory reset command!!!  ");
                // Up to 5 attempts; sec_break stays true only if every attempt reported failure.
                for (UInt32 i = 0; i < 5; i++)
                {
                    sec_break = _swdMSPM0CData.Factory_Reset();
                    if (!sec_break)
                    {
                        break;
                    }
                }
                if (sec_break)
                {
                    throw new ViperException(AlgoFoundation.ErrorCodes.ProgramAndVerify, " Failed to RUN Factory_Reset!  ");
                }

                // The power cycle inside Factory_Reset restarts the programmer side as well, so
                // the helper firmware has to be loaded and its handshake done again.
                _swdMSPM0CData.SetUpMicroBlaze();
            }

            if (_swdMSPM0CData.ConnectSwd())
            {
                throw new ViperException(AlgoFoundation.ErrorCodes.ProgramAndVerify, " Error in ConnectSwd() ");
            }

            if (_swdMSPM0CData.EnterDebugMode())
            {
                throw new ViperException(AlgoFoundation.ErrorCodes.ProgramAndVerify, " Error in EnterDebugMode() ");
            }

            // read the MCUID of M0 and verify it
            var mcuidAddr = 0xE000ED00;
            // Address 0xE000ED00 is read as a single 32-bit word and must exactly equal McuId,
            // with no masking.
            var StatusValue = (UInt32)0;
            _params.AlgoSwdDesignStm32F.SWD_ReadMemSet(ref StatusValue, mcuidAddr);
            Logger.Info(" IDCHECK read --- Mcuid: {0:X8}, paramid= {1:X8}", StatusValue, _params.McuId);
            if (StatusValue != _params.McuId)
            {
                throw new ViperException(AlgoFoundation.ErrorCodes.ProgramAndVerify, string.Format("Device ID error, expected: 0x{0:X8}, actual: 0x{1:X8}", _params.McuId, StatusValue));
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

        public String Name => "ID Check";

        public Boolean ModifiesDevice => false;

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
