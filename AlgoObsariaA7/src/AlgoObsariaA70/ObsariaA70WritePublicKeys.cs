/*
 * During the secure program-and-verify job process, writes up to three EC public keys into the
 * A70, in this order: Root CA key A, then Root CA key B when required, then the Admin key. Each
 * key follows a fixed command header naming its slot, and a 90 00 status must be read back before
 * the next write starts. A failure therefore stops the sequence with earlier keys already stored.
 * Key B is written when the shared data marks it initialized or when random fill is enabled. With
 * random fill, the chip first generates a key pair and its public part replaces RootCaKeyB on the
 * shared data.
 */
using AlgoFoundation;
using System;
using System.Linq;
using AlgoI2CPhy;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using System.Collections.ObjectModel;
using AlgoObsariaA7;
using ViperExceptions;

namespace AlgoObsariaA70
{
    /// <summary>
    /// Only Run does work. The other IRun members return fixed values, and Validate and Test report
    /// false.
    /// </summary>
    public class ObsariaA70WritePublicKeys : IRun
    {
        private A7000Parameters _parms;
        private IAlgoI2CApi _api;
        private ObsariaA70Data _i2CA7Data;
        private ObsariaA70SmartCard _obsariaSmartCard;
        /// <summary>
        /// When true, Run overwrites RootCaKeyB with a chip-generated public key before writing key
        /// B, even if the shared data already held one.
        /// </summary>
        private bool _enableFillRootCaKeyBWithRandom;

        public ObsariaA70WritePublicKeys(IAlgoI2CApi api, A7000Parameters parameters, ObsariaA70Data i2Ca7Data, ObsariaA70SmartCard obsariaSmartCard, bool enableFillRootCaKeyBWithRandom)
        {
            _api = api;
            _parms = parameters;
            _i2CA7Data = i2Ca7Data;
            _obsariaSmartCard = obsariaSmartCard;
            Enabled = true;
            _enableFillRootCaKeyBWithRandom = enableFillRootCaKeyBWithRandom;
        }

        public bool Optional
        {
            get { return false; }
        }

        public bool Enabled
        {
            get { return true; }
            set { }
        }

        public string Name
        {
            get { return "OBSARIA A70 - Write Public Keys (RootCA, Admin)"; }
        }

