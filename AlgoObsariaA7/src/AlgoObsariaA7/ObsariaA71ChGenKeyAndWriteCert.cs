/*
 * Runs a provisioning step only for the GenerateKeyPairAndWriteCert job: it generates key pair 0
 * on the device and reads back its public key. It then obtains a certificate for that key through
 * the chip data provider and writes the certificate to GP storage at offset 0. Successful steps
 * record the certificate in ObsariaA71Data: its bytes and size, a lookup-table entry, and, when
 * the lock-certificate product property is set, a chunk range to freeze. Each step runs only if
 * the earlier ones succeeded. An error still set at the end leads to an attempt to make the module
 * unusable, followed by a ViperException.
 */
using System;
using System.Collections.ObjectModel;
using System.IO.Ports;
using System.Threading;
using AlgoFoundation;
using AlgoI2CPhy;
using DataIO.Logger;
using DataIO.Viper.DriverBase;
using DataIO.Viper.DriverInterface.Driver;
using DataIO.Viper.DriverInterface.Driver.DriverCoupling;
using DataIO.Viper.DriverInterface.Tagged.Driver;
using ViperExceptions;
using System.Security.Cryptography;

namespace AlgoObsariaA7
{
    public class ObsariaA71chGenKeyAndWriteCert : IRun
    {
        private A7000Parameters _parms;
        private IAlgoI2CApi _api;
        private ObsariaA71Data _i2CA71chData;
        private ObsariaA71CHApduCommands obsariaA71chCommands;
        private ObsariaA71chSmartCard _obsariaSmartCard;

        /// <summary>
        /// Keeps the shared ObsariaA71Data and smart card objects, builds the APDU command helper
        /// over them, and enables the step.
        /// </summary>
        public ObsariaA71chGenKeyAndWriteCert(IAlgoI2CApi api, A7000Parameters parameters, ObsariaA71Data i2CA71chData, ObsariaA71chSmartCard obsariaSmartCard)
        {
            _parms = parameters;
            _api = api;
            _i2CA71chData = i2CA71chData;
            Enabled = true;
            _obsariaSmartCard = obsariaSmartCard;
            obsariaA71chCommands = new ObsariaA71CHApduCommands(_i2CA71chData, _obsariaSmartCard);
        }

