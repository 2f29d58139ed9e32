/*
 * Checks the device's key pair and certificate and, when the product properties ask for it,
 * freezes the certificate; Run does this only when JobProcess is 2. It reads the public key and
 * the certificate at the start of general-purpose storage and has the device driver verify them.
 * It then has the device sign fresh random bytes and asks the driver to verify a challenge made of
 * constant bytes, the random bytes, the signature and the certificate. One status value carries
 * each step into the next, so the first failure skips the later steps and leads to an attempt to
 * mark the module unusable, followed by an exception.
 */
namespace AlgoObsariaA7
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Xml.Serialization;
    using AlgoI2CPhy;
    using DataIO.Viper.DriverInterface.Driver;
    using AlgoFoundation;
    using Viper;
    
    
    /// <summary>
    /// Runs as one serial step, reports itself optional, and reports that it modifies the device.
    /// </summary>
    public class ObsariaA71chVerifyKeyAndCert : IRun
    {
        private A7000Parameters _parms;

        private readonly IAlgoI2CApi _api;

        private ObsariaA71Data _i2CA71chData;

        ObsariaA71CHApduCommands obsariaA71chCommands;

        private ObsariaA71chSmartCard _obsariaSmartCard;

        /// <summary>
        /// Initializes a new instance of the class<see cref="ObsariaA71chVerifyKeyAndCert" />
        /// </summary>
        public ObsariaA71chVerifyKeyAndCert(IAlgoI2CApi api, A7000Parameters parameters, ObsariaA71Data i2CA71chData, ObsariaA71chSmartCard obsariaSmartCard)
        {
            this._parms = parameters;
            this._api = api;
            this._i2CA71chData = i2CA71chData;
            this.Enabled = true;
            this._obsariaSmartCard = obsariaSmartCard;
            // Built from the shared data and smart card assigned just above.
            this.obsariaA71chCommands = new ObsariaA71CHApduCommands(this._i2CA71chData, this._obsariaSmartCard);
               
        } 

        /// <summary>
        /// Run method implementation.  This driver performs key and certificate verification
        /// </summary>
        public void Run()
        {
            // Any other JobProcess value makes Run return without touching the device.
            if (this._parms.JobProcess == 0x02)
            {
                //32 bytes random number added afterwards
                byte[] challenge = new byte[104 + _i2CA71chData._certSize];
                challenge[0] = 0x20;
                challenge[1] = 0x00;
                challenge[2] = 0x40;
                challenge[3] = 0x00;
                challenge[4] = 0x00;
                challenge[5] = 0x00;
                challenge[6] = 0x00;
                challenge[7] = 0x00;

                // Gathers the public key and then the certificate, which are joined in that order
                // for the certificate check.
                List<byte[]> keyPairData = new List<byte[]>();

                /* Read public key pair from DUT. Index 0 is default */
                byte[] pubKeyPair;
                A71chApduErrorCode status = 
                    this.obsariaA71chCommands.GetKeyPairCommand(out pubKeyPair, this._parms.DutId, 0);

                if (A71chApduErrorCode.ERROR_OK == status)
                {
                    byte[] PubKey = new byte[64];
                    // Byte 0 of the key pair response is skipped, and the next 64 bytes are taken
                    // as the public key.
                    Array.Copy(pubKeyPair, 1, PubKey, 0, 64);
                    keyPairData.Add(PubKey);
                }
                else
                {
                    Logger.Error(" DUT{0}: Reading public key portion of keypair failed ", this._parms.DutId);
                }

                // Kept apart from status, which the certificate read reuses; it keeps a failed key
                // read from also being logged as a failed certificate read.
                bool keyPairRead = A71chApduErrorCode.ERROR_OK == status;

                /* Read cert from DUT data object  Index 0  is default */
                byte[] cert = null;
                if (keyPairRead)
                {
                    // The certificate sits at offset 0 of general-purpose storage and is _certSize
                    // bytes long. This is why ObsariaA71chSetGPData refuses writes below _certSize.
                    status =
                        this.obsariaA71chCommands.GetGpDataCommand(
                            out cert, 
                            this._parms.DutId, 
                            0, 
                            Convert.ToUInt16(this._i2CA71chData._certSize));
                }
                
                // Reached with a non-OK status when either read failed; the else branch logs only
                // when the key read succeeded and the certificate read failed.
                if (A71chApduErrorCode.ERROR_OK == status)
                {
                    keyPairData.Add(cert);

                    // The driver receives the 64 key bytes followed by all certificate bytes.
                    var publicKeyAndCert = keyPairData.SelectMany(bytes => bytes).ToArray();
                    /* Validate cert using device driver - root cert */
                    var verifyCertResult = this._i2CA71chData.ptr.InvokeProvideChipData(
                        this._parms.DutId,
                        "certificate-verify",
                        "1",
                        publicKeyAndCert);

                    // A nonzero first result byte means the driver accepted the certificate; only
                    // then is the certificate copied into the challenge at offset 104.
                    if (verifyCertResult[0] != 0)
                    {
                        Array.Copy(cert, 0, challenge, 104, cert.Length);
                    }
                    else
                    {
                        status = A71chApduErrorCode.ERROR_CERT_VALIDATION_FAILED;
                        Logger.Error(" DUT{0}: Device X.509 certificate validation failed", this._parms.DutId);
                    }
                }
                else if (keyPairRead)
                {
                    Logger.Error(" DUT{0}: Reading certificate from Global Purpose storage area failed", this._parms.DutId);
                }

                if (A71chApduErrorCode.ERROR_OK == status)
                {
                    byte[] random;
                    status = this.obsariaA71chCommands.GetRandomCommand(out random, this._parms.DutId);

                    if (A71chApduErrorCode.ERROR_OK == status)
                    {
                        // The 32 random bytes fill bytes 8 to 39 and are also the data the device
                        // signs with key index 0.
                        Array.Copy(random, 0, challenge, 8, 32);

                        byte[] ecSignature;
                        status = this.obsariaA71chCommands.EcdsaSignCommand(
                            out ecSignature, this._parms.DutId, random, 0);
                        if (A71chApduErrorCode.ERROR_OK == status)
                        {
                            byte[] sign;

                            // The signature is taken out of the sign response, and its first 64
                            // bytes fill challenge bytes 40 to 103.
                            this._obsariaSmartCard.ExtractSignature(out sign, ecSignature);
                            Array.Copy(sign, 0, challenge, 40, 64);
                        }
                        else
                        {
                            Logger.Error(" DUT{0}: ECDSA Sign failed", this._parms.DutId);
                        }
                    }
                    else
                    {
                        Logger.Error(" DUT{0}: Generating 32 random bytes failed", this._parms.DutId);
                    }
                }

                if (A71chApduErrorCode.ERROR_OK == status)
                {
                    /* Validate Hash using device driver */
                    var verifyHashResult = this._i2CA71chData.ptr.InvokeProvideChipData(
                        this._parms.DutId,
                        "ecdsa-verify-hash",
                        "none",
                        challenge);

                    // A zero first result byte from the driver counts as a rejected challenge.
                    if (verifyHashResult[0] == 0)
                    {
                        status = A71chApduErrorCode.ERROR_HASH_VALIDATION_FAILED;
                        Logger.Error(" DUT{0}: Validate challenge failed", this._parms.DutId);
                    }
                }
                
                /* Freeze the cert internally if this is new cert burn */
                if (A71chApduErrorCode.ERROR_OK == status &&
                    this._i2CA71chData.ObsariaA71ChProductProperties[Convert.ToUInt16(ObsariaA71ChProductPropertiesIndex.LOCK_CERTIFICATE)] ==
                    Convert.ToByte(ObsariaA71ChUserChoice.SET_LOCKED))
                {
                    /* Freeze cert with index 0 - default index */
                    status = this.obsariaA71chCommands.FreezeGPDataCommand(0,
                                (UInt16)(this._i2CA71chData._certSize), false, this._parms.DutId);

                    /* Verify freeze of data chunks of cert */
                    if (A71chApduErrorCode.ERROR_OK == status)
                    {
                        /* Verify certificate data chunk is locked by reading back per cert index 0 */
                        byte[] credentialInfoData;
                        // Reached only when every earlier step passed, the product property for
                        // certificate locking equals the locked choice, and the freeze of bytes 0
                        // to _certSize succeeded.
                        ObsariaA71CHHelper obsariaA71chHelper = new ObsariaA71CHHelper();

                        status = obsariaA71chCommands.GetCredentialInfoCommand(out credentialInfoData, this._parms.DutId);

                        if (A71chApduErrorCode.ERROR_OK == status)
                        {
                            // The credential info read back must show the span from offset 0 of
                            // length _certSize as locked; otherwise the freeze counts as failed.
                            if (!obsariaA71chHelper.IsGpDataLocked(0, (UInt16)(this._i2CA71chData._certSize), credentialInfoData))
                            {
                                Logger.Error(" DUT{0}: Verify the frozen data chunks of device certificate failed", this._parms.DutId);
                                status = A71chApduErrorCode.ERROR_GP_FREEZE_VALIDATION_FAILED;
                            }
                        }
                        else
                        {
                            Logger.Error(" DUT{0}: GetCredentialInfoCommand failed during device verification of frozen chunks", this._parms.DutId);
                        }
                    }
                    else
                    {
                        Logger.Error(" DUT{0}: Freezing device certificate failed", this._parms.DutId);
                    }
                }

                // Every failed step ends here: the module is marked unusable where possible, a
                // failure of that attempt is only logged, and the exception carries the status of
                // the first step that failed.
                if (A71chApduErrorCode.ERROR_OK != status)
                {
                    var errorGenerated = obsariaA71chCommands.PutModuleInUnsableState(this._parms.DutId);
                    if (A71chApduErrorCode.ERROR_OK != errorGenerated)
                    {
                        Logger.Error(" DUT{0}: Error! Failed to put module in unsuable state after an error has been detected during ObsariaA71chVerifyKeyAndCert.", this._parms.DutId);
                    }

                    throw new ViperExceptions.ViperException(ErrorCodes.CalculateChecksumConstraintCalculationFailed,
                        String.Format(" DUT{0}: Validating X.509 cert. failed with error code {1}",
                            this._parms.DutId, status));
                }
            }            
        }
     
        public bool Optional
        {
            get
            {
                return true;
            }
        }

        public bool Enabled { get; set; }

        public string Name
        {
            get
            {
                return "OBSARIA A71CH Verify Key And Certificate";
            }
        }

        public bool ModifiesDevice
        {
            get
            {
                return true;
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

        /// <summary>
        /// Returns an empty array whatever data is passed.
        /// </summary>
        public byte[] PutData(byte[] data)
        {
            return new byte[0];
        }

        public byte[] GetData(byte[] data)
        {
            return new byte[0];
        }

        /// <summary>
        /// True, so this step runs serially.
        /// </summary>
        public bool RunSerial
        {
            get
            {
                return true;
            }
        }

        protected static readonly DataIO.Logger.DAIOLogger Logger = DataIO.Logger.DAIOLogManager.GetCurrentClassLogger();
    }

}
