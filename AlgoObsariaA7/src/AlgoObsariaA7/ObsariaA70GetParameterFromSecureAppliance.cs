/*
 * Fetches key material from the host for jobs with JobProcess 2 or 3 and stores it in the shared
 * ObsariaA7Data. Each Run first calls Reset on that data. It then requests "product-config"
 * through InvokeProvideChipData unless Script9Initialized is already set. The reply must be
 * exactly 257 bytes, and it is split into four 64-byte keys plus a one-byte flag for root-CA key
 * B.
 */
using System;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;
using AlgoFoundation;
using AlgoI2CPhy;

namespace AlgoObsariaA7
{
    /// <summary>
    /// Loads the OEM signing key, the root-CA keys and the admin key for the job from the
    /// appliance, once per ObsariaA7Data instance.
    /// </summary>
    public class ObsariaA70GetParameterFromSecureAppliance : IRun
    {
        private A7000Parameters _parms;
        private IAlgoI2CApi _api;
        private ObsariaA7Data _i2CA7Data;
        private ObsariaA70SmartCard _obsariaSmartCard;

        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        public ObsariaA70GetParameterFromSecureAppliance(IAlgoI2CApi api,
                                                     A7000Parameters parameters,
                                                     ObsariaA7Data i2Ca7Data,
                                                     ObsariaA70SmartCard obsariaSmartCard)
        {
            _api = api;
            _parms = parameters;
            _i2CA7Data = i2Ca7Data;
            _obsariaSmartCard = obsariaSmartCard;
            this.Enabled = true;
        }

        #region IRun

        public bool Optional
        {
            get { return false; }
        }
        /// <summary>
        /// Always reports enabled, and the setter discards its value, so the assignment in the
        /// constructor changes nothing.
        /// </summary>
        public bool Enabled { get { return true; } set { } }
        public string Name
        {
            get {return "A70xx Get Parameter from Secure Appliance"; }
        }

        public bool ModifiesDevice
        {
            // Run sends no chip commands; it only asks the host for data and writes into
            // ObsariaA7Data.
            get { return false; }
        }

        public void Run()
        {
            // Reset runs on every call, before the JobProcess check, so it also runs for jobs that
            // fetch nothing.
            _i2CA7Data.Reset();

            // Script [9.1] and [9.2] - Get Root-CA Public Keys, either via VDAG or disk.
            if (_parms.JobProcess == 2 ||  _parms.JobProcess == 3)
            {
                // Domain-Sharing Script [9.1.4.1] - Get the ECDSA-P256 OEM Signing-Key, Root-CA Public Key from "Product Config"
                if (!_i2CA7Data.Script9Initialized)
                {
                    // The request carries a one-byte payload. Only the returned array is used.
                    byte[] _obsariaKeys = _i2CA7Data.Ref.InvokeProvideChipData(_parms.DutId,"product-config", "tbd", new byte[1]);

                    System.Console.WriteLine(" #####  Script 9  Length: {0}", _obsariaKeys.Length);
                    // The layout is: OEM key at bytes 0 to 63, root-CA key A at 64 to 127, the
                    // flag at 128, key B at 129 to 192, and the admin key at 193 to 256. That
                    // gives 64+64+1+64+64 = 257 bytes.
                    if ( _obsariaKeys.Length == 257)
                    {
                        // A non-zero flag sets RootCaKeyBInitialized. A zero flag leaves it as it
                        // was.
                        if (_obsariaKeys[128] != 0)
                        {
                            _i2CA7Data.RootCaKeyBInitialized = true;
                        }

                        Array.Copy(_obsariaKeys, 0, _i2CA7Data.OemSigKey, 0, 64);
                        Array.Copy(_obsariaKeys, 64, _i2CA7Data.RootCaKeyA, 0, 64);
                        Array.Copy(_obsariaKeys, 129, _i2CA7Data.RootCaKeyB, 0, 64);
                        Array.Copy(_obsariaKeys, 193, _i2CA7Data.AdminKey, 0, 64);
                    }
                    else
                    {
                        // Any other length throws DataOutOfRange before anything is copied, so all
                        // four keys are left as they were.
                        throw new ViperException(ErrorCodes.DataOutOfRange, String.Format($" Unable to fetch Script 9 Data: Length = {_obsariaKeys.Length} "));
                    }

                    if (!_i2CA7Data.RootCaKeyBInitialized)
                    {
                        // Key B was copied no matter what the flag said. When
                        // RootCaKeyBInitialized is false, its 64 bytes are cleared so that the
                        // copied bytes are not kept.
                        Array.Clear(_i2CA7Data.RootCaKeyB, 0, 64);
                    }
                    System.Console.WriteLine("OBSARIA-A70: Root_CA_Public Key B Required: {0} ", _obsariaKeys[128] );
                    _obsariaSmartCard.WriteBufferToLogFile(String.Format(" **** Dut {0}: OBSARIA-A70: OEM_Signing_Key:  ", _parms.DutId), _i2CA7Data.OemSigKey);
                    _obsariaSmartCard.WriteBufferToLogFile(String.Format(" **** Dut {0}: OBSARIA-A70: Root_CA_Public Key A:  ", _parms.DutId), _i2CA7Data.RootCaKeyA);
                    _obsariaSmartCard.WriteBufferToLogFile(String.Format(" **** Dut {0}: OBSARIA-A70: Root_CA_Public Key B:  ", _parms.DutId), _i2CA7Data.RootCaKeyB);
                    _obsariaSmartCard.WriteBufferToLogFile(String.Format(" **** Dut {0}: OBSARIA-A70: Admin Key:  ", _parms.DutId), _i2CA7Data.AdminKey);

                    // This is set only after the copies and logging succeed. If the length check
                    // throws, the flag stays unset, and the next Run requests the data again.
                    _i2CA7Data.Script9Initialized = true;
                }
            }
        }

        public bool Validate(System.Collections.ObjectModel.Collection<DriverValidationError> errors)
        {
            return false;
        }
        public bool Test(System.Collections.ObjectModel.Collection<DriverValidationError> errors)
        {
            return false;
        }

        public string Put(string cmd)
        {
            return null;
        }

        public string Get(string msg)
        {
            return null;
        }

        public byte[] PutData(byte[] data)
        {
            byte[] rv = new byte[0];
            return rv;
        }


        public byte[] GetData(byte[] data)
        {
            byte[] rv = new byte[0];
            return rv;
        }

        public bool RunSerial
        {
            get { return true; }
        }

        #endregion
    }
}
