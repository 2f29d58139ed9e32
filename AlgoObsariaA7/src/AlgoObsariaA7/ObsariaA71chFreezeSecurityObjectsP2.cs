/*
 * Freezes key pairs and public keys on an A71CH module, and acts only for provisioning jobs. Run
 * first sets the key pair 1 lock flag in the shared product properties from the
 * ProvisionKeypair1AndDevcert feature. It then walks the key pair and public key index enums and
 * freezes each object whose lock flag is nonzero. Key pairs come before public keys. Any failed
 * command stops the sequence, tries to put the module in an unusable state and throws.
 */
using System;
using System.Collections.ObjectModel;
using AlgoI2CPhy;
using AlgoFoundation;
using DataIO.Viper.DriverInterface.Driver;
using DataIO.Logger;
using ViperExceptions;

namespace AlgoObsariaA7
{
    /// <summary>
    /// Class that implements IRun interface for Freezing Security Objects
    /// </summary>
    public class ObsariaA71chFreezeSecurityObjectsP2 : IRun
    {
        private ObsariaA71CHApduCommandsP2 _obsariaA71CHCommands;
        private readonly A7000Parameters _parms;
        private readonly IAlgoI2CApi _api;
        private readonly ObsariaA71DataP2 _i2CA71chData;
        private readonly ObsariaA71chSmartCardP2 _obsariaSmartCard;

        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        /// <summary>
        /// Class constructor
        /// </summary>
        /// <param name="api"></param>
        /// <param name="parameters"></param>
        /// <param name="i2CA71chData"></param>
        /// <param name="obsariaSmartCard"></param>
        /// <param name="ObsariaA71chCommands"></param>
        public ObsariaA71chFreezeSecurityObjectsP2(IAlgoI2CApi api, A7000Parameters parameters, ObsariaA71DataP2 i2CA71chData, ObsariaA71chSmartCardP2 obsariaSmartCard, ObsariaA71CHApduCommandsP2 ObsariaA71chCommands)
        {
            _parms = parameters;
            _api = api;
            _i2CA71chData = i2CA71chData;
            Enabled = true;
            _obsariaSmartCard = obsariaSmartCard;
            _obsariaA71CHCommands = ObsariaA71chCommands;
        }
        public void Run()
        {
            if (_parms.JobProcess == (int)eProcess.eA71chMpProvisioning)
            {
                A71chApduErrorCodeP2 errorDetected = A71chApduErrorCodeP2.ERROR_OK;
                // Enum.GetValues returns members sorted by value, so index j below picks the j-th
                // lowest key pair or public key index.
                Array obsariaA71chKeyPairs = Enum.GetValues(typeof(A71chKeyPairIndexP2));
                Array obsariaA71chPublicKeys = Enum.GetValues(typeof(A71chPublicKeyIndexP2));

                //Freeze Security Objects

                // Determine whether to freeze key pair 1 (cert only for LMR; cert and KeyPair1 for MLE)
                if (_i2CA71chData.Features.ProvisionKeypair1AndDevcert)
                {
                    // This overwrites any lock flag already stored for key pair 1. The feature
                    // flag alone decides whether key pair 1 is frozen.
                    _i2CA71chData.ObsariaA71ChProductProperties[Convert.ToUInt16(ObsariaA71ChProductPropertiesIndexP2.LOCK_ECC_KEYPAIR_1)] = 1;
                }
                else
                {
                    _i2CA71chData.ObsariaA71ChProductProperties[Convert.ToUInt16(ObsariaA71ChProductPropertiesIndexP2.LOCK_ECC_KEYPAIR_1)] = 0;
                }

                // Key pair lock flags must sit at consecutive property indexes starting at
                // LOCK_ECC_KEYPAIR_1, in the same order as the enum values. With two key pair
                // members, for example, j = 0 reads LOCK_ECC_KEYPAIR_1 and j = 1 reads the next
                // index.
                for (byte j = 0; j < Enum.GetNames(typeof(A71chKeyPairIndexP2)).Length; j++)
                {
                    if (_i2CA71chData.ObsariaA71ChProductProperties[Convert.ToUInt16(ObsariaA71ChProductPropertiesIndexP2.LOCK_ECC_KEYPAIR_1 + j)] != 0) //freeze keypair
                    {
                        errorDetected = _obsariaA71CHCommands.FreezeKeyPairCommand(Convert.ToByte(obsariaA71chKeyPairs.GetValue(j)), _parms.DutId);
                        if (errorDetected != A71chApduErrorCodeP2.ERROR_OK)
                        {
                            break;
                        }
                    }
                }

                // Public keys are frozen only if every flagged key pair froze. A key pair failure
                // leaves all public keys unfrozen.
                if (errorDetected == A71chApduErrorCodeP2.ERROR_OK)
                {
                    // Same pattern as the key pair loop, reading flags from consecutive indexes
                    // starting at LOCK_ECC_PUB_KEY_1.
                    for (byte j = 0; j < Enum.GetNames(typeof(A71chPublicKeyIndexP2)).Length; j++)
                    {
                        if (_i2CA71chData.ObsariaA71ChProductProperties[Convert.ToUInt16(ObsariaA71ChProductPropertiesIndexP2.LOCK_ECC_PUB_KEY_1 + j)] != 0) //freeze pub key
                        {
                            errorDetected = _obsariaA71CHCommands.FreezePublicKeyCommand(Convert.ToByte(obsariaA71chPublicKeys.GetValue(j)), _parms.DutId);
                            if (errorDetected != A71chApduErrorCodeP2.ERROR_OK)
                            {
                                break;
                            }
                        }
                    }
                }

                // On any failure, the code tries to put the module in an unusable state. If that
                // call fails, the failure is only logged, and the exception carries the original
                // error code.
                if (errorDetected != A71chApduErrorCodeP2.ERROR_OK)
                {
                    A71chApduErrorCodeP2 putToUnusableStateError = _obsariaA71CHCommands.PutModuleInUnsableState(_parms.DutId);
                    if (putToUnusableStateError != A71chApduErrorCodeP2.ERROR_OK)
                    {
                        Logger.Error(" DUT:{0} - Error! Failed to put module in unsuable state after an error has been detected during provisioning.", _parms.DutId);
                    }
                    throw new ViperException(ErrorCodes.RootCheckFail, string.Format("Dut {0}: {1} failed with error code {2} ", _parms.DutId, System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Name, errorDetected));
                }
            }
        }

        public bool Optional
        {
            get { return false; }
        }

        public bool Enabled { get; set; }

        public string Name
        {
            get { return "OBSARIA A71CH Freeze Security Objects"; }
        }

        public bool ModifiesDevice
        {
            get { return true; }
        }

        /// <summary>
        /// The remaining IRun members are fixed stubs that return false, null or an empty array.
        /// </summary>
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
    }
}
