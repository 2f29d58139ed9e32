/*
 * Shuts the device down by releasing reset and then removing core supply and I/O supply, in that
 * order. It serves as a step in a sequence of operations, and all of its data-exchange members are
 * inert.
 */
using System;
using System.Collections.ObjectModel;
using AlgoI2CPhy;
using DataIO.Viper.DriverInterface.Driver;


namespace AlgoObsariaA7
{
    [Serializable]
    public class ObsariaA7PowerDownOperation : IRun, IOperation
    {
        /// <summary>
        /// Kept from construction but not read by any member shown here.
        /// </summary>
        private readonly A7000Parameters _parms;
        private bool _enabled = true;
        private readonly IAlgoI2CApi _api;

        public ObsariaA7PowerDownOperation(IAlgoI2CApi api, A7000Parameters parameters)
        {
            _api = api;
            _parms = parameters;
        }

        #region IRun Members

        /// <summary>
        /// Releases reset before cutting power. Vcc is dropped before Vio.
        /// </summary>
        public void Run()
        {
            _api.SetReset(false);
            _api.VccPowerDown();
            _api.VioPowerDown();
        }

        public bool Optional
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// The only settable member; lets the caller turn the step on or off.
        /// </summary>
        public bool Enabled { get { return _enabled; } set { _enabled = value; } }
        public string Name { get { return "Power Down"; } }
        public bool ModifiesDevice
        {
            get { return false; }
        }

        /// <summary>
        /// False here, while the power-up step returns true.
        /// </summary>
        public bool RunSerial
        {
            get
            {
                return false;
            }
        }
        #endregion

        #region "IOperation Members"

        /// <summary>
        /// Both checks always report false and leave the error collection untouched.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }
        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        /// <summary>
        /// Each data and message member returns null and ignores its argument.
        /// </summary>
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

        #endregion
    }
}