        public bool ModifiesDevice
        {
            get { return true; }
        }

        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        public void Run()
        {
            Logger.Info(" **** Dut {0}: Write Public Keys: JobProcess {1}", _parms.DutId, _parms.JobProcess);
            // All writes are gated on this job process. Any other value only logs and returns.
            if (_parms.JobProcess == Convert.ToInt32(ObsariaA70Algo.JobProgVerifyProcessA70.SecureProgramAndVerify))
            {
                /* ##################################################################################### */
                /*             Write Root CA Public Key A                                                */
                /* ##################################################################################### */
                Logger.Info(" -------- Write Root CA Key A  --------------------------------------");
                if (_parms.IsDebug) _obsariaSmartCard.WriteBufferToLogFile(" **** Root CA Key A: ", _i2CA7Data.RootCaKeyA);


                // Header 80 03 01 00, then a single length byte covering the 9 bytes that follow
                // it in this array plus the key. The inner length adds 1 for the 0x04 uncompressed
                // EC point prefix sent before the raw X||Y bytes. Example: for a 64-byte key the
                // outer length is 73 (0x49) and the inner length is 65 (0x41).
                byte[] writeKeyACommand = {(byte) 0x80, (byte) 0x03, (byte) 0x01, (byte) 0x00, // Write Key A
                                  (byte) (_i2CA7Data.RootCaKeyA.Length + 9), // Length
                                  (byte) 0x01, // Public Key Type
                                  (byte) 0x01,
                                  (byte) 0x04,
                                  (byte) 0x02,
                                  (byte) 0x01,
                                  (byte) 0x00,
                                  (byte) 0x04, // Storage - plaintext
                                  (byte) (_i2CA7Data.RootCaKeyA.Length + 1), // Length
                                  (byte) 0x04}; // EC Public Key

                // Sends the header followed by the key bytes.
                _obsariaSmartCard.BlockWrite(writeKeyACommand, _i2CA7Data.RootCaKeyA, 0x0); // Write Key A

                // Only 90 00 is accepted. Any other status stops the step before key B or the
                // Admin key is sent.
                ScReturn statusKeyA = _obsariaSmartCard.A70BlockRead(200, false);
                if (_parms.IsDebug) Logger.Info(" **** Dut {0}: Write Root CA Key A - Tag:0x{1:X2}, Length:0x{2:X2} - SW1:0x{3:X2} - SW2:0x{4:X2}", _parms.DutId, statusKeyA.Tag, statusKeyA.Length, statusKeyA.Sw1, statusKeyA.Sw2);

                if (statusKeyA.Sw1 != 0x90 || statusKeyA.Sw2 != 0x00)
                {
                    throw new ViperException(ErrorCodes.FailParameterValidation, $" Failed to Write Root CA Key A - Status: {statusKeyA.Sw1:X2}-{statusKeyA.Sw2:X2} "); 
                }
                Logger.Info(" **** Dut {0}: Write Root CA Key A - Succeeded", _parms.DutId);


                /* ##################################################################################### */
                /*             Write Root CA Public Key B                                                */
                /* ##################################################################################### */
                if (_i2CA7Data.RootCaKeyBInitialized || _enableFillRootCaKeyBWithRandom)
                {
                    #region Generate random key for Root CA Public Key B
                    // Random fill replaces any RootCaKeyB already on the shared data, including
                    // one marked initialized.
                    if (_enableFillRootCaKeyBWithRandom)
                    {
                        Logger.Info(" -------- Generate random Public Key for Root CA Public Key B --------");

                        // Write a random key to Root CA Public Key B
                        byte[] genKeyPairCmd = {(byte)0x80, (byte)0x19, // Generate key pair Command
                                        (byte)0x01,                     // P1 - Use 0x01 for ECC
                                        (byte)0x00, (byte)0x00};  // length

                        // Generate-key-pair command with P1 0x01 for ECC and no data. The new
                        // public key comes back in RetData of the following read.
                        _obsariaSmartCard.BlockWrite(genKeyPairCmd, 200);

                        ScReturn statusKeyGeneration = _obsariaSmartCard.A70BlockRead(200, false);
                        if (_parms.IsDebug) Logger.Info(" **** Dut {0}: Status of generation of random key pair - Tag:0x{1:X2}, Length:0x{2:X2} - SW1:0x{3:X2} - SW2:0x{4:X2}", _parms.DutId, statusKeyGeneration.Tag, statusKeyGeneration.Length, statusKeyGeneration.Sw1, statusKeyGeneration.Sw2);
                        if (statusKeyGeneration.Sw1 != 0x90 || statusKeyGeneration.Sw2 != 0x00)
                        {
                            throw new ViperException(ErrorCodes.FailParameterValidation, $" Unable to generate Ephemeral key pair - SW1:0x{statusKeyGeneration.Sw1:X2} - SW2:0x{statusKeyGeneration.Sw2:X2} "); 
                        }

                        Logger.Info(" **** Dut {0}: Generation of random key pair - Succeeded", _parms.DutId);

                        // The chip may return the public key as 65 bytes with the 0x04 prefix, or
                        // as 64 raw bytes. indexOffset skips the prefix so RootCaKeyB always ends
                        // up as 64 bytes. Example: 65 bytes starting with 0x04 gives offset 1 and
                        // 64 bytes copied. 65 bytes starting with any other byte keeps offset 0,
                        // fails the 64-byte check and throws.
                        int indexOffset = 0;
                        if (statusKeyGeneration.RetData.Length == 65 && statusKeyGeneration.RetData[0] == 0x04)
                        {
                            indexOffset = 1;
                        }

                        if (statusKeyGeneration.RetData.Length - indexOffset != 64)
                        {
                            throw new ViperException(ErrorCodes.FailParameterValidation, $" Invalid response from Generate Ephemeral key pair command "); 
                        }

                        _i2CA7Data.RootCaKeyB = new byte[statusKeyGeneration.RetData.Length - indexOffset];
                        Array.Copy(statusKeyGeneration.RetData, indexOffset, _i2CA7Data.RootCaKeyB, 0, _i2CA7Data.RootCaKeyB.Length);

                        // Logs the raw response with any prefix included, not the trimmed key.
                        if (_parms.IsDebug) _obsariaSmartCard.WriteBufferToLogFile(String.Format(" **** Dut {0}: New random Root CA Key B - Length:0x{1:X} - Data: ", _parms.DutId, statusKeyGeneration.RetData.Length), statusKeyGeneration.RetData);

                        
                    }
                    #endregion

                    Logger.Info(" -------- Write Root CA Key B  --------------------------------------");
                    if (_parms.IsDebug) _obsariaSmartCard.WriteBufferToLogFile(" **** Root CA Key B: ", _i2CA7Data.RootCaKeyB);

                    // Applies to both sources. A generated key always passes because it was
                    // trimmed to 64 bytes above, so this mainly catches a key supplied through the
                    // shared data.
                    if (_i2CA7Data.RootCaKeyB.Length != 64)
                    {
                        throw new ViperException(ErrorCodes.FailParameterValidation, $" Invalid length for Root CA Public Key B - Length 0x{_i2CA7Data.RootCaKeyB.Length:X4} (Expected 0x40) "); 
                    }


                    // Same layout as the key A command. Only the key index byte changes, 0x00 to
                    // 0x01.
                    byte[] writeKeyBCommand = {(byte) 0x80, (byte) 0x03, (byte) 0x01, (byte) 0x00, // Write Key B
                                    (byte) (_i2CA7Data.RootCaKeyB.Length + 9), // Length
                                    (byte) 0x01, // Public Key Type
                                    (byte) 0x01,
                                    (byte) 0x04,
                                    (byte) 0x02,
                                    (byte) 0x01,
                                    (byte) 0x01, // Key Index - Root CA Key B 
                                    (byte) 0x04, // Storage - plaintext
                                    (byte) (_i2CA7Data.RootCaKeyB.Length + 1), // Length
                                    (byte) 0x04}; // EC Public Key

                    _obsariaSmartCard.BlockWrite(writeKeyBCommand, _i2CA7Data.RootCaKeyB, 0x0); // Write Key B

                    ScReturn statusKeyB = _obsariaSmartCard.A70BlockRead(200, false);
                    if (_parms.IsDebug) Logger.Info(" **** Dut {0}: Write Root CA Key B - Tag:0x{1:X2}, Length:0x{2:X2} - SW1:0x{3:X2} - SW2:0x{4:X2}", _parms.DutId, statusKeyB.Tag, statusKeyB.Length, statusKeyB.Sw1, statusKeyB.Sw2);

                    Logger.Info(" **** Dut {0}: Write Root CA Key B - Tag:0x{1:X2}, Length:0x{2:X2} - SW1:0x{3:X2} - SW2:0x{4:X2}", _parms.DutId, statusKeyB.Tag, statusKeyB.Length, statusKeyB.Sw1, statusKeyB.Sw2);

                    // Failure here leaves Root CA key A already written.
                    if (statusKeyB.Sw1 != 0x90 || statusKeyB.Sw2 != 0x00)
                    {
                        throw new ViperException(ErrorCodes.FailParameterValidation, $" Failed to Write Root CA Key B - Status: {statusKeyB.Sw1:X2}-{statusKeyB.Sw2:X2} "); 
                    }
                    Logger.Info(" **** Dut {0}: Write Root CA Key B - Succeeded", _parms.DutId);
                }


                /* ##################################################################################### */
                /*             Write Admin Public Key                                                    */
                /* ##################################################################################### */
                Logger.Info(" -------- Write Admin Public Key  ------------------------------------");
                if (_parms.IsDebug) _obsariaSmartCard.WriteBufferToLogFile(" **** Admin Public Key: ", _i2CA7Data.AdminKey);

                // The Admin key must be exactly 64 bytes of X||Y without the prefix, so its
                // lengths below always come out as 73 and 65.
                if (_i2CA7Data.AdminKey.Length != 64)
                {
                    throw new ViperException(ErrorCodes.FailParameterValidation, $" Invalid length for Admin Public Key - Length 0x{_i2CA7Data.AdminKey.Length:X4} (Expected 0x40) "); 
                }

                // Same layout as the Root CA commands, except the third byte after the length,
                // which is 0x05 here instead of 0x04. The key index byte is 0x00, as for key A.
                byte[] writeAdminKeyCmd = {(byte) 0x80, (byte) 0x03, (byte) 0x01, (byte) 0x00, // Write Admin Key
                                  (byte) (_i2CA7Data.AdminKey.Length + 9), // Length
                                  (byte) 0x01, // Public Key Type
                                  (byte) 0x01,
                                  (byte) 0x05,
                                  (byte) 0x02,
                                  (byte) 0x01,
                                  (byte) 0x00, // Key Index - Admin Public Key
                                  (byte) 0x04, // Storage - Plaintext
                                  (byte) (_i2CA7Data.AdminKey.Length + 1), // Length
                                  (byte) 0x04}; // EC Public Key

                _obsariaSmartCard.BlockWrite(writeAdminKeyCmd, _i2CA7Data.AdminKey, 0x0); // Write Admin Key

                // This variable holds the status of the Admin key write.
                ScReturn statusAdminKey = _obsariaSmartCard.A70BlockRead(200, false);
                if (_parms.IsDebug) Logger.Info(" **** Dut {0}: Write Admin Public Key - Tag:0x{1:X2}, Length:0x{2:X2} - SW1:0x{3:X2} - SW2:0x{4:X2}", _parms.DutId, statusAdminKey.Tag, statusAdminKey.Length, statusAdminKey.Sw1, statusAdminKey.Sw2);

                // A failure here throws after the Root CA keys have already been stored.
                if (statusAdminKey.Sw1 != 0x90 || statusAdminKey.Sw2 != 0x00)
                {
                    throw new ViperException(ErrorCodes.FailParameterValidation, $" Failed to Write Admin Public Key - Status: {statusAdminKey.Sw1:X2}-{statusAdminKey.Sw2:X2} "); 
                }
                Logger.Info(" **** Dut {0}: Write Admin Public Key - Succeeded", _parms.DutId);
            }
        }

        /// <summary>
        /// Returns false without touching errors. Put, Get, PutData and GetData below return null
        /// or an empty array regardless of input.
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
