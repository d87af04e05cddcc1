/*
 * Powers the target up before programming. The constructor maps the parameters' IoVoltage to a
 * single level used for both Vcc and Vio. Run drives EX5, EX9 and EX17 low, connects the VIO
 * pull-up, then raises Vcc and then Vio to that level. The remaining members are fixed answers for
 * the step interface.
 */
using System;
using System.Collections.ObjectModel;
using AlgoPhy;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;
using AlgoFoundation;

namespace AlgoMSPM0C
{
    [Serializable]
    public class AlgoMSPM0CPowerUp : IRun
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        private readonly VhdlMB3_V03Api _api;
        private SwdMSPM0CParameters _parameters;
        private bool _enabled = true;
        public float VccVoltage { get; set; }
        public float VioVoltage { get; set; }

        public AlgoMSPM0CPowerUp(VhdlMB3_V03Api api, SwdMSPM0CParameters parameters)
        {
            _api = api;
            _parameters = parameters;
            // The level is fixed here, so changing IoVoltage later does not affect this instance.
            // Example: LL2P gives 1.8 V on both supplies.
            switch (_parameters.IoVoltage)
            {
                case VoltageLevels.LL0P:
                    VccVoltage = 3.3f; VioVoltage = 3.3f;
                    break;
                case VoltageLevels.LL2P:
                    VccVoltage = 1.8f; VioVoltage = 1.8f;
                    break;
                case VoltageLevels.LL1P:
                    VccVoltage = 2.5f;  VioVoltage = 2.5f;
                    break;
                // Any other level leaves both voltages at the float default of 0, which Run then
                // passes to the power-up calls.
                default:
                    break;
            }
        }
        
        public void Run()
        {
            // Only three pins are set here. EX7 and EX8, which the power-down step also lowers,
            // keep whatever state they had.
            _api.SetPin("EX5", false);
            _api.SetPin("EX9", false);
            _api.SetPin("EX17", false);

            // The pull-up is connected before either supply rises.
            _api.MBControl(MBControlE.VIO_PULLUP_CONNECT, true);
            _api.VccPowerUp(VccVoltage);
            _api.VioPowerUp(VioVoltage);
        }

        public bool Validate(Collection<DriverValidationError> errors)
        {
            return true;
        }

        public bool Optional => false;

        public bool Enabled
        {
            get { return _enabled; }
            set { _enabled = value; }
        }

        public string Name => "Power Up";
        public bool ModifiesDevice => true;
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
