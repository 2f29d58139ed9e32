/*
 * Reads the product properties block from the chip during INIT_DEVICE jobs and keeps it on the
 * shared ObsariaA71Data, where the lock-module and reliability steps read it. The leading bytes
 * are also copied into the OEM signing key array. Other job types do nothing.
 */
using System;
using System.Collections.ObjectModel;
using System.Security.Cryptography;
using AlgoFoundation;
using AlgoI2CPhy;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;

namespace AlgoObsariaA7
{
    public class ObsariaA71chReadProductProperties : IRun, IOperation
    {

        #region Constructor, Destructor and Fields

        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        private ObsariaA71CHApduCommands obsariaA71CHCommands;

        private A7000Parameters _parms;

        private IAlgoI2CApi _api;

        private ObsariaA71Data _i2CA71chData;

        private ObsariaA71chSmartCard _obsariaSmartCard;

        public ObsariaA71chReadProductProperties(IAlgoI2CApi api, A7000Parameters parameters, ObsariaA71Data i2CA71chData, ObsariaA71chSmartCard obsariaSmartCard)
        {
            _i2CA71chData = i2CA71chData;
            _parms = parameters;
            _api = api;
            Enabled = true;
            _obsariaSmartCard = obsariaSmartCard;
            obsariaA71CHCommands = new ObsariaA71CHApduCommands(_i2CA71chData, _obsariaSmartCard);

        }

        #endregion

        #region Operation

        public bool Optional
        {
            get { return false; }
        }

        /// <summary>
        /// Always true, and writes are discarded, so the constructor's assignment has no effect.
        /// </summary>
        public bool Enabled
        {
            get { return (true); }
            set { }
        }

        public string Name
        {
            get { return "OBSARIA A71CH Read Product Properties"; }
        }

        public bool ModifiesDevice
        {
            get { return false; }
        }

        public void Run()
        {
            if (_parms.JobProcess == (int)JobProcessType.INIT_DEVICE)
            {
                // A one-byte buffer, left at zero, passed as the last argument of the chip-data
                // request.
                Byte[] configParam = new Byte[1];

                // The result replaces whatever array was held before, so a repeated INIT run
                // overwrites the earlier properties.
                _i2CA71chData.ObsariaA71ChProductProperties = _i2CA71chData.ptr.InvokeProvideChipData(_parms.DutId, "product-config", "9", configParam);
                if (_i2CA71chData.ObsariaA71ChProductProperties == null)
                {
                    throw new ViperException(ErrorCodes.DeviceThrewError, string.Format("Dut {0}: Failed reading Product Properties ",  _parms.DutId));
                }

                // Copies the first ObsariaA71ChOemSigningKey.Length bytes. The destination must
                // already be allocated and the returned block must be at least that long, or
                // Array.Copy throws.
                Array.Copy(_i2CA71chData.ObsariaA71ChProductProperties,  _i2CA71chData.ObsariaA71ChOemSigningKey,  _i2CA71chData.ObsariaA71ChOemSigningKey.Length);
            }

        }

        /// <summary>
        /// Validate, Test, Put, Get, PutData and GetData are fixed stubs returning false, null or
        /// an empty array.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public string Put(String cmd)
        {
            return null;
        }

        public string Get(String msg)
        {
            return null;
        }

        public byte[] PutData(byte[] data)
        {
            return new byte[0];
        }


        public byte[] GetData(byte[] data)
        {
            return new byte[0];
        }

        #endregion

        #region IRunSerial

        public bool RunSerial
        {
            get { return true; }
        }

        #endregion
    }


}
