/*
 * Powers the target off at the end of a run. Run drives pins EX5, EX7, EX8, EX9 and EX17 low,
 * disconnects the VIO pull-up, and then powers down Vcc and then Vio. The step moves no data, so
 * Validate always passes, Test always fails, and the data and message hooks return null.
 */
using System;
using System.Collections.ObjectModel;
using AlgoPhy;
using DataIO.Viper.DriverInterface.Driver;

namespace AlgoMSPM0C
{
    [Serializable]
    public class AlgoMSPM0CPowerDown : IRun
    {
        private readonly VhdlMB3_V03Api _api;
        private bool _enabled;

        public bool DeviceProgrammingSuccessful { get; set; }

        /// <summary>
        /// Starts enabled; the host can switch it off through Enabled.
        /// </summary>
        public AlgoMSPM0CPowerDown(VhdlMB3_V03Api api)
        {
            _api = api;
            _enabled = true;
        }       
        
        public void Run()
        {
            // All five pins are driven low before either supply is removed.
            _api.SetPin("EX5", false);
            _api.SetPin("EX7", false);
            _api.SetPin("EX8", false);
            _api.SetPin("EX9", false);
            _api.SetPin("EX17", false);
            // Undoes the pull-up connection made by AlgoMSPM0CPowerUp.
            _api.MBControl(MBControlE.VIO_PULLUP_CONNECT, false);
            _api.VccPowerDown();
            _api.VioPowerDown();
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

        public string Name => "Power Down";
        /// <summary>
        /// Reports false because only the tester's pins and supplies are changed.
        /// </summary>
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