        public void Run()
        {
            if (A7JobProcess.GenerateKeyPairAndWriteCert == (A7JobProcess)_parms.JobProcess)
            {
                ushort certSize = 0;
                byte[] pubKey = new byte[64];
                A71chApduErrorCode errorConditionA71Ch = obsariaA71chCommands.SetKeyPairCommand(_parms.DutId, 0);                      // Create keypair index = 0
                if (A71chApduErrorCode.ERROR_OK == errorConditionA71Ch)
                {
                    byte[] specificKeyPair = new byte[0];
                    // GetKeyPairCommand replaces the empty placeholder array through the out
                    // parameter.
                    errorConditionA71Ch = obsariaA71chCommands.GetKeyPairCommand(out specificKeyPair, _parms.DutId, 0);                // Read created keypair index = 0 for public key
                    if (A71chApduErrorCode.ERROR_OK == errorConditionA71Ch)
                    {
                        // Skips the first byte of the key pair response and takes the next 64 as
                        // the public key, so the response must hold at least 65 bytes or
                        // Array.Copy throws.
                        Array.Copy(specificKeyPair, 1, pubKey, 0, 64);
                    }
                    else
                        Logger.Error(" DUT{0}: Reading public key portion of keypair failed ", _parms.DutId);
                }
                else
                    Logger.Error(" DUT{0}: Generating keypair with index {1} failed", _parms.DutId, 0);



                // If generation or reading failed, the error code is not OK here, so no
                // certificate is requested and the zeroed pubKey is never sent.
                if (A71chApduErrorCode.ERROR_OK == errorConditionA71Ch)
                {
                    // The provider result is cast with as, so any result that is not a byte array
                    // is handled the same as null.
                    byte[] deviceCertificate = _i2CA71chData.ptr.InvokeProvideChipData(_parms.DutId, "certificate-create", "0", pubKey) as byte[]; // Create new certificate with index = 0
                    if (null != deviceCertificate)
                    {
                        certSize = (ushort)deviceCertificate.Length;
                        // Certificates over 640 bytes are rejected before anything is copied or
                        // written to the device.
                        if (certSize > 640)
                        {
                            errorConditionA71Ch = A71chApduErrorCode.ERROR_LENGTH_OUT_OF_BOUND;
                            Logger.Error(" DUT{0}: Device Certificates length is greater than 640 bytes.", _parms.DutId);
                        }
                        else
                        {
                            // Copies into the start of DeviceCertData, which must hold at least
                            // certSize bytes.
                            Array.Copy(deviceCertificate, _i2CA71chData.DeviceCertData, certSize);
                            _i2CA71chData._certSize = certSize;

                            errorConditionA71Ch = obsariaA71chCommands.SetGpDataCommand(_parms.DutId, deviceCertificate, 0, (ushort)deviceCertificate.Length);
                            if (A71chApduErrorCode.ERROR_OK != errorConditionA71Ch)
                            {
                                Logger.Error(" DUT{0}: Writing cert into GP data failed", _parms.DutId);
                            }
                            else
                            {
                                // The lookup entry is added only after the device write succeeds;
                                // SetGpStorageLookupTable later numbers certificates by their
                                // order in this list.
                                _i2CA71chData.LookupTableEntries.Add(new ObsariaA71Data.ObsariaA71chLookupTableEntry
                                { Type = A71chObjectType.CERTIFICATE, Index = 0, Offset = 0, Length = (ushort)deviceCertificate.Length });
                            }
                        }
                    }
                    else
                    {
                        errorConditionA71Ch = A71chApduErrorCode.ERROR_CREATE_CERT_FAILED;
                        Logger.Error(" DUT{0}: Creating X509 certificate failed", _parms.DutId);
                    }
                }


                // Freeze GP storage chunks only when Lock certificate option is selected in Factory provisioning tool
                if (A71chApduErrorCode.ERROR_OK == errorConditionA71Ch && _i2CA71chData.ObsariaA71ChProductProperties[Convert.ToUInt16(ObsariaA71ChProductPropertiesIndex.LOCK_CERTIFICATE)] == Convert.ToByte(ObsariaA71ChUserChoice.SET_LOCKED))
                {
                    // Records the certificate's byte range in the form
                    // InitializeExpectedCredentialInfoMap reads, so the chunks it covers are
                    // expected locked.
                    _i2CA71chData.gpStorageChunksOffsetAndLength.Add(new ObsariaA71Data.ObsariaA71ChGpStorageChunksOffsetAndLength
                    { offset = 0, length = certSize });

                    // This limit throws directly, skipping the attempt below to make the module
                    // unusable.
                    if (_i2CA71chData.gpStorageChunksOffsetAndLength.Count > Convert.ToInt32(A71chGeneralStorage.GP_STORAGE_SIZE))
                    {
                        errorConditionA71Ch = A71chApduErrorCode.ERROR_ARRAY_SIZE;
                        throw new ViperException(ErrorCodes.ERROR, string.Format("   DUT{0}: Freezing GP storage chunks failed with error code {1}, offset {2}, length {3}",
                                _parms.DutId, errorConditionA71Ch, 0.ToString(), certSize.ToString()));
                    }
                }

                // The module is made unusable before throwing; a failure of that step is only
                // logged, and the exception still reports the original error code.
                if (A71chApduErrorCode.ERROR_OK != errorConditionA71Ch)
                {
                    if (A71chApduErrorCode.ERROR_OK != obsariaA71chCommands.PutModuleInUnsableState(_parms.DutId))
                    {
                        Logger.Error(" DUT{0}: Error! Failed to put module in unsuable state after an error has been detected during ObsariaA71chReadGPMemoryRegion.", _parms.DutId);
                    }
                    throw new ViperException(ErrorCodes.ERROR, string.Format(" DUT{0}: Generating keypair and writing certificate failed with error {1} ", _parms.DutId, errorConditionA71Ch));
                }
            }
        }

        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        /// <summary>
        /// Optional, ModifiesDevice and RunSerial are fixed at true. Validate and Test always
        /// return false, and the Put and Get members return null or empty arrays.
        /// </summary>
        public bool Optional
        {
            get { return true; }
        }

        public bool Enabled
        {
            get;
            set;
        }

        public string Name
        {
            get { return "OBSARIA A71CH Generate Key And Write Certificate"; }
        }

        public bool ModifiesDevice
        {
            get { return true; }
        }

        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public bool Test(Collection<DriverValidationError> errors)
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
            return new byte[0];
        }

        public byte[] GetData(byte[] data)
        {
            return new byte[0];
        }

        public bool RunSerial
        {
            get { return true; }
        }
        //generate random 64 bit number
        private static long NextInt64()
        {
            // Fills 8 bytes from the cryptographic generator and reads them as an Int64 in the
            // platform's byte order, so any 64-bit value can result, negative ones included.
            var buffer = new byte[8];
            new RNGCryptoServiceProvider().GetBytes(buffer);
            return BitConverter.ToInt64(buffer, 0);
        }
    }
}
