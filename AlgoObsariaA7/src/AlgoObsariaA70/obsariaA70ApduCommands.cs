/*
 * Builds command APDUs for a key-storage and signing module and exchanges them through the
 * smart-card object given to the constructor. Each public command method checks its arguments,
 * fills a command structure and passes it to SendApduCommand, which serializes it, sends an
 * acknowledge byte and the block, reads the reply and retries while the status word is not OK.
 * General-purpose storage writes and reads go instead through two senders that split the transfer
 * into fragments of at most 249 bytes at a moving address. Composite methods chain these commands,
 * and every method returns an A70ApduErrorCode, logging failures with dutId.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using AlgoI2CPhy;
using AlgoObsariaA7;
using DataIO.Logger;

namespace AlgoObsariaA70
{
    /// <summary>
    /// Each command method builds its own command structure and buffers, so calls share only the
    /// smart-card transport passed to the constructor.
    /// </summary>
    [Serializable]
    public class ObsariaA70ApduCommands
    {
        private A7000Parameters _parms;
        private IAlgoI2CApi _api;
        private ObsariaA70Data _i2CA7Data;
        /// <summary>
        /// Every exchange in this class goes through this object: the acknowledge byte, the block
        /// write and the block read, plus the soft reset in StartCommunicationWithDevice.
        /// </summary>
        private ObsariaA70SmartCard _obsariaSmartCard;

        private bool _enableFillRootCaKeyBWithRandom;

        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        /// <summary>
        /// In-memory form of one command: four header bytes and an optional body. Lc decides what
        /// is serialized: when it is zero nothing after P2 is written, so the one-byte Data arrays
        /// many commands attach are never sent; when it is non-zero it is written as given and Data
        /// follows in full, whatever its length, so Lc and Data.Length are not cross-checked.
        /// </summary>
        public struct ObsariaA70CommandStructure
        {
            // Standard Header
            public byte CLA;
            public byte INS;
            public byte P1;
            public byte P2;
            // Standard Body
            public byte Lc;
            public byte[] Data; 
        }

        /// <summary>
        /// Only the data object and the smart-card transport are stored; the transport must be
        /// non-null before any command method reaches its exchange, since every send dereferences
        /// it.
        /// </summary>
        public ObsariaA70ApduCommands(ObsariaA70Data i2CA70Data, ObsariaA70SmartCard obsariaSmartCard)
        {
            //Don't initialize _parms and _api in the constructor,
            //since we don't require it over here and causes api null issue
            _i2CA7Data = i2CA70Data;
            _obsariaSmartCard = obsariaSmartCard;
        }

        // Function for converting structure to sequence of bytes
        private static byte[] GetBytesFromStructure(ObsariaA70CommandStructure obj)
        {
            byte[] bytes;
            // Output is CLA, INS, P1, P2, then Lc and Data only when Lc is non-zero. Example: an
            // erase command with Lc 0 gives four bytes; SetSymSecretCommand with a 16-byte key
            // gives Lc 24 and a 24-byte body, 29 bytes in all. BinaryWriter writes bytes and byte
            // arrays raw with no length prefix, so the UTF-8 encoding argument plays no part.
            using (var memStream = new MemoryStream())
            {
                using (var writer = new BinaryWriter(memStream, Encoding.UTF8))
                {
                    writer.Write(obj.CLA);
                    writer.Write(obj.INS);
                    writer.Write(obj.P1);
                    writer.Write(obj.P2);
                    // A zero Lc suppresses the whole body, which is how header-only commands such
                    // as erase, freeze and lock leave their placeholder Data byte unsent.
                    if (obj.Lc != 0)
                    {
                        writer.Write(obj.Lc);
                        // The whole array is written regardless of Lc, and a null Data with a
                        // non-zero Lc makes BinaryWriter throw ArgumentNullException.
                        // SetGpDataCommand relies on the full write by setting Lc to 1 while Data
                        // carries the entire payload.
                        writer.Write(obj.Data);
                    }
                }
                // ToArray runs after the writer's disposal has flushed it and closed the stream,
                // which MemoryStream permits, so every written byte is present.
                bytes = memStream.ToArray();
            }
            return bytes;
        }

        // Function for converting structure to sequence of bytes
        public static byte[] GetBytesFromStructure(A71chScpKeys obj)
        {
            byte[] bytes;
            // Concatenates one key entry in the order type, component length, key length, key
            // bytes, check length, check bytes. How many bytes each scalar takes depends on the
            // field types of A71chScpKeys; PutKeyCommand's Lc of 70 counts 23 bytes per entry,
            // which holds with one-byte scalars, 16 key bytes and 3 check bytes.
            using (var memStream = new MemoryStream())
            {
                using (var writer = new BinaryWriter(memStream, Encoding.UTF8))
                {
                    writer.Write(obj.keyType);
                    writer.Write(obj.keyComponentLength);
                    writer.Write(obj.keyLength);
                    writer.Write(obj.keyValue);
                    writer.Write(obj.keyCheckLength);
                    writer.Write(obj.keyCheckValue);
                }
                bytes = memStream.ToArray();
            }
            return bytes;
        }

        /// <summary>
        /// Sends one command and repeats the whole exchange while the status word is not OK. With
        /// isRetryEnabled the loop runs up to DUE_TO_STATUS_ERROR times and ends with
        /// ERROR_CONSUMED_NUMBER_OF_ATTEMPTS if none succeed; without it the first non-OK status
        /// returns ERROR_UNEXPECTED_RESPONSE_VALUE. responseData comes back as a new array, never
        /// null: the reply data of the successful exchange when responseDataExpected is set and the
        /// card returned some, and empty otherwise.
        /// </summary>
        public virtual A70ApduErrorCode SendApduCommand(ObsariaA70CommandStructure apdu, bool responseDataExpected, out byte[] responseData, int dutId,string methodName, bool isRetryEnabled = true)
        {
            var err = A70ApduErrorCode.ERROR_UNKNOWN;
            var swResponse = (UInt16) 0x0;
            byte attemptCount = 0;
            ScReturn ret;
            List<byte> retData = new List<byte>();

            ObsariaA71CHHelperP2 obsariaA71chHelper = new ObsariaA71CHHelperP2();

            if ((apdu.INS == 0x91) && (apdu.P1 == 0x00) && (apdu.P2 == 0x03))
            {
                obsariaA71chHelper.InitializeAppletInfo(out responseData);
            }
            else if ((apdu.INS == 0x91) && (apdu.P1 == 0x00) && (apdu.P2 == 0x04))
            {
                obsariaA71chHelper.InitializeCredentialInfoMap(out responseData);
            }
            // Each attempt repeats the full sequence of acknowledge byte, block write and block
            // read, so a retry resends the identical serialized command.
            while (attemptCount < Convert.ToByte(A71chNumberOfAttemptsP2.DUE_TO_STATUS_ERROR))
            {
                _obsariaSmartCard.SendByte(A7_SC_P2_PROTOCOL_LAYER.BLOCK_ACK, (uint)A7_SC_P2_PROTOCOL_LIMITS.DELAY_US);
                // Header and body travel as one INS_AND_DATA block; the acknowledge byte before it
                // and the read after it use the same fixed delay constant.
                _obsariaSmartCard.BlockWrite(GetBytesFromStructure(apdu), (uint)A7_SC_P2_BLOCK_TYPES.INS_AND_DATA);

                ret = _obsariaSmartCard.A70BlockRead((uint)A7_SC_P2_PROTOCOL_LIMITS.DELAY_US);
                // The status word puts SW1 in the high byte and SW2 in the low byte; for example
                // Sw1 0x6A and Sw2 0x82 give 0x6A82, which is compared with STATUS_OK.
                swResponse = (UInt16)(ret.Sw1 << 8);
                swResponse |= ret.Sw2;

                if (swResponse != Convert.ToUInt16(ObsariaA71chCommandStatusP2.STATUS_OK))
                {
                    attemptCount++;
                    // In retry mode a bad status is only logged; the attempt counter in the loop
                    // condition is what ends the retries.
                    if (isRetryEnabled)
                    {
                        Logger.Info(" DUT:{0} - Another attempt to send {1} due to status error 0x{2:X} ", dutId, methodName, swResponse);
                    }
                    else
                    {
                        // Without retries one failed status ends the call at once, leaving the
                        // counter at 1.
                        err = A70ApduErrorCode.ERROR_UNEXPECTED_RESPONSE_VALUE;
                        break;
                    }
                }
                else
                {
                    err = A70ApduErrorCode.ERROR_OK;
                    // Data is taken only from the successful read, so replies from failed attempts
                    // never reach the caller.
                    if ((responseDataExpected) && (ret.RetData != null))
                    {
                        retData.AddRange(ret.RetData);
                    }
                    break;
                }
            }

            // The counter reaches the limit only when every attempt failed, since a success breaks
            // out with the counter still below it; the isRetryEnabled test keeps the non-retry
            // error from being replaced here.
            if (isRetryEnabled && (attemptCount >= Convert.ToByte(A71chNumberOfAttemptsP2.DUE_TO_STATUS_ERROR)))
            {
                err = A70ApduErrorCode.ERROR_CONSUMED_NUMBER_OF_ATTEMPTS;
            }
            responseData = retData.ToArray();

            return err;
        }

        /// <summary>
        /// Writes the Data of an already built storage command in fragments of at most 249 bytes.
        /// The serialized command's first four bytes supply CLA, INS and the start address in
        /// P1/P2; everything after the fifth byte is payload, so the structure's Lc byte is dropped
        /// and each fragment gets its own length byte. Example: 300 bytes at address 0x0010 go as
        /// two commands, P1P2 0x0010 with length 249, then P1P2 0x0109 with length 51.
        /// </summary>
        public virtual A70ApduErrorCode SendSetGpDataApduCommand(ObsariaA70CommandStructure apdu, int dutId, string methodName)
        {
            var err = A70ApduErrorCode.ERROR_OK;
            byte attemptCount = 0;
            ScReturn ret;
            byte fragConstraint = 249; // A7 GP data max fragment contraint
            int fragIndex = 0;
            
            byte[] comApdu = GetBytesFromStructure(apdu);
            // P1 is the high and P2 the low byte of a 16-bit start address that moves with the
            // fragments, so each piece lands at its own offset in storage.
            UInt16 combinationOfP1P2 = Convert.ToUInt16(((Convert.ToUInt16(comApdu[2])) << Convert.ToUInt16(8)) | Convert.ToUInt16(comApdu[3]));
            
            // The payload excludes the four header bytes and the Lc byte. A zero-length payload
            // runs no loop pass and returns ERROR_OK without sending anything; so does a command
            // serialized with Lc 0, whose length here comes out as -1.
            int reqDataLen = comApdu.Length - 5;
            // The outer loop stops on the first fragment that uses up its retries, so later
            // fragments are not written and the error is returned.
            while ((fragIndex < reqDataLen) && (err == A70ApduErrorCode.ERROR_OK))
            {
                // Each fragment starts with a fresh retry budget.
                attemptCount = 0;
                byte[] fragApdu;
                // A fragment is full-size only while more than 249 bytes remain; exactly 249
                // remaining goes through the final-fragment branch.
                if ((reqDataLen - fragIndex) > fragConstraint)
                {
                    fragApdu = new byte[fragConstraint + 5];
                    fragApdu[0] = comApdu[0];
                    fragApdu[1] = comApdu[1];
                    fragApdu[2] = (byte)(combinationOfP1P2 >> 8);
                    fragApdu[3] = (byte)combinationOfP1P2;
                    fragApdu[4] = fragConstraint;

                    // Reading from fragIndex + 5 skips the original header and Lc byte of the
                    // serialized command.
                    Array.Copy(comApdu, fragIndex + 5, fragApdu, 5, fragConstraint);
                    // Index and address advance before the fragment is sent; retries still resend
                    // this same fragApdu because it is already built.
                    fragIndex = fragIndex + fragConstraint;
                    combinationOfP1P2 = (UInt16)(combinationOfP1P2 + fragConstraint);

                    while (attemptCount < Convert.ToByte(A71chNumberOfAttemptsP2.DUE_TO_STATUS_ERROR))
                    {
                        _obsariaSmartCard.SendByte(A7_SC_P2_PROTOCOL_LAYER.BLOCK_ACK, (uint)A7_SC_P2_PROTOCOL_LIMITS.DELAY_US);
                        _obsariaSmartCard.BlockWrite(fragApdu, (uint)A7_SC_P2_BLOCK_TYPES.INS_AND_DATA);

                        ret = _obsariaSmartCard.A70BlockRead((uint)A7_SC_P2_PROTOCOL_LIMITS.DELAY_US);
                        var swResponse = (UInt16)((ret.Sw1 << 8) | ret.Sw2);

                        if (swResponse == Convert.ToUInt16(ObsariaA71chCommandStatusP2.STATUS_OK))
                        {
                            break;
                        }
                        else
                        {
                            attemptCount++;
                            // The error set after the last failed attempt also stops the outer
                            // loop through its condition.
                            if (attemptCount >= Convert.ToByte(A71chNumberOfAttemptsP2.DUE_TO_STATUS_ERROR))
                            {
                                err = A70ApduErrorCode.ERROR_CONSUMED_NUMBER_OF_ATTEMPTS;
                                break;
                            }
                        }
                    }
                }
                else
                {
                    // At most 249 bytes remain here, so the byte cast keeps the exact count.
                    byte lastReqDataLen = (byte)(reqDataLen - fragIndex);
                    fragApdu = new byte[lastReqDataLen + 5];
                    fragApdu[0] = comApdu[0];
                    fragApdu[1] = comApdu[1];
                    fragApdu[2] = (byte)(combinationOfP1P2 >> 8);
                    fragApdu[3] = (byte)combinationOfP1P2;
                    fragApdu[4] = lastReqDataLen;

                    Array.Copy(comApdu, fragIndex + 5, fragApdu, 5, lastReqDataLen);
                    // Setting the index to the full length makes this the last outer pass whatever
                    // the outcome of the exchange.
                    fragIndex = reqDataLen;
                    
                    while (attemptCount < Convert.ToByte(A71chNumberOfAttemptsP2.DUE_TO_STATUS_ERROR))
                    {
                        _obsariaSmartCard.SendByte(A7_SC_P2_PROTOCOL_LAYER.BLOCK_ACK, (uint)A7_SC_P2_PROTOCOL_LIMITS.DELAY_US);
                        _obsariaSmartCard.BlockWrite(fragApdu, (uint)A7_SC_P2_BLOCK_TYPES.INS_AND_DATA);

                        ret = _obsariaSmartCard.A70BlockRead((uint)A7_SC_P2_PROTOCOL_LIMITS.DELAY_US);
                        var swResponse = (UInt16)((ret.Sw1 << 8) | ret.Sw2);

                        if (swResponse == Convert.ToUInt16(ObsariaA71chCommandStatusP2.STATUS_OK))
                        {
                            break;
                        }
                        else
                        {
                            attemptCount++;
                            if (attemptCount >= Convert.ToByte(A71chNumberOfAttemptsP2.DUE_TO_STATUS_ERROR))
                            {
                                err = A70ApduErrorCode.ERROR_CONSUMED_NUMBER_OF_ATTEMPTS;
                                break;
                            }
                        }
                    }
                }
            }
            return err;

        }

        /// <summary>
        /// Reads responseDataLength bytes of storage in chunks of at most 249. Only CLA, INS and
        /// the start address in P1/P2 come from the given command. Example: 500 bytes from address
        /// 0 need requests at 0x0000 for 249, 0x00F9 for 249 and 0x01F2 for 2. A zero length sends
        /// nothing and returns an empty array with ERROR_OK.
        /// </summary>
        public virtual A70ApduErrorCode SendGetGpDataApduCommand(ObsariaA70CommandStructure apdu, out byte[] responseData, UInt16 responseDataLength, int dutId, string methodName)
        {
            var err = A70ApduErrorCode.ERROR_OK;
            byte attemptCount = 0;
            ScReturn ret;
            byte fragConstraint = 249; // A7 GP data max fragment contraint
            int fragIndex = 0;
            
            byte[] comApdu = GetBytesFromStructure(apdu);
            
            UInt16 combinationOfP1P2 = Convert.ToUInt16((Convert.ToUInt16(comApdu[2]) << Convert.ToUInt16(8)) | 
                                 Convert.ToUInt16(comApdu[3]));

            // The result array is allocated at full size before any exchange, so after a failed
            // chunk it is returned with the unread part still zero.
            responseData = new byte[responseDataLength];

            while ((fragIndex < responseDataLength) && (err == A70ApduErrorCode.ERROR_OK))
            {
                attemptCount = 0;
                byte[] fragApdu;
                if ((responseDataLength - fragIndex) > fragConstraint)
                {
                    // Each request is 7 bytes: the header, a body length of 2, then the chunk
                    // length as a two-byte big-endian value whose high byte is always 0 because a
                    // chunk never exceeds 249.
                    fragApdu = new byte[7];
                    fragApdu[0] = comApdu[0];
                    fragApdu[1] = comApdu[1];
                    fragApdu[2] = (byte)(combinationOfP1P2 >> 8);
                    fragApdu[3] = (byte) combinationOfP1P2;
                    fragApdu[4] = 2;
                    fragApdu[5] = 0;
                    fragApdu[6] = fragConstraint;

                    // Here index and address advance only after a successful read, so a retried
                    // request asks for the same chunk again.
                    while (attemptCount < Convert.ToByte(A71chNumberOfAttemptsP2.DUE_TO_STATUS_ERROR))
                    {
                        _obsariaSmartCard.SendByte(A7_SC_P2_PROTOCOL_LAYER.BLOCK_ACK, (uint)A7_SC_P2_PROTOCOL_LIMITS.DELAY_US);
                        _obsariaSmartCard.BlockWrite(fragApdu, (uint)A7_SC_P2_BLOCK_TYPES.INS_AND_DATA);

                        ret = _obsariaSmartCard.A70BlockRead((uint)A7_SC_P2_PROTOCOL_LIMITS.DELAY_US);
                        var swResponse = (UInt16)((ret.Sw1 << 8) | ret.Sw2);
                        if (swResponse != Convert.ToUInt16(ObsariaA71chCommandStatusP2.STATUS_OK))
                        {
                            attemptCount++;
                        }
                        else
                        {
                            // Array.Copy needs RetData to hold at least the chunk length; extra
                            // reply bytes are ignored.
                            Array.Copy(ret.RetData, 0, responseData, fragIndex, fragConstraint);
                            fragIndex = fragIndex + fragConstraint;
                            combinationOfP1P2 = (UInt16)(combinationOfP1P2 + fragConstraint);
                            break;
                        }

                        // The limit check follows the increment inside the loop, so the last
                        // failed attempt sets the error and the outer loop then ends.
                        if (attemptCount >= Convert.ToByte(A71chNumberOfAttemptsP2.DUE_TO_STATUS_ERROR))
                        {                            
                            err = A70ApduErrorCode.ERROR_CONSUMED_NUMBER_OF_ATTEMPTS;
                            break;
                        }

                    }
                }
                else
                {
                    // At most 249 bytes remain, so the byte cast is exact and the high length byte
                    // stays 0.
                    byte lastReqDataLen = (byte)(responseDataLength - fragIndex);
                    fragApdu = new byte[7];
                    fragApdu[0] = comApdu[0];
                    fragApdu[1] = comApdu[1];
                    fragApdu[2] = (byte)(combinationOfP1P2 >> 8);
                    fragApdu[3] = (byte) combinationOfP1P2;
                    fragApdu[4] = 2;
                    fragApdu[5] = 0;
                    fragApdu[6] = lastReqDataLen;

                    while (attemptCount < Convert.ToByte(A71chNumberOfAttemptsP2.DUE_TO_STATUS_ERROR))
                    {
                        _obsariaSmartCard.SendByte(A7_SC_P2_PROTOCOL_LAYER.BLOCK_ACK, (uint)A7_SC_P2_PROTOCOL_LIMITS.DELAY_US);
                        _obsariaSmartCard.BlockWrite(fragApdu, (uint)A7_SC_P2_BLOCK_TYPES.INS_AND_DATA);

                        ret = _obsariaSmartCard.A70BlockRead((uint)A7_SC_P2_PROTOCOL_LIMITS.DELAY_US);
                        var swResponse = (UInt16)((ret.Sw1 << 8) | ret.Sw2);
                        if (swResponse != Convert.ToUInt16(ObsariaA71chCommandStatusP2.STATUS_OK))
                        {
                            attemptCount++;
                        }
                        else
                        {
                            Array.Copy(ret.RetData, 0, responseData, fragIndex, lastReqDataLen);
                            // Setting the index to the full length ends the outer loop after this
                            // final chunk.
                            fragIndex = responseDataLength;
                            break;
                        }
                        if (attemptCount >= Convert.ToByte(A71chNumberOfAttemptsP2.DUE_TO_STATUS_ERROR))
                        {
                            err = A70ApduErrorCode.ERROR_CONSUMED_NUMBER_OF_ATTEMPTS;
                            break;
                        }
                    }
                }
            }
            return err;
        }        
         
        /// <summary>
        /// Selects the applet with a fixed five-byte identifier in one exchange with no retry,
        /// returning the first two reply data bytes; the return code is always ERROR_OK.
        /// PutModuleInUnusableState reads byte 1 of the result to decide whether debug mode is on.
        /// </summary>
        public virtual A70ApduErrorCode SelectCommand(out byte[] appletAndDebugInfo, int dutId)
        {
            var err = A70ApduErrorCode.ERROR_OK;
            appletAndDebugInfo = new byte[2];

            // At the moment, we don't check the SELECT response byte
            // define select apdu command string
            ScReturn ret;
            ObsariaA70CommandStructure adfSelectApdu = new ObsariaA70CommandStructure();
            adfSelectApdu.CLA = 0x00;
            adfSelectApdu.INS = 0xA4;
            adfSelectApdu.P1 = 0x04;
            adfSelectApdu.P2 = 0x00;
            adfSelectApdu.Lc = 0x05;
            adfSelectApdu.Data = new byte[] { 0x61, 0x37, 0x31, 0x63, 0x68 };

            _obsariaSmartCard.SendByte(A7_SC_P2_PROTOCOL_LAYER.BLOCK_ACK, (uint)A7_SC_P2_PROTOCOL_LIMITS.DELAY_US);
            _obsariaSmartCard.BlockWrite(GetBytesFromStructure(adfSelectApdu), (uint)A7_SC_P2_BLOCK_TYPES.INS_AND_DATA);

            ret = _obsariaSmartCard.A70BlockRead((uint)A7_SC_P2_PROTOCOL_LIMITS.DELAY_US);
            // RetData must be non-null and hold at least two bytes; otherwise these lines throw
            // instead of yielding an error code.
            appletAndDebugInfo[0] = ret.RetData[0];
            appletAndDebugInfo[1] = ret.RetData[1];
            
            return err;
        }

        // Function is used to erase A71CH module.  i.e user data in A7 module will be erased and
        // all states will return back to power-on state
        public virtual A70ApduErrorCode EraseModuleCommand(int dutId)
        {
            // Header-only command, since Lc 0 keeps the placeholder Data byte off the wire, with
            // P2 selecting FULL_RESET.
            A70ApduErrorCode err = A70ApduErrorCode.ERROR_UNKNOWN;
            byte[] response;


            // Define erase module apdu command string
            ObsariaA70CommandStructure eraseModuleApdu = new ObsariaA70CommandStructure();
            eraseModuleApdu.CLA = 0x80;
            eraseModuleApdu.INS = 0x94;
            eraseModuleApdu.P1 = 0x00;
            eraseModuleApdu.P2 = Convert.ToByte(A71chResetFlavorP2.FULL_RESET);
            eraseModuleApdu.Lc = 0x00;
            eraseModuleApdu.Data = new byte[1];

            
            bool RESPONSE_DATA_EXPECTED = false;
            // Retry is enabled, so a status that stays non-OK yields
            // ERROR_CONSUMED_NUMBER_OF_ATTEMPTS after logging.
            err = SendApduCommand(eraseModuleApdu, RESPONSE_DATA_EXPECTED,out response,dutId, MethodBase.GetCurrentMethod().Name, true);
            if (err != A70ApduErrorCode.ERROR_OK)
            {
                Logger.Error(" DUT:{0} - Failed to send {1} with error code {2} ", dutId, MethodBase.GetCurrentMethod().Name, err.ToString());
            }
            return err;
        }

        // Function is used to freeze the instruction EraseModule.  i.e command to erase A71CH module will fail after executing this command
        // Please make sure that the A7 module is ready to freeze this command, since it will no longer disabled again
        public virtual A70ApduErrorCode FreezeModuleCommand(int dutId)
        {
            // Header-only command with a fixed P2. PutModuleInUnusableState issues it near its
            // end, after all erasing is done.
            var err = A70ApduErrorCode.ERROR_UNKNOWN;
            byte[] responseData;


            // Define freeze module apdu command string
            ObsariaA70CommandStructure freezeModuleApdu = new ObsariaA70CommandStructure();
            freezeModuleApdu.CLA = 0x80;
            freezeModuleApdu.INS = 0x93;
            freezeModuleApdu.P1 = 0x00;
            freezeModuleApdu.P2 = 0xDD;
            freezeModuleApdu.Lc = 0x00;
            freezeModuleApdu.Data = new byte[1];

            bool RESPONSE_DATA_EXPECTED = false;
            err = SendApduCommand(freezeModuleApdu, RESPONSE_DATA_EXPECTED,out responseData,dutId, MethodBase.GetCurrentMethod().Name, true);
            if (err != A70ApduErrorCode.ERROR_OK)
            {
                Logger.Error(" DUT:{0} - Failed to send {1} with error code {2} ", dutId, MethodBase.GetCurrentMethod().Name, err.ToString());
            }
            return err;
        }


        // Function is used to set the key material for config keys used by A71CH to protect the configuration file content such as preset key pair index and preset counter value
        // Inputs are configKeyIndex which tells the key which is being injected, wrappingIndicator tells whether the injected key is wrapped or not 
        // and keyToInject tells the key which is being injected
        public virtual A70ApduErrorCode SetConfigKeyCommand(A71chConfigKeyIndexP2 configKeyIndex, A70WrappingIndicatorP2 wrappingIndicator, byte[] keyToInject, int dutId)
        {
            // Length is checked only for the two named indicators: 16 bytes unwrapped, 24 wrapped;
            // any other indicator value passes with any length. configKeyIndex becomes P1 and the
            // indicator P2. Example: an unwrapped 16-byte key gives Lc 0x10 and a 21-byte
            // serialized command.
            var err = A70ApduErrorCode.ERROR_UNKNOWN;
            if (((wrappingIndicator == A70WrappingIndicatorP2.UNWRAPPED) && (keyToInject.Length != 16)) || ((wrappingIndicator == A70WrappingIndicatorP2.WRAPPED) && (keyToInject.Length != 24)))
            {
                err = A70ApduErrorCode.ERROR_INCORRECT_KEY_LENGTH;   
                Logger.Error(" DUT:{0} - Failed to send {1} with error code {2} ", dutId, MethodBase.GetCurrentMethod().Name, err.ToString());
            }
            else
            {
                byte[] responseData;



                // Define setConfigKey apdu command string
                ObsariaA70CommandStructure setConfigKeyApdu = new ObsariaA70CommandStructure();
                setConfigKeyApdu.CLA = 0x80;
                setConfigKeyApdu.INS = 0x32;
                setConfigKeyApdu.P1 = Convert.ToByte(configKeyIndex);
                setConfigKeyApdu.P2 = Convert.ToByte(wrappingIndicator);
                setConfigKeyApdu.Lc = Convert.ToByte(keyToInject.Length);
                // The key is copied into a fresh array, so changing keyToInject after the call
                // cannot affect the command.
                setConfigKeyApdu.Data = new byte[keyToInject.Length];
                Array.Copy(keyToInject, setConfigKeyApdu.Data, keyToInject.Length);


                bool RESPONSE_DATA_EXPECTED = false;
                err = SendApduCommand(setConfigKeyApdu, RESPONSE_DATA_EXPECTED,out responseData,dutId, MethodBase.GetCurrentMethod().Name, true);
            }
            if (err != A70ApduErrorCode.ERROR_OK)
            {
                Logger.Error(" DUT:{0} - Failed to send {1} with error code {2} ", dutId, MethodBase.GetCurrentMethod().Name, err.ToString());
            }
            return err;
        }

        // Function is used to lock A7 module i.e command to change state is disabled
        public virtual A70ApduErrorCode LockModuleCommand(int dutId)
        {
            // Shares INS 0x92 with LockPlainInjectionCommand and UnlockModuleCommand; P2 selects
            // the LOCK_MODULE variant, and with Lc 0 only the header is sent.
            var err = A70ApduErrorCode.ERROR_UNKNOWN;
            byte[] responseData;


            // Define lockModule apdu command string
            ObsariaA70CommandStructure lockModuleApdu = new ObsariaA70CommandStructure();
            lockModuleApdu.CLA = 0x80;
            lockModuleApdu.INS = 0x92;
            lockModuleApdu.P1 = 0x00;
            lockModuleApdu.P2 = Convert.ToByte(A71chSetModuleFlavorP2.LOCK_MODULE);
            lockModuleApdu.Lc = 0x00;
            lockModuleApdu.Data = new byte[1];

            bool RESPONSE_DATA_EXPECTED = false;
            err = SendApduCommand(lockModuleApdu, RESPONSE_DATA_EXPECTED,out responseData,dutId, MethodBase.GetCurrentMethod().Name, true);
            if (err != A70ApduErrorCode.ERROR_OK)
            {
                Logger.Error(" DUT:{0} - Failed to send {1} with error code {2} ", dutId, MethodBase.GetCurrentMethod().Name, err.ToString());
            }
            return err;
        }
 

        // Function is used to set the key pair (generate random, injet plain, temporary inject or injected wrapped key pair)
        public virtual A70ApduErrorCode SetKeyPairCommand(int dutId, byte keyPairIndex, A71chSetKeyPairMode mode, byte[] keypairToInject)
        {
            // keyPairIndex is valid when below the name count of A71chKeyPairIndexP2, treating
            // indices as 0 to count minus 1. The mode picks the body: GENERATE_KEYPAIR sends the
            // header only, INJECT_PLAIN_KEYPAIR a 97-byte body built from 96 input bytes,
            // INJECT_WRAPPED_KEYPAIR the first 105 input bytes. Any other mode leaves Lc 0 and
            // sends the bare header. keypairToInject is not read when generating, so
            // InjectRandomECCPublicKey passes null there.
            var err = A70ApduErrorCode.ERROR_UNKNOWN;

            var allNamesInKpIndex = Enum.GetNames(typeof(A71chKeyPairIndexP2));
            if (allNamesInKpIndex.Length <= keyPairIndex)
            {
                Logger.Error("DUT{0}: SetKeyPairCommand - Invalid key pair index {1}", dutId,keyPairIndex);
                err = A70ApduErrorCode.ERROR_INVALID_PARAMETER;
            }
            else
            {
                // Send corresponpding APDU command
                ObsariaA70CommandStructure setkeyPairCommand = new ObsariaA70CommandStructure();
                setkeyPairCommand.CLA = 0x80;
                setkeyPairCommand.INS = 0x12;
                setkeyPairCommand.P1 = keyPairIndex;
                setkeyPairCommand.P2 = 0x00;

                if (mode == A71chSetKeyPairMode.GENERATE_KEYPAIR)
                {
                    setkeyPairCommand.Lc = 0x00;
                }
                else if (mode == A71chSetKeyPairMode.INJECT_PLAIN_KEYPAIR)
                {
                    setkeyPairCommand.Lc = 0x61; // 0x61 = 97 bytes = 96 bytes for key + 1 for Compression indicator
                    setkeyPairCommand.Data = new byte[0x61];

                    // The check comes after the Data allocation but returns before anything is
                    // sent.
                    if (keypairToInject.Length != 0x60) // 0x60 = 96 
                    {
                        Logger.Error("DUT{0}: SetKeyPairCommand - Invalid key pair length {1}", dutId, keypairToInject.Length);
                        err = A70ApduErrorCode.ERROR_INVALID_PARAMETER;
                        return err;
                    }

                    // Layout example: input bytes k0..k95 become Data[0..31] = k0..k31, Data[32] =
                    // 0x04, Data[33..96] = k32..k95.
                    Array.Copy(keypairToInject, 0, setkeyPairCommand.Data, 0, 0x20);
                    setkeyPairCommand.Data[0x20] = 0x04; // Compression Indicator
                    Array.Copy(keypairToInject, 0x20, setkeyPairCommand.Data, 0x21, 0x40);

                }
                else if (mode == A71chSetKeyPairMode.INJECT_WRAPPED_KEYPAIR)
                {
                    setkeyPairCommand.Lc = 0x69; // 0x69 = 105 bytes wrapped key 
                    setkeyPairCommand.Data = new byte[0x69];
                    // No length check in this mode: Array.Copy throws if keypairToInject holds
                    // fewer than 105 bytes, and bytes beyond 105 are dropped.
                    Array.Copy(keypairToInject, 0, setkeyPairCommand.Data, 0, 0x69);
                }

                byte[] data;
                err = SendApduCommand(setkeyPairCommand, false, out data,dutId, MethodBase.GetCurrentMethod().Name, true);

                if (A70ApduErrorCode.ERROR_OK != err)
                {
                    Logger.Error("DUT{0}: SetKeyPairCommand - Setting random key pair failed", dutId);
                }
            }

            return err;
        }
        
        // Function is used to get the key pair private or public from specified key
        public virtual A70ApduErrorCode GetKeyPairCommand(out byte[] keyBuff, int dutId, byte keyPairIndex)
        {
            // Uses the same index bound as SetKeyPairCommand; the 65-byte zero buffer allocated
            // here is what the caller receives only on the invalid-index path.
            var err = A70ApduErrorCode.ERROR_UNKNOWN;
            // Enough space of 65 Bytes to read specified (temporary/persistent) key pair
            keyBuff = new byte[0x41]; 
            var allNamesInKpIndex = Enum.GetNames(typeof(A71chKeyPairIndexP2));
            if (allNamesInKpIndex.Length <= keyPairIndex)
            {
                Logger.Error("DUT{0}: GetKeyPairCommand - Invalid key pair index {1}", dutId, keyPairIndex);
                err = A70ApduErrorCode.ERROR_INVALID_PARAMETER;
            }
            else
            {
                ObsariaA70CommandStructure getKeyPairCommand = new ObsariaA70CommandStructure();
                getKeyPairCommand.CLA = 0x80;
                getKeyPairCommand.INS = 0x11;
                getKeyPairCommand.P1 = keyPairIndex;
                getKeyPairCommand.P2 = 0x00;
                getKeyPairCommand.Lc = 0x00;

                // The buffer returned is the one SendApduCommand builds, so its length follows the
                // card's reply; InjectRandomECCPublicKey passes it on to SetPublicKeyCommand,
                // whose 65-byte check then rejects any other length.
                err = SendApduCommand(getKeyPairCommand, true, out keyBuff,dutId, MethodBase.GetCurrentMethod().Name, true);

                // This guard catches a null buffer only; an empty reply still comes back as
                // ERROR_OK, so callers needing a size test the length themselves.
                if ((keyBuff == null) && (A70ApduErrorCode.ERROR_OK == err))
                {
                    err = A70ApduErrorCode.ERROR_UNEXPECTED_RESPONSE_VALUE;
                }

                if (A70ApduErrorCode.ERROR_OK != err)
                {
                    Logger.Error("DUT{0}: GetKeyPairCommand - Get key pair failed for index{1}", dutId,keyPairIndex);
                }
                else
                {
                    err = A70ApduErrorCode.ERROR_OK;
                }
            }

            return err;
        }

        // Function is used to set general purpose data at specified address in module
        public virtual A70ApduErrorCode SetGpDataCommand(int dutId, byte[] inputData, UInt16 offset, UInt16 length)
        {
            // The bound check computes offset plus length as int, so two large UInt16 values
            // cannot wrap around it; the sum may equal GP_STORAGE_SIZE but not exceed it.
            var err = A70ApduErrorCode.ERROR_OK;

            // On failure nothing is sent and ERROR_INVALID_PARAMETER is returned.
            if (offset + length > (UInt16)A71chGeneralStorageP2.GP_STORAGE_SIZE)
            {
                err = A70ApduErrorCode.ERROR_INVALID_PARAMETER;
                Logger.Error("DUT{0}: SetGpDataCommand - Boundary limit check failed, offset {1}, length {2}", dutId, offset, length);
            }

            if (A70ApduErrorCode.ERROR_OK == err)
            {
                // Send corresponpding APDU command
                ObsariaA70CommandStructure setGpDataCommand = new ObsariaA70CommandStructure();
                setGpDataCommand.CLA = 0x80;
                setGpDataCommand.INS = 0x72; // Use 0x72 to ensure J2A080 can handle the fragment size of 249 bytes, This would not be an issue if IoT module is based on J2A071 with ObsariaJCOP31v2.4.1_v05.03.01 or higher SDK.
                setGpDataCommand.P1 = (byte)(offset >> 8); //Address[15-8] of ObsariaA71chGeneralStorageP1
                setGpDataCommand.P2 = (byte)offset; // Address[7-0] of ObsariaA71chGeneralStorageP2
                // Lc 1 is only a non-zero marker so that GetBytesFromStructure serializes Data;
                // the fragmenter overwrites this byte with each fragment's real length.
                setGpDataCommand.Lc = 0x01;
                setGpDataCommand.Data = new byte[length];
                // inputData must hold at least length bytes and only that many are sent; a zero
                // length sends nothing and returns ERROR_OK. The offset splits into P1 and P2,
                // e.g. 0x0E00 gives P1 0x0E and P2 0x00.
                Array.Copy(inputData, 0, setGpDataCommand.Data, 0, length);

                err = SendSetGpDataApduCommand(setGpDataCommand, dutId,MethodBase.GetCurrentMethod().Name);

                if (A70ApduErrorCode.ERROR_OK != err)
                {
                    Logger.Error("DUT{0}: SetGpDataCommand - Programming GP storage failed, offset {1}, length {2}", dutId, offset, length);
                }
            }

            return err;
        }
        
        // Function is used to read general purpose data at specified address of length
        public virtual A70ApduErrorCode GetGpDataCommand(out byte[] outputGpData,int dutId, UInt16 offset, UInt16 length)
        {
            // Same bound rule as SetGpDataCommand. On a bound failure the caller gets a
            // zero-filled array of the requested length; otherwise the array comes from
            // SendGetGpDataApduCommand, sized to length and only partly filled if a chunk failed.
            var err = A70ApduErrorCode.ERROR_OK;
            outputGpData = new byte[length];
            if (offset + length > (UInt16)A71chGeneralStorageP2.GP_STORAGE_SIZE)
            {
                err = A70ApduErrorCode.ERROR_INVALID_PARAMETER;
                Logger.Error("DUT{0}: GetGpDataCommand - Boundary limit check failed, offset {1}, length {2}", dutId, offset, length);
            }
            else
            {
                ObsariaA70CommandStructure getGpDataCommand = new ObsariaA70CommandStructure();
                getGpDataCommand.CLA = 0x80;
                getGpDataCommand.INS = 0x71; // Use 0x71 to ensure J2A080 can handle the fragment size of 249 bytes, This would not be an issue if IoT module is based on J2A071 with ObsariaJCOP31v2.4.1_v05.03.01 or higher SDK.
                getGpDataCommand.P1 = (byte)(offset >> 8);  //Address[15-8] of GP storage
                getGpDataCommand.P2 = (byte)offset;  //Address[7-0] of GP storage
                // Lc 2 and the two-byte Data only shape serialization; SendGetGpDataApduCommand
                // reads just the first four bytes and builds its own requests.
                getGpDataCommand.Lc = 0x02;

                getGpDataCommand.Data = new byte[2];

                err = SendGetGpDataApduCommand(getGpDataCommand, out outputGpData, length, dutId,MethodBase.GetCurrentMethod().Name);
                
                if (A70ApduErrorCode.ERROR_OK != err)
                {
                    Logger.Error("DUT{0}: GetGpDataCommand - Reading GP storage failed, offset {1}, length {2}", dutId, offset, length);
                }
            }
            return err;
        }

        // Function is used to get the module informations (applet version and flavour, certificate or debug mode...)
        public virtual A70ApduErrorCode GetAppletInfoCommand(out byte[] appletInfo,int dutId)
        {
            // INS 0x91 with a P2 naming the information type is also used by
            // GetCredentialInfoCommand, GetUniqueIdCommand and GetChallengeCommand. The
            // preallocated array is replaced by the reply, so the returned length follows the
            // card; PutModuleInUnusableState reads byte 2 of it.
            var err = A70ApduErrorCode.ERROR_UNKNOWN;
            appletInfo = new byte[Enum.GetNames(typeof(A71chAppletInfoIndexP2)).Length];


            // Send corresponpding APDU command
            ObsariaA70CommandStructure getAppletInfoCommand = new ObsariaA70CommandStructure();
            getAppletInfoCommand.CLA = 0x80;
            getAppletInfoCommand.INS = 0x91;
            getAppletInfoCommand.P1 = 0x00;
            getAppletInfoCommand.P2 = Convert.ToByte(A71chModuleInfoTypeP2.APPLET_INFO);
            getAppletInfoCommand.Lc = 0x00;
            getAppletInfoCommand.Data = new byte[1];

            

            err = SendApduCommand(getAppletInfoCommand, true, out appletInfo,dutId, MethodBase.GetCurrentMethod().Name, true);
            if ((appletInfo==null) && (A70ApduErrorCode.ERROR_OK == err))
            {
                err=A70ApduErrorCode.ERROR_UNEXPECTED_RESPONSE_VALUE;
            }
            if (err != A70ApduErrorCode.ERROR_OK)
            {
                Logger.Error(" DUT:{0} - Failed to send {1} with error code {2} ", dutId, MethodBase.GetCurrentMethod().Name, err.ToString());
            }
            return err;
        }

        // Function is used to freeze key pair which means invalidate instructions related to key pair, making it read-only
        public virtual A70ApduErrorCode FreezeKeyPairCommand(byte keyPairIndex,int dutId)
        {
            // Header-only command with the key pair index in P1; no index check is made here.
            // PutModuleInUnusableState passes each value of A71chKeyPairIndexP2.
            var err = A70ApduErrorCode.ERROR_UNKNOWN;
            byte[] responseData;


            // Define FreezeKeyPair apdu command string
            ObsariaA70CommandStructure freezeKeyPairApdu = new ObsariaA70CommandStructure();
            freezeKeyPairApdu.CLA = 0x80;
            freezeKeyPairApdu.INS = 0x13;
            freezeKeyPairApdu.P1 = keyPairIndex;
            freezeKeyPairApdu.P2 = 0x00;
            freezeKeyPairApdu.Lc = 0x00;
            freezeKeyPairApdu.Data = new byte[1];

            bool RESPONSE_DATA_EXPECTED = false;
            err = SendApduCommand(freezeKeyPairApdu, RESPONSE_DATA_EXPECTED,out responseData,dutId, MethodBase.GetCurrentMethod().Name, true);
            if (err != A70ApduErrorCode.ERROR_OK)
            {
                Logger.Error(" DUT:{0} - Failed to send {1} with error code {2} ", dutId, MethodBase.GetCurrentMethod().Name, err.ToString());
            }
            return err;
        }

        // Function is used to freeze public key which means invalidate instructions related to public key, making it read-only
        public virtual A70ApduErrorCode FreezePublicKeyCommand(byte publicKeyIndex,int dutId)
        {
            // Header-only command with the public key index in P1 and no index check;
            // PutModuleInUnusableState passes each value of A71chPublicKeyIndexP2.
            var err = A70ApduErrorCode.ERROR_UNKNOWN;
            byte[] responseData;

            // Define FreezePublicKey apdu command string
            ObsariaA70CommandStructure freezePublicKeyApdu = new ObsariaA70CommandStructure();
            freezePublicKeyApdu.CLA = 0x80;
            freezePublicKeyApdu.INS = 0x23;
            freezePublicKeyApdu.P1 = publicKeyIndex;
            freezePublicKeyApdu.P2 = 0x00;
            freezePublicKeyApdu.Lc = 0x00;
            freezePublicKeyApdu.Data = new byte[1];

            bool RESPONSE_DATA_EXPECTED = false;
            err = SendApduCommand(freezePublicKeyApdu, RESPONSE_DATA_EXPECTED,out responseData,dutId, MethodBase.GetCurrentMethod().Name, true);
            if (err != A70ApduErrorCode.ERROR_OK)
            {
                Logger.Error(" DUT:{0} - Failed to send {1} with error code {2} ", dutId, MethodBase.GetCurrentMethod().Name, err.ToString());
            }
            return err;
        }


        // Function is used to make GP data read-only starting from specified offset and length basis
        public virtual  A70ApduErrorCode FreezeGPDataCommand(UInt16 offset, UInt16 length,int dutId)
        {
            // An offset at or beyond GP_STORAGE_SIZE returns ERROR_OFFSET_OUT_OF_BOUND; a length
            // running past the end returns ERROR_LENGTH_OUT_OF_BOUND, while a length of exactly
            // GP_STORAGE_SIZE minus offset is accepted. Both checks run before the helper or the
            // transport is used.
            var err = A70ApduErrorCode.ERROR_UNKNOWN;
            UInt16 alignedOffset = 0;
            UInt16 alignedLength = 0;
            byte[] responseData;
            ObsariaA71CHHelperP2 obsariaA71chHelper = new ObsariaA71CHHelperP2();


            if (offset >= (UInt16)A71chGeneralStorageP2.GP_STORAGE_SIZE)
            {
                err = A70ApduErrorCode.ERROR_OFFSET_OUT_OF_BOUND;
            }
            else if (length > (Convert.ToUInt16(A71chGeneralStorageP2.GP_STORAGE_SIZE) - offset))
            {
                err = A70ApduErrorCode.ERROR_LENGTH_OUT_OF_BOUND;
            }
            else
            {
                // The helper's aligned values, not the caller's, are what the command carries, so
                // the frozen range may differ from the one requested.
                obsariaA71chHelper.AlignGpDataOffsetAndLength(offset, length, ref alignedOffset, ref alignedLength);
                ObsariaA70CommandStructure freezeGpDataApdu = new ObsariaA70CommandStructure();
                freezeGpDataApdu.CLA = 0x80;
                freezeGpDataApdu.INS = 0x73;
                // The aligned offset goes big-endian into P1/P2 and the aligned length big-endian
                // into the two data bytes; offset 0x0100 and length 0x0020 give P1 0x01, P2 0x00
                // and data 00 20. Masking keeps each part within a byte, so Convert.ToByte cannot
                // overflow.
                freezeGpDataApdu.P1 = Convert.ToByte(((alignedOffset & 0xFF00) >> 8));
                freezeGpDataApdu.P2 = Convert.ToByte(alignedOffset & 0xFF);
                freezeGpDataApdu.Lc = 0x02;
                freezeGpDataApdu.Data = new byte[2];
                freezeGpDataApdu.Data[0] = Convert.ToByte(((alignedLength & 0xFF00) >> 8));
                freezeGpDataApdu.Data[1] = Convert.ToByte(alignedLength & 0xFF);

                bool RESPONSE_DATA_EXPECTED = false;
                err = SendApduCommand(freezeGpDataApdu, RESPONSE_DATA_EXPECTED, out responseData, dutId, MethodBase.GetCurrentMethod().Name, true);
            }
            if (err != A70ApduErrorCode.ERROR_OK)
            {
                Logger.Error(" DUT:{0} - Failed to send {1} with error code {2} ", dutId, MethodBase.GetCurrentMethod().Name, err.ToString());
            }
            return err;
        }


        // Function is used to get credential map
        public virtual A70ApduErrorCode GetCredentialInfoCommand(out byte[] credentialMap, int dutId)
        {
            // Uses P2 CREDENTIAL_INFO on the information instruction; the returned array is the
            // reply data, of whatever length the card sends.
            var err = A70ApduErrorCode.ERROR_UNKNOWN;
            
            var credentialMapLength = Convert.ToUInt16(Enum.GetNames(typeof(A71chCredentialStatusMapP2)).Length);

            // Send corresponpding APDU command
            ObsariaA70CommandStructure getCredentialInfoCommand = new ObsariaA70CommandStructure();
            getCredentialInfoCommand.CLA = 0x80;
            getCredentialInfoCommand.INS = 0x91;
            getCredentialInfoCommand.P1 = 0x00;
            getCredentialInfoCommand.P2 = Convert.ToByte(A71chModuleInfoTypeP2.CREDENTIAL_INFO);
            getCredentialInfoCommand.Lc = 0x00;
            getCredentialInfoCommand.Data = new byte[1];

            err = SendApduCommand(getCredentialInfoCommand, true, out credentialMap, dutId, MethodBase.GetCurrentMethod().Name, true);
            if ((credentialMap == null) && (A70ApduErrorCode.ERROR_OK == err))
            {
                err = A70ApduErrorCode.ERROR_UNEXPECTED_RESPONSE_VALUE;
            }
            if (err != A70ApduErrorCode.ERROR_OK)
            {
                Logger.Error(" DUT:{0} - Failed to send {1} with error code {2} ", dutId, MethodBase.GetCurrentMethod().Name, err.ToString());
            }
            return err;
        }
        
        // Function is used to set the public key (plain or wrapped. 65 bytes or 72 bytes)
        public virtual A70ApduErrorCode SetPublicKeyCommand(byte publicKeyIndex, byte wrappingIndicator, byte[] keyToInject,int dutId)
        {
            // wrappingIndicator arrives as a raw byte and is compared with the two enum values: 65
            // bytes are required unwrapped, 72 wrapped, and any other value passes with any
            // length. The key becomes the body with Lc equal to its length and the index in P1; an
            // unwrapped key makes a 70-byte serialized command of four header bytes, Lc 0x41 and
            // 65 key bytes.
            var err = A70ApduErrorCode.ERROR_UNKNOWN;
            if ((wrappingIndicator == Convert.ToByte(A70WrappingIndicatorP2.UNWRAPPED)) && (keyToInject.Length != 65))
            {
                err = A70ApduErrorCode.ERROR_INCORRECT_KEY_LENGTH;
                Logger.Error(" DUT:{0} - The length of the key should be 65 bytes if the key is unwrapped!", dutId);
            }
            else if ((wrappingIndicator == Convert.ToByte(A70WrappingIndicatorP2.WRAPPED)) && (keyToInject.Length != 72))
            {
                err = A70ApduErrorCode.ERROR_INCORRECT_KEY_LENGTH;
                Logger.Error(" DUT:{0} - The length of the key should be 72 bytes if the key is wrapped!", dutId);
            }
            else
            {
                byte[] responseData;


                // Define setPublicKey apdu command string
                ObsariaA70CommandStructure setPublicKeyApdu = new ObsariaA70CommandStructure();
                setPublicKeyApdu.CLA = 0x80;
                setPublicKeyApdu.INS = 0x22;
                setPublicKeyApdu.P1 = publicKeyIndex;
                setPublicKeyApdu.P2 = 0x00;
                setPublicKeyApdu.Lc = Convert.ToByte(keyToInject.Length);
                setPublicKeyApdu.Data = new byte[keyToInject.Length];
                Array.Copy(keyToInject, setPublicKeyApdu.Data, keyToInject.Length);

                bool RESPONSE_DATA_EXPECTED = false;
                err = SendApduCommand(setPublicKeyApdu, RESPONSE_DATA_EXPECTED, out responseData, dutId, MethodBase.GetCurrentMethod().Name, true);
            }
            if (err != A70ApduErrorCode.ERROR_OK)
            {
                Logger.Error(" DUT:{0} - Failed to send {1} with error code {2} ", dutId, MethodBase.GetCurrentMethod().Name, err.ToString());
            }
            return err;
        }


        // Function is used to get public key from the specified keyIndex
        public virtual A70ApduErrorCode GetPublicKeyCommand(byte publicKeyIndex, out byte[] publicKeyFromModule, int dutId)
        {
            byte[] publicKeyMetaData = new byte[2];
            var err = A70ApduErrorCode.ERROR_UNKNOWN;
            publicKeyFromModule = new byte[65];
            for (byte loopCnt = 0; loopCnt < publicKeyFromModule.Length; loopCnt++)
            {
                publicKeyFromModule[loopCnt] = 0x00;
            }


            // Send corresponpding APDU command
            ObsariaA70CommandStructure getPublicKeyCommand = new ObsariaA70CommandStructure();
            getPublicKeyCommand.CLA = 0x80;
            getPublicKeyCommand.INS = 0x21;
            getPublicKeyCommand.P1 = publicKeyIndex;
            getPublicKeyCommand.P2 = 0x00;
            getPublicKeyCommand.Lc = 0x00;
            getPublicKeyCommand.Data = new byte[1];

         

            // The zeroed 65-byte array prepared above is replaced by the buffer SendApduCommand
            // returns, whose length follows the reply.
            err = SendApduCommand(getPublicKeyCommand, true, out publicKeyFromModule, dutId, MethodBase.GetCurrentMethod().Name, true);
            if ((publicKeyFromModule == null) && (A70ApduErrorCode.ERROR_OK == err))
            {
                err = A70ApduErrorCode.ERROR_UNEXPECTED_RESPONSE_VALUE;
            }
            if (err != A70ApduErrorCode.ERROR_OK)
            {
                Logger.Error(" DUT:{0} - Failed to send {1} with error code {2} publicKeyIndex={3}", dutId, MethodBase.GetCurrentMethod().Name, err.ToString(), publicKeyIndex);
            }
            return err;
        }


        // Command that generate and return a 32 byte random number in the response data
        public virtual A70ApduErrorCode GetRandomCommand(out byte[] outputRndBuff, int dutId)
        {
            var err = A70ApduErrorCode.ERROR_UNKNOWN;
            outputRndBuff = new byte[32];



            // Send corresponpding APDU command
            ObsariaA70CommandStructure getRndDataCommand = new ObsariaA70CommandStructure();
            getRndDataCommand.CLA = 0x80;
            getRndDataCommand.INS = 0x95;
            getRndDataCommand.P1 = 0x00;
            // P2 0x20 is 32, the same count as the buffer allocated above; with Lc 0 and no Data
            // only the header is sent, and the reply array replaces that buffer.
            getRndDataCommand.P2 = 0x20;
            getRndDataCommand.Lc = 0x00;

            err = SendApduCommand(getRndDataCommand, true, out outputRndBuff, dutId, MethodBase.GetCurrentMethod().Name, true);
            if ((outputRndBuff == null) && (A70ApduErrorCode.ERROR_OK == err))
            {
                err = A70ApduErrorCode.ERROR_UNEXPECTED_RESPONSE_VALUE;
            }

            if (A70ApduErrorCode.ERROR_OK != err)
            {
                    Logger.Error("DUT{0}: GetRandomCommand - Getting random data failed", dutId);
            }
            return err;
        }

        // Get Module’s Unique ID apdu command
        public virtual A70ApduErrorCode GetUniqueIdCommand(out byte[] outputBuff, int dutId)
        {
            // Same information instruction as GetAppletInfoCommand with P2 0x01. Data is left
            // unset, which serialization never touches because Lc is 0; the 18-byte buffer is
            // replaced by the reply.
            var err = A70ApduErrorCode.ERROR_OK;
            outputBuff = new byte[18];

            // Send corresponpding APDU command
            ObsariaA70CommandStructure getUniqueIdCommand = new ObsariaA70CommandStructure();
            getUniqueIdCommand.CLA = 0x80;
            getUniqueIdCommand.INS = 0x91;
            getUniqueIdCommand.P1 = 0x00;
            getUniqueIdCommand.P2 = 0x01;
            getUniqueIdCommand.Lc = 0x00;

            err = SendApduCommand(getUniqueIdCommand, true, out outputBuff, dutId, MethodBase.GetCurrentMethod().Name, true);
            if ((outputBuff == null) && (A70ApduErrorCode.ERROR_OK == err))
            {
                err = A70ApduErrorCode.ERROR_UNEXPECTED_RESPONSE_VALUE;
            }

            if (A70ApduErrorCode.ERROR_OK != err)
            {
                Logger.Error("DUT{0}: GetUniqueIdCommand - Getting Module's Unique ID failed", dutId);
            }
            return err;
        }


        // Function is used to sign using ECDSA with key management (no ECDSA key will be filled)
        public virtual A70ApduErrorCode EcdsaSignCommand(out byte[] outputEcdsaSignBuff, int dutId, byte[] inputBuff, byte keyIndex)
        {
            // Only key indices 0 to 3 are accepted; anything higher returns
            // ERROR_INVALID_PARAMETER without sending. The 64-byte buffer allocated here is what
            // the caller receives on that path, while a sent command returns the reply array
            // instead.
            var err = A70ApduErrorCode.ERROR_UNKNOWN;
            outputEcdsaSignBuff = new byte[0x40]; // To fit enough size(64 Bytes) for to read specified (temporary/persistent) ECDSA signature


            if (keyIndex > 3)
            {
                Logger.Error("DUT{0}: EcdsaSignCommand - Invalid parameter key index {1}", dutId, keyIndex);
                err =  A70ApduErrorCode.ERROR_INVALID_PARAMETER;
            }
            else
            {
                // Send corresponpding APDU command
                ObsariaA70CommandStructure ecdsaSignCommand = new ObsariaA70CommandStructure();
                ecdsaSignCommand.CLA = 0x80;
                ecdsaSignCommand.INS = 0x15;
                ecdsaSignCommand.P1 = keyIndex;
                ecdsaSignCommand.P2 = 0x00;
                ecdsaSignCommand.Lc = 0x20;
                ecdsaSignCommand.Data = new byte[32];
                // The first 32 bytes of inputBuff form the body with Lc 0x20; Array.Copy throws if
                // fewer are given, and extra bytes are ignored.
                Array.Copy(inputBuff, 0, ecdsaSignCommand.Data, 0, 32);

                err = SendApduCommand(ecdsaSignCommand, true, out outputEcdsaSignBuff, dutId, MethodBase.GetCurrentMethod().Name, true);

                if ((outputEcdsaSignBuff == null) && (A70ApduErrorCode.ERROR_OK == err))
                {
                    err = A70ApduErrorCode.ERROR_UNEXPECTED_RESPONSE_VALUE;
                }
            }

            if (A70ApduErrorCode.ERROR_OK != err)
            {
                Logger.Error("DUT{0}: EcdsaSignCommand - ECDSA sign failed", dutId);
            }
            
            return err;
        }
        // Function is used to erase key pair in the specified key index
        public virtual A70ApduErrorCode EraseKeyPairCommand(int dutId, byte keyPairIndex)
        {
            // Indices from 0 up to the A71chKeyPairIndexP2 name count minus 1 are accepted, and
            // the index goes in P1 of a header-only command. PutModuleInUnusableState calls this
            // with every index in that range.
            var err = A70ApduErrorCode.ERROR_UNKNOWN;
            
            if (keyPairIndex >= Enum.GetNames(typeof(A71chKeyPairIndexP2)).Length)
            {
                Logger.Error("DUT{0}: {1} - Invalid key pair index {2}", dutId, MethodBase.GetCurrentMethod().Name, keyPairIndex);
                err = A70ApduErrorCode.ERROR_INVALID_PARAMETER;
            }
            else
            {
                byte[] responseData;

                // Send corresponpding APDU command
                ObsariaA70CommandStructure eraseKeyPairCommand = new ObsariaA70CommandStructure();
                eraseKeyPairCommand.CLA = 0x80;
                eraseKeyPairCommand.INS = 0x14;
                eraseKeyPairCommand.P1 = keyPairIndex;
                eraseKeyPairCommand.P2 = 0x00;
                eraseKeyPairCommand.Lc = 0x00;
                eraseKeyPairCommand.Data = new byte[1];
                
                bool RESPONSE_DATA_EXPECTED = false;
                err = SendApduCommand(eraseKeyPairCommand, RESPONSE_DATA_EXPECTED, out responseData, dutId, MethodBase.GetCurrentMethod().Name, true);
            }
            if (err != A70ApduErrorCode.ERROR_OK)
            {
                Logger.Error(" DUT:{0} - Failed to send {1} with error code {2} ", dutId, MethodBase.GetCurrentMethod().Name, err.ToString());
            }
            return err;
        }

        // Function is used to erase public key in the specified public key index
        public virtual A70ApduErrorCode ErasePublicKeyCommand(int dutId, byte publicKeyIndex)
        {
            // Same pattern as EraseKeyPairCommand with INS 0x24, the bound taken from the name
            // count of A71chPublicKeyIndexP2.
            var err = A70ApduErrorCode.ERROR_UNKNOWN;
            
            if (publicKeyIndex >= Enum.GetNames(typeof(A71chPublicKeyIndexP2)).Length)
            {
                Logger.Error("DUT{0}: {1} - Invalid public key index {2}", dutId, MethodBase.GetCurrentMethod().Name, publicKeyIndex);
                err = A70ApduErrorCode.ERROR_INVALID_PARAMETER;
            }
            else
            {
                byte[] responseData;
                
                // Send corresponpding APDU command
                ObsariaA70CommandStructure erasePublicKeyCommand = new ObsariaA70CommandStructure();
                erasePublicKeyCommand.CLA = 0x80;
                erasePublicKeyCommand.INS = 0x24;
                erasePublicKeyCommand.P1 = publicKeyIndex;
                erasePublicKeyCommand.P2 = 0x00;
                erasePublicKeyCommand.Lc = 0x00;
                erasePublicKeyCommand.Data = new byte[1];
                
                bool RESPONSE_DATA_EXPECTED = false;
                err = SendApduCommand(erasePublicKeyCommand, RESPONSE_DATA_EXPECTED, out responseData, dutId, MethodBase.GetCurrentMethod().Name, true);
            }
            if (err != A70ApduErrorCode.ERROR_OK)
            {
                Logger.Error(" DUT:{0} - Failed to send {1} with error code {2} ", dutId, MethodBase.GetCurrentMethod().Name, err.ToString());
            }
            return err;
        }


        /// <summary>
        /// Same pattern as the other erase commands with INS 0x44, the bound taken from the name
        /// count of A70SymmetricSecretIndexP2; PutModuleInUnusableState calls it only in debug
        /// mode.
        /// </summary>
        public virtual A70ApduErrorCode EraseSymSecretCommand(int dutId, byte symmetricKeyIndex)
        {
            var err = A70ApduErrorCode.ERROR_UNKNOWN;
            

            if (symmetricKeyIndex >= Enum.GetNames(typeof(A70SymmetricSecretIndexP2)).Length)
            {
                Logger.Error("DUT{0}: {1} - Invalid symmetric key index {2}", dutId, MethodBase.GetCurrentMethod().Name, symmetricKeyIndex);
                err = A70ApduErrorCode.ERROR_INVALID_PARAMETER;
            }
            else
            {
                byte[] responseData;


                // Define EraseSymSecret apdu command string
                ObsariaA70CommandStructure eraseSymSecretApdu = new ObsariaA70CommandStructure();
                eraseSymSecretApdu.CLA = 0x80;
                eraseSymSecretApdu.INS = 0x44;
                eraseSymSecretApdu.P1 = symmetricKeyIndex;
                eraseSymSecretApdu.P2 = 0x00;
                eraseSymSecretApdu.Lc = 0x00;
                eraseSymSecretApdu.Data = new byte[1];


                bool RESPONSE_DATA_EXPECTED = false;
                err = SendApduCommand(eraseSymSecretApdu, RESPONSE_DATA_EXPECTED, out responseData, dutId, MethodBase.GetCurrentMethod().Name, true);
            }
            if (err != A70ApduErrorCode.ERROR_OK)
            {
                Logger.Error(" DUT:{0} - Failed to send {1} with error code {2} ", dutId, MethodBase.GetCurrentMethod().Name, err.ToString());
            }
            return err;
        }

        /// <summary>
        /// Same pattern as the other erase commands with INS 0x64, the bound taken from the name
        /// count of A71chCounterIndexP2; PutModuleInUnusableState calls it only in debug mode.
        /// </summary>
        public virtual A70ApduErrorCode EraseCounterCommand(int dutId, byte counterIndex)
        {
            var err = A70ApduErrorCode.ERROR_UNKNOWN;
            

            if (counterIndex >= Enum.GetNames(typeof(A71chCounterIndexP2)).Length)
            {
                Logger.Error("DUT{0}: {1} - Invalid Counter index {2}", dutId, MethodBase.GetCurrentMethod().Name, counterIndex);
                err = A70ApduErrorCode.ERROR_INVALID_PARAMETER;
            }
            else
            {
                byte[] responseData;


                // Define EraseCounter apdu command string
                ObsariaA70CommandStructure eraseCounterApdu = new ObsariaA70CommandStructure();
                eraseCounterApdu.CLA = 0x80;
                eraseCounterApdu.INS = 0x64;
                eraseCounterApdu.P1 = counterIndex;
                eraseCounterApdu.P2 = 0x00;
                eraseCounterApdu.Lc = 0x00;
                eraseCounterApdu.Data = new byte[1];


                bool RESPONSE_DATA_EXPECTED = false;
                err = SendApduCommand(eraseCounterApdu, RESPONSE_DATA_EXPECTED, out responseData, dutId, MethodBase.GetCurrentMethod().Name, true);
            }
            if (err != A70ApduErrorCode.ERROR_OK)
            {
                Logger.Error(" DUT:{0} - Failed to send {1} with error code {2} ", dutId, MethodBase.GetCurrentMethod().Name, err.ToString());
            }
            return err;
        }


        // Function is used to lock plain injection and prevent keys to be injected in plain texts
        public virtual A70ApduErrorCode LockPlainInjectionCommand(int dutId)
        {
            // Same INS as the module lock with P2 LOCK_PLAIN_INJECTION and a header-only body; in
            // PutModuleInUnusableState it follows the unwrapped config key injection.
            var err = A70ApduErrorCode.ERROR_UNKNOWN;
            byte[] responseData;


            // Define LockPlainInjection apdu command string
            ObsariaA70CommandStructure lockPlainInjectionApdu = new ObsariaA70CommandStructure();
            lockPlainInjectionApdu.CLA = 0x80;
            lockPlainInjectionApdu.INS = 0x92;
            lockPlainInjectionApdu.P1 = 0x00;
            lockPlainInjectionApdu.P2 = Convert.ToByte(A71chSetModuleFlavorP2.LOCK_PLAIN_INJECTION);
            lockPlainInjectionApdu.Lc = 0x00;
            lockPlainInjectionApdu.Data = new byte[1];


            bool RESPONSE_DATA_EXPECTED = false;
            err = SendApduCommand(lockPlainInjectionApdu, RESPONSE_DATA_EXPECTED, out responseData, dutId, MethodBase.GetCurrentMethod().Name, true);

            if (err != A70ApduErrorCode.ERROR_OK)
            {
                Logger.Error(" DUT:{0} - Failed to send {1} with error code {2} ", dutId, MethodBase.GetCurrentMethod().Name, err.ToString());
            }
            return err;
        }


        // Function is used to put the SCP keys in the module (key injection).  In our case, key wrapping is not used.  So A7000 need to follow same.
        public virtual A70ApduErrorCode PutKeyCommand(int dutId, byte[] keyEnc, byte[] keyMac, byte[] keyDek,ObsariaA71CHHelperP2 obsariaA71chHelper, ObsariaA71DataP2 i2CA71chData)
        {
            // Builds one command carrying three AES key entries, ENC, MAC and DEK, each exactly 16
            // bytes. Each entry's check value is the first three bytes of the helper's AES_Encrypt
            // result computed with that key, and a helper exception ends the method at once with
            // ERROR_INVOKE_PROVIDE_CHIP_DATA, after its own log line and before anything is sent.
            var err = A70ApduErrorCode.ERROR_UNKNOWN;
            if ((keyEnc.Length != 16) || (keyMac.Length != 16) || (keyDek.Length != 16))
            {
                err = A70ApduErrorCode.ERROR_INCORRECT_KEY_LENGTH;
                Logger.Error(" DUT:{0} - Failed to send {1} with error code {2} ", dutId, MethodBase.GetCurrentMethod().Name, err.ToString());
            }
            else
            {
                byte[] responseData;

                A71chScpKeys[] tripleKeySetKeyCommand = new A71chScpKeys[3];
                byte[] keyCheckValue = new byte[16];

                // Key ENC key check value calculation
                tripleKeySetKeyCommand[0].keyType = Convert.ToByte(A71chScpKeyTypeP2.AESKEY);
                // keyComponentLength 17 is the key length plus one, so keyLength derives to 16,
                // matching the 16-byte key checked above.
                tripleKeySetKeyCommand[0].keyComponentLength = Convert.ToByte(17);
                tripleKeySetKeyCommand[0].keyLength = Convert.ToByte(tripleKeySetKeyCommand[0].keyComponentLength - 1);
                tripleKeySetKeyCommand[0].keyValue = new byte[tripleKeySetKeyCommand[0].keyLength];
                Array.Copy(keyEnc, tripleKeySetKeyCommand[0].keyValue, tripleKeySetKeyCommand[0].keyLength);
                tripleKeySetKeyCommand[0].keyCheckLength = Convert.ToByte(3);
                tripleKeySetKeyCommand[0].keyCheckValue = new byte[tripleKeySetKeyCommand[0].keyCheckLength];
                try
                {
                    // All arguments besides the key are the same for the three entries, so the
                    // check values differ only through the key.
                    keyCheckValue = obsariaA71chHelper.AES_Encrypt(dutId, keyEnc, new byte[16], ConstantsP2.SCP_ALL_ONES, 0, 1, i2CA71chData);
                }
                catch(Exception ex )
                {
                    Logger.Error(" DUT{0}: Error while calling InvokeProvideChipData (AES_Encrypt1), {1}", dutId, ex.Message);
                    err = A70ApduErrorCode.ERROR_INVOKE_PROVIDE_CHIP_DATA;
                    return err;
                }
                Array.Copy(keyCheckValue, tripleKeySetKeyCommand[0].keyCheckValue, 3);
                // The result buffer is wiped after its three bytes are copied; clearing 16 bytes
                // needs the helper result to be at least that long, and this call sits outside the
                // try block.
                Array.Clear(keyCheckValue, 0, 16);
                
                // Key MAC key check value calculation
                tripleKeySetKeyCommand[1].keyType = Convert.ToByte(A71chScpKeyTypeP2.AESKEY);
                tripleKeySetKeyCommand[1].keyComponentLength = Convert.ToByte(17);
                tripleKeySetKeyCommand[1].keyLength = Convert.ToByte(tripleKeySetKeyCommand[1].keyComponentLength - 1);
                tripleKeySetKeyCommand[1].keyValue = new byte[tripleKeySetKeyCommand[1].keyLength];
                Array.Copy(keyMac, tripleKeySetKeyCommand[1].keyValue, tripleKeySetKeyCommand[1].keyLength);
                tripleKeySetKeyCommand[1].keyCheckLength = Convert.ToByte(3);
                tripleKeySetKeyCommand[1].keyCheckValue = new byte[tripleKeySetKeyCommand[1].keyCheckLength];
                try
                {
                    keyCheckValue = obsariaA71chHelper.AES_Encrypt(dutId, keyMac, new byte[16], ConstantsP2.SCP_ALL_ONES, 0, 1, i2CA71chData);
                }
                catch(Exception ex)
                {
                    Logger.Error(" DUT{0}: Error while calling InvokeProvideChipData (AES_Encrypt2), {1}", dutId, ex.Message);
                    err = A70ApduErrorCode.ERROR_INVOKE_PROVIDE_CHIP_DATA;
                    return err;
                }

                Array.Copy(keyCheckValue, tripleKeySetKeyCommand[1].keyCheckValue, 3);
                Array.Clear(keyCheckValue, 0, 16);

                // Key DEK key check value calculation
                tripleKeySetKeyCommand[2].keyType = Convert.ToByte(A71chScpKeyTypeP2.AESKEY);
                tripleKeySetKeyCommand[2].keyComponentLength = Convert.ToByte(17);
                tripleKeySetKeyCommand[2].keyLength = Convert.ToByte(tripleKeySetKeyCommand[2].keyComponentLength - 1);
                tripleKeySetKeyCommand[2].keyValue = new byte[tripleKeySetKeyCommand[2].keyLength];
                Array.Copy(keyDek, tripleKeySetKeyCommand[2].keyValue, tripleKeySetKeyCommand[2].keyLength);
                tripleKeySetKeyCommand[2].keyCheckLength = Convert.ToByte(3);
                tripleKeySetKeyCommand[2].keyCheckValue = new byte[tripleKeySetKeyCommand[2].keyCheckLength];
                try
                {
                    keyCheckValue = obsariaA71chHelper.AES_Encrypt(dutId, keyDek, new byte[16], ConstantsP2.SCP_ALL_ONES, 0, 1, i2CA71chData);
                }
                catch(Exception ex)
                {
                    Logger.Error(" DUT{0}: Error while calling InvokeProvideChipData (AES_Encrypt3), {1}", dutId, ex.Message);
                    err = A70ApduErrorCode.ERROR_INVOKE_PROVIDE_CHIP_DATA;
                    return err;
                }
                Array.Copy(keyCheckValue, tripleKeySetKeyCommand[2].keyCheckValue, 3);
                Array.Clear(keyCheckValue, 0, 16);

                // create the setKey command (SCP03 at the moment), including key type, length, keyvalue...
                byte[] setKeyEncBuff;
                setKeyEncBuff = GetBytesFromStructure(tripleKeySetKeyCommand[0]);
                byte[] setKeyMacBuff;
                setKeyMacBuff = GetBytesFromStructure(tripleKeySetKeyCommand[1]);
                byte[] setKeyDekBuff;
                setKeyDekBuff = GetBytesFromStructure(tripleKeySetKeyCommand[2]);

                ObsariaA70CommandStructure command = new ObsariaA70CommandStructure();
                command.CLA = 0x80;
                command.INS = 0xD8;
                command.P1 = 0x00;
                command.P2 = 0x81;
                // With one-byte scalars each serialized entry is 1+1+1+16+1+3 = 23 bytes; if an
                // entry serialized longer, the Array.Copy calls below would throw for lack of
                // room.
                command.Lc = 70; // = 23 * 3 (triple key) + 1
                command.Data = new byte[command.Lc];
                // Data[0] is a fixed lead byte, and the ENC, MAC and DEK entries follow at offsets
                // 1, 24 and 47.
                command.Data[0] = 0x21;
                Array.Copy(setKeyEncBuff, 0, command.Data, 1, setKeyEncBuff.Length);
                Array.Copy(setKeyMacBuff, 0, command.Data, 1 + setKeyEncBuff.Length, setKeyMacBuff.Length);
                Array.Copy(setKeyDekBuff, 0, command.Data, 1 + setKeyEncBuff.Length + setKeyMacBuff.Length, setKeyDekBuff.Length);

                bool RESPONSE_DATA_EXPECTED = false;
                err = SendApduCommand(command, RESPONSE_DATA_EXPECTED, out responseData, dutId, MethodBase.GetCurrentMethod().Name, true);
            }
            if (err != A70ApduErrorCode.ERROR_OK)
            {
                Logger.Error(" DUT:{0} - Failed to send {1} with error code {2} ", dutId, MethodBase.GetCurrentMethod().Name, err.ToString());
            }
            return err;
        }
    

        // Function is used to start the communication with A71CH module
        public virtual A70ApduErrorCode InitializeUpdateCommand(int dutId, byte[] hostChallenge, out byte[] initializeUpdateResponse)
        {
            // Sends the 8-byte host challenge as the body with P1 0x21 and P2 0x01, expecting
            // reply data. Any other challenge length returns ERROR_ARRAY_SIZE with the 29-byte
            // zero buffer; on the send path the caller receives the reply array instead, sized by
            // the card.
            var err = A70ApduErrorCode.ERROR_UNKNOWN;
            initializeUpdateResponse = new byte[29];
            if (hostChallenge.Length != 8)
            {
                err = A70ApduErrorCode.ERROR_ARRAY_SIZE;
            }
            else
            {


                // Define init update apdu command string
                ObsariaA70CommandStructure command = new ObsariaA70CommandStructure();
                command.CLA = 0x80;
                command.INS = 0x50;
                command.P1 = 0x21;
                command.P2 = 0x01;
                command.Lc = Convert.ToByte(hostChallenge.Length);
                command.Data = new byte[command.Lc];
                Array.Copy(hostChallenge, command.Data, hostChallenge.Length);


                bool RESPONSE_DATA_EXPECTED = true;
                err = SendApduCommand(command, RESPONSE_DATA_EXPECTED, out initializeUpdateResponse, dutId, MethodBase.GetCurrentMethod().Name, true);
                if ((initializeUpdateResponse == null) && (A70ApduErrorCode.ERROR_OK == err))
                {
                    err = A70ApduErrorCode.ERROR_UNEXPECTED_RESPONSE_VALUE;
                }
            }
            if (err != A70ApduErrorCode.ERROR_OK)
            {
                Logger.Error(" DUT:{0} - Failed to send {1} with error code {2} ", dutId, MethodBase.GetCurrentMethod().Name, err.ToString());
            }
            return err;
        }

        // Function is used for applets or keys be authenticated.  At the moment, we use only one socure channel and SCP0300 is the only authentication (C-MAC in our case)
        public virtual A70ApduErrorCode ExternalAuthenticateCommand(int dutId, byte[] secretKey, byte[] hostCryptogram, out byte[] macChainingValue, ObsariaA71CHHelperP2 obsariaA71chHelper, ObsariaA71DataP2 i2CA71chData)
        {
            // Sends the 8-byte host cryptogram followed by an 8-byte C-MAC from the helper's
            // CMAC_AES under secretKey. The MAC input is 29 bytes: 16 chaining bytes, which are
            // zeros because macChainingValue is freshly allocated, then the first 13 serialized
            // command bytes. The full 16-byte MAC is returned in macChainingValue, while only its
            // first 8 bytes are sent.
            var err = A70ApduErrorCode.ERROR_UNKNOWN;
            macChainingValue = new byte[16];
            if (hostCryptogram.Length != 8)
            {
                err = A70ApduErrorCode.ERROR_ARRAY_SIZE;
            }
            else
            {
                byte[] responseData;


                // Define ex auth apdu command string
                ObsariaA70CommandStructure extAuthApdu = new ObsariaA70CommandStructure();
                extAuthApdu.CLA = 0x84;
                extAuthApdu.INS = 0x82;
                extAuthApdu.P1 = 0x33;
                extAuthApdu.P2 = 0x00;
                extAuthApdu.Lc = Convert.ToByte(hostCryptogram.Length + 8); //Lc=length of host crytogram + 8 bytes of C-MAC
                extAuthApdu.Data = new byte[extAuthApdu.Lc];
                Array.Copy(hostCryptogram, extAuthApdu.Data, hostCryptogram.Length);

                // Calculate C-MAC
                // Apdu and C-MAC are contiguous (MAC is included as data).  In order to calculate C-MAC, both structures need to be combined to be an input buffer
                byte[] inputBuff = new byte[13 + macChainingValue.Length];
                byte[] extAuthApduBytes;
                extAuthApduBytes = GetBytesFromStructure(extAuthApdu);
                Array.Copy(macChainingValue, inputBuff, macChainingValue.Length);
                Array.Copy(extAuthApduBytes, 0, inputBuff, macChainingValue.Length, 13);

                byte[] calculatedCMac;
                try
                {
                    calculatedCMac = obsariaA71chHelper.CMAC_AES(dutId, secretKey, inputBuff, i2CA71chData);
                }
                catch (Exception ex)
                {
                    Logger.Error(" DUT{0}: Error while calling InvokeProvideChipData (CMAC_AES1), {1}", dutId, ex.Message);
                    err = A70ApduErrorCode.ERROR_INVOKE_PROVIDE_CHIP_DATA;
                    return err;
                }
                // A MAC of any other length returns ERROR_ARRAY_SIZE without sending and leaves
                // macChainingValue zero.
                if (calculatedCMac.Length != 16)
                {
                    err = A70ApduErrorCode.ERROR_ARRAY_SIZE;
                }
                else
                {  
                    Array.Copy(calculatedCMac, macChainingValue, calculatedCMac.Length);

                    // the CMAC will use the host cryptogram we just sent so it is now used as host cryptogram
                    Array.Copy(calculatedCMac, 0, extAuthApdu.Data, 8, 8);

                    bool RESPONSE_DATA_EXPECTED = false;
                    // A retry serializes the same command again, so the same MAC is resent.
                    err = SendApduCommand(extAuthApdu, RESPONSE_DATA_EXPECTED, out responseData, dutId, MethodBase.GetCurrentMethod().Name, true);
                }
            }
            if (err != A70ApduErrorCode.ERROR_OK)
            {
                Logger.Error(" DUT:{0} - Failed to send {1} with error code {2} ", dutId, MethodBase.GetCurrentMethod().Name, err.ToString());
            }
            return err;
        }

        public virtual A70ApduErrorCode SetSymSecretCommand(int dutId, byte[] keyToInject, byte keyIndex, byte wrappingIndicator)
        {
            // The body is an eight-byte header then the key: keyType, keyComponentLength,
            // keyIndex, keyPolicyLength, keyComponentLength again, keyPolicy, keyPolicyRawLength
            // and a last byte later replaced by the key length. Example: a 16-byte key at index 2
            // gives 02 01 02 16 01 01 0C 10 then the key, 24 bytes, so Lc is 0x18. P1 is fixed at
            // 0x01 and no reply data is requested.
            var err = A70ApduErrorCode.ERROR_UNKNOWN;
            byte keyType = 0x02;
            byte keyComponentLength = 0x01;
            byte keyPolicyLength = 0x16;
            byte keyPolicy = 0x01;
            byte keyPolicyRawLength = 0x0C;
            byte[] setSymSecretTtypeL = { keyType, keyComponentLength, keyIndex, keyPolicyLength, keyComponentLength, keyPolicy, keyPolicyRawLength, 0x00 };
            byte[] buff = new byte[setSymSecretTtypeL.Length + keyToInject.Length];
            Array.Copy(setSymSecretTtypeL, buff, setSymSecretTtypeL.Length);
            Array.Copy(keyToInject, 0, buff, setSymSecretTtypeL.Length, keyToInject.Length);

            // Add KeyComponentLength to the last byte of typeLengthValue
            buff[setSymSecretTtypeL.Length - 1] = Convert.ToByte(keyToInject.Length);

            ObsariaA70CommandStructure setSymSecrecCmd = new ObsariaA70CommandStructure();
            setSymSecrecCmd.CLA = 0x80;
            setSymSecrecCmd.INS = 0x06;
            setSymSecrecCmd.P1 = 0x01;
            setSymSecrecCmd.P2 = 0x00;
            // Convert.ToByte throws OverflowException for keys longer than 247 bytes, since the
            // body would then pass 255.
            setSymSecrecCmd.Lc = Convert.ToByte(buff.Length);
            setSymSecrecCmd.Data = buff;

            byte[] data;
            err = SendApduCommand(setSymSecrecCmd, false, out data, dutId, MethodBase.GetCurrentMethod().Name, true);

            if (A70ApduErrorCode.ERROR_OK != err)
            {
                Logger.Error("DUT{0}: SetSymSecretCommand - Setting symmetric key failed", dutId);
            }

            return err;
        }


        // Function is used for doing hmac using constructed secret of A71CH module i.e user should inject the key using SetSymSecretCommand() before this function usage
        public virtual A70ApduErrorCode Hmac_Sha256Command(int dutId, byte[] inputData, byte constructedSecret, out byte[] hmacData)
        {
            // Input must be a multiple of 16 bytes and at most 64, so 0, 16, 32, 48 and 64 are
            // accepted and anything else returns ERROR_ARRAY_SIZE without sending. With zero bytes
            // Lc is 0 and only the header goes out. constructedSecret goes in P1, and the returned
            // array is the reply data.
            var err = A70ApduErrorCode.ERROR_UNKNOWN;
            hmacData = new byte[32];
            if (((inputData.Length % 16) != 0) || (inputData.Length > 64))
            {
                err = A70ApduErrorCode.ERROR_ARRAY_SIZE;
            }
            else
            {
                ObsariaA70CommandStructure hmac_Sha256Cmd = new ObsariaA70CommandStructure();
                hmac_Sha256Cmd.CLA = 0x80;
                hmac_Sha256Cmd.INS = 0x47;
                hmac_Sha256Cmd.P1 = constructedSecret;
                hmac_Sha256Cmd.P2 = 0x00;
                hmac_Sha256Cmd.Lc = Convert.ToByte(inputData.Length);
                hmac_Sha256Cmd.Data = new byte[hmac_Sha256Cmd.Lc];
                Array.Copy(inputData, hmac_Sha256Cmd.Data, hmac_Sha256Cmd.Lc);

                err = SendApduCommand(hmac_Sha256Cmd, true, out hmacData, dutId, MethodBase.GetCurrentMethod().Name, true);
                if ((hmacData == null) && (A70ApduErrorCode.ERROR_OK == err))
                {
                    err = A70ApduErrorCode.ERROR_UNEXPECTED_RESPONSE_VALUE;
                }
            }
            if (err != A70ApduErrorCode.ERROR_OK)
            {
                Logger.Error(" DUT:{0} - Failed to send {1} with error code {2} ", dutId, MethodBase.GetCurrentMethod().Name, err.ToString());
            }
            return err;
        }


        // Function that creates a set of random ECC keys. Firstly, Set a key pair in the defined keyPairIndex which will later return
        //     the generated key pair and save it in keyBuff, which is then used to set a public key in the defined publicKeyIndex.
        public virtual A70ApduErrorCode InjectRandomECCPublicKey(int dutId, byte keyPairIndex, byte publicKeyIndex, out byte[] keyBuff)
        {
            // Chains four commands and stops at the first failure: generate a key pair, read it
            // back, store the read bytes as an unwrapped public key, erase the pair. The read
            // reply must be exactly 65 bytes for the store to pass its length check. If storing or
            // erasing fails, the generated pair stays in its slot. keyBuff returns the read bytes
            // whenever the read succeeded, and the preset 64-byte buffer otherwise.
            var err = A70ApduErrorCode.ERROR_UNKNOWN;
            keyBuff = new byte[64]; // 0x41 buffer size could be the first byte contains compression length(contains 0x04)

            if (keyPairIndex >= Enum.GetNames(typeof(A71chKeyPairIndexP2)).Length)
            {
                Logger.Error("DUT{0}: InjectRandomECCPublicKey - Invalid key pair index {1}", dutId, keyPairIndex);
                err = A70ApduErrorCode.ERROR_INVALID_PARAMETER;

            }
            else if (publicKeyIndex >= Enum.GetNames(typeof(A71chPublicKeyIndexP2)).Length)
            {
                Logger.Error("DUT{0}: InjectRandomECCPublicKey - Invalid public key index {1}", dutId, publicKeyIndex);
                err = A70ApduErrorCode.ERROR_INVALID_PARAMETER;
            }
            else
            {
                // Create random key pair
                err = SetKeyPairCommand(dutId, keyPairIndex, A71chSetKeyPairMode.GENERATE_KEYPAIR, null);

                if (err == A70ApduErrorCode.ERROR_OK)
                {
                    // Read random key pair
                    err = GetKeyPairCommand(out keyBuff,dutId, keyPairIndex);

                    if (err == A70ApduErrorCode.ERROR_OK)
                    {
                        // Write public key to public key data object
                        err = SetPublicKeyCommand(publicKeyIndex, Convert.ToByte(A70WrappingIndicatorP2.UNWRAPPED), keyBuff, dutId);

                        if (err == A70ApduErrorCode.ERROR_OK)
                        {
                            // Erase key pair
                            err =  EraseKeyPairCommand(dutId, keyPairIndex);

                            if (err == A70ApduErrorCode.ERROR_OK)
                            {
                                err = A70ApduErrorCode.ERROR_OK;
                            }
                        }
                    }
                }
            }
            if (err != A70ApduErrorCode.ERROR_OK)
            {
                Logger.Error(" DUT:{0} - Failed to send {1} with error code {2} ", dutId, MethodBase.GetCurrentMethod().Name, err.ToString());
            }
            return err;
        }

        // This function should make the module reach the unusable state.
        // In detail this function:
        // 1. Erases the module in debug mode, otherwise (or if that fails) erases key pairs, public keys,
        //    symmetric secrets and counters one by one and overwrites the GP storage with zeros
        // 2. Freezes all key pairs, public keys and the whole GP storage
        // 3. Sets a random config key for module lock
        // 4. Locks plain injection, freezes the module and locks the module
        public virtual A70ApduErrorCode PutModuleInUnusableState(int dutId)
        {
            var err = A70ApduErrorCode.ERROR_UNKNOWN;
            var eraseObjectByObject = false;
            byte[] respData;

            var keyPairIndex = Enum.GetValues(typeof (A71chKeyPairIndexP2));
            var publicKeyIndex = Enum.GetValues(typeof (A71chPublicKeyIndexP2));
            byte[] appletInfo;

            // Use for bit-wise operation for applet and module info
            var obsariaA71chHelper = new ObsariaA71CHHelperP2();

            // If the applet-info query fails the sequence still runs; appletInfo[2] is read only
            // after a successful query, which therefore needs a reply of at least three bytes.
            err = GetAppletInfoCommand(out appletInfo,dutId);
            // A locked module ends the method at once with ERROR_UNEXPECTED_MODULE_STATE, sending
            // nothing further.
            if ((err == A70ApduErrorCode.ERROR_OK) && (obsariaA71chHelper.IsModuleLocked((appletInfo[2]))))
            {
                err = A70ApduErrorCode.ERROR_UNEXPECTED_MODULE_STATE;
            }
            else
            {
                // The SELECT result code is not examined; byte 1 of its reply drives every
                // debug-mode decision below.
                err = SelectCommand(out respData,dutId);
                // Debug mode allows one full erase; when it fails, the object-by-object path below
                // runs as well.
                if (obsariaA71chHelper.IsDebugModeOn(respData[1]))
                {
                    // Erase command will not be executed in case of locked module or transport lock
                    err = EraseModuleCommand(dutId);
                    if (err != A70ApduErrorCode.ERROR_OK)
                    {
                        // This flag means "erase object by object". It is set
                        // when debug mode is off or when the full erase failed.
                        eraseObjectByObject = true;
                    }
                }
                else
                {
                    eraseObjectByObject = true;
                }

                // Object-by-object path: key pairs and public keys always, symmetric secrets and
                // counters only in debug mode, then storage overwritten with zeros. The indices
                // run from 0 to each enum's name count minus 1.
                if (eraseObjectByObject)
                {  
                    // Each result overwrites err, so a failing index does not stop the loop or the
                    // sequence.
                    for (byte loopCount = 0; loopCount < Enum.GetNames(typeof(A71chKeyPairIndexP2)).Length; loopCount++)
                    {
                        err = EraseKeyPairCommand(dutId, loopCount);
                    }
                    for (byte loopCount = 0; loopCount < Enum.GetNames(typeof(A71chPublicKeyIndexP2)).Length; loopCount++)
                    {
                        err = ErasePublicKeyCommand(dutId, loopCount);
                    }
                    if (obsariaA71chHelper.IsDebugModeOn(respData[1]))
                    {
                        for (byte loopCount = 0; loopCount < Enum.GetNames(typeof(A70SymmetricSecretIndexP2)).Length; loopCount++)
                        {
                            err = EraseSymSecretCommand(dutId, loopCount);
                        }
                    }
                    if (obsariaA71chHelper.IsDebugModeOn(respData[1]))
                    {
                        for (byte loopCount = 0; loopCount < Enum.GetNames(typeof(A71chCounterIndexP2)).Length; loopCount++)
                        {
                            err = EraseCounterCommand(dutId, loopCount);
                        }
                    }
					
                    // 224-byte blocks are below the 249-byte fragment limit, so each write goes
                    // out as one fragment.
                    byte[] zeroBuffer = new byte[224];
                     
					// Fill GP data with zeros
                    for (UInt16 count = 0; count < 18; count++)
                    {
                        // 18 writes cover offsets 0 to 4031, since 18 × 224 = 4032; the last one
                        // starts at 3808.
                        err = SetGpDataCommand(dutId, zeroBuffer, Convert.ToUInt16(count * 224), Convert.ToUInt16(zeroBuffer.Length));
                    }
                    // The tail write covers the final 64 bytes of storage; with a 4096-byte store
                    // it starts at 4032, right after the 18th block. Its bound check passes
                    // because offset plus 64 equals GP_STORAGE_SIZE exactly.
                    err = SetGpDataCommand(dutId, zeroBuffer, Convert.ToUInt16(Convert.ToUInt16(A71chGeneralStorageP2.GP_STORAGE_SIZE) - 64), Convert.ToUInt16(64));
                }
                // Freeze all key pair as read-only
                for (byte loopCnt = 0; loopCnt < Enum.GetNames(typeof(A71chKeyPairIndexP2)).Length; loopCnt++)
                {
                    // Freezing uses the enum values from Enum.GetValues, while the erase loops
                    // above use positions 0 to count minus 1.
                    err = FreezeKeyPairCommand(Convert.ToByte(keyPairIndex.GetValue(loopCnt)), dutId);
                }
                // Freeze all public key as read-only
                for (byte loopCnt = 0; loopCnt < Enum.GetNames(typeof(A71chPublicKeyIndexP2)).Length; loopCnt++)
                {
                    err = FreezePublicKeyCommand(Convert.ToByte(publicKeyIndex.GetValue(loopCnt)), dutId);
                }

                // Freeze general purpose data (offset =0, length=4096 which covers full)
                err = FreezeGPDataCommand(Convert.ToUInt16(0), Convert.ToUInt16(A71chGeneralStorageP2.GP_STORAGE_SIZE), dutId);

                // From here the steps run in a fixed order whatever the earlier results: an
                // unwrapped random config key is set before LockPlainInjectionCommand, then the
                // module is frozen and finally locked. err is overwritten at each step, so the
                // value returned is LockModuleCommand's.
                var rng = new RNGCryptoServiceProvider();
                var buff = new byte[16];
                // The 16 random bytes are neither stored nor returned, so this code keeps no copy
                // of the module-lock config key it sets.
                rng.GetBytes(buff);
                // Set config Key for module lock
                err = SetConfigKeyCommand(A71chConfigKeyIndexP2.CFG_KEY_IDX_MODULE_LOCK, A70WrappingIndicatorP2.UNWRAPPED, buff, dutId);
                // Lock plain injection
                err = LockPlainInjectionCommand(dutId);
                // Freeze module (don't erase module possible anymore)
                err = FreezeModuleCommand(dutId);
                // Lock module (don't change module state anymore)
                err = LockModuleCommand(dutId);
            }
            // Only the last command's status, or the locked-module error, reaches the caller;
            // failures in earlier steps show only in the log.
            return err;
        }
        // Function is used to get challenge
        public A70ApduErrorCode GetChallengeCommand(int dutId, out byte[] challengeData)
        {
            // P2 CHALLENGE on the information instruction, with isRetryEnabled at its default
            // true. The reply replaces the 16-byte buffer, and ProcessModuleUnlocking decrypts it
            // with the unlock key.
            var err = A70ApduErrorCode.ERROR_UNKNOWN;
            challengeData = new byte[16];

            // Send corresponpding APDU command
            ObsariaA70CommandStructure getChallengeCommand = new ObsariaA70CommandStructure();
            getChallengeCommand.CLA = 0x80;
            getChallengeCommand.INS = 0x91;
            getChallengeCommand.P1 = 0x00;
            getChallengeCommand.P2 = Convert.ToByte(A71chModuleInfoTypeP2.CHALLENGE);
            getChallengeCommand.Lc = 0x00;
            getChallengeCommand.Data = new byte[1];

            err = SendApduCommand(getChallengeCommand, true, out challengeData, dutId, MethodBase.GetCurrentMethod().Name);
            if ((challengeData == null) && (A70ApduErrorCode.ERROR_OK == err))
            {
                err = A70ApduErrorCode.ERROR_UNEXPECTED_RESPONSE_VALUE;
            }

            if (A70ApduErrorCode.ERROR_OK != err)
            {
                Logger.Error("DUT{0}: GetChallengeCommand failed with error code {1}", dutId, err);
            }
            return err;
        }
        public A70ApduErrorCode UnlockModuleCommand(int dutId, byte[] unlockCode)
        {
            // Sends the first 16 bytes of unlockCode with P2 UNLOCK_MODULE; Array.Copy throws if
            // fewer are given. Retries are off, so one non-OK status returns
            // ERROR_UNEXPECTED_RESPONSE_VALUE; repeating is left to ProcessModuleUnlocking, which
            // fetches a new challenge before each attempt.
            var err = A70ApduErrorCode.ERROR_UNKNOWN;
            byte[] responseData;

            // Send corresponpding APDU command
            ObsariaA70CommandStructure unlockModuleCommand = new ObsariaA70CommandStructure();
            unlockModuleCommand.CLA = 0x80;
            unlockModuleCommand.INS = 0x92;
            unlockModuleCommand.P1 = 0x00;
            unlockModuleCommand.P2 = Convert.ToByte(A71chSetModuleFlavorP2.UNLOCK_MODULE);
            unlockModuleCommand.Lc = 0x10;
            unlockModuleCommand.Data = new byte[16];
            Array.Copy(unlockCode, unlockModuleCommand.Data, 16);

            err = SendApduCommand(unlockModuleCommand, false, out responseData, dutId, MethodBase.GetCurrentMethod().Name, false);
            if (err != A70ApduErrorCode.ERROR_OK)
            {
                Logger.Error(" DUT:{0} - UnlockModuleCommand failed with error code {1} ", dutId, err);
            }
            return err;
        }

        // Function is used to unlook module i.e command to change state is enabled
        public A70ApduErrorCode ProcessModuleUnlocking(int dutId, byte[] key)
        {
            ObsariaA71CHHelperP2 obsariaA70chHelper;
            byte[] challengeData;
            var err = A70ApduErrorCode.ERROR_UNKNOWN;
            // The limit here comes from A71chNumberOfAttempts, not the P2 variant the senders use.
            byte attemptCount = 0;
            while (attemptCount < Convert.ToByte(A71chNumberOfAttempts.DUE_TO_STATUS_ERROR))
            {
                // A failed challenge ends the loop with that error, without another attempt.
                err = GetChallengeCommand(dutId, out challengeData);
                if (err != A70ApduErrorCode.ERROR_OK)
                {
                    Logger.Error(" DUT{0}: Failed to unlock module due to GetChallenge command", dutId);
                    break;
                }

                obsariaA70chHelper = new ObsariaA71CHHelperP2();

                // Decrypt challenge with the unlock key
                var decryptedData = obsariaA70chHelper.AES_Decrypt(challengeData, key);

                // The decrypted challenge is the unlock code, so every pass derives a new one from
                // the challenge it has just fetched.
                err = UnlockModuleCommand(dutId, decryptedData);
                if (err != A70ApduErrorCode.ERROR_OK)
                {
                    attemptCount++;
                    // If the limit were 3, failures on passes 1 and 2 would retry and a third
                    // failure would return ERROR_CONSUMED_NUMBER_OF_ATTEMPTS.
                    if (attemptCount < Convert.ToByte(A71chNumberOfAttempts.DUE_TO_STATUS_ERROR))
                    {
                        Logger.Info(" DUT{0}: Retry once more to unlock module.",dutId);
                        continue;
                    }
                    Logger.Error(" DUT{0}: Failed to unlock module due to UnlockModule command.", dutId);
                    err = A70ApduErrorCode.ERROR_CONSUMED_NUMBER_OF_ATTEMPTS;
                    break;
                }
                err = A70ApduErrorCode.ERROR_OK;
                break;
            }
            return err;
        }      
        

        public virtual A70ApduErrorCode StartCommunicationWithDevice(IAlgoI2CApi api, out I2CApiResponseFifo response)
        {
            // Brings up the link in three steps, each gating the next: soft reset, answer-to-reset
            // read, parameter exchange. The caller's api object performs the two FIFO reads, while
            // the acknowledge byte and the soft reset go through the smart-card transport.
            // response holds the result of the last step reached.
            A70ApduErrorCode err = A70ApduErrorCode.ERROR_OK;
            // The acknowledge byte precedes the soft reset just as it precedes every command block
            // in the senders above.
            _obsariaSmartCard.SendByte(A7_SC_P2_PROTOCOL_LAYER.BLOCK_ACK, (uint)A7_SC_P2_PROTOCOL_LIMITS.DELAY_US);

            // The soft-reset reply replaces the out value, so on a reset failure the caller sees
            // this reply.
            response = _obsariaSmartCard.SoftReset();

            // The reply must start with 0x01 0x00 and report no failure; its first two bytes are
            // indexed before Fail is consulted, so it must carry at least two bytes.
            if ((response.ResponseData[0] != 0x01) || (response.ResponseData[1] != 0x00) || (response.Fail == true))
            {
                err = A70ApduErrorCode.ERROR_DEVICE_WRONG_SOFT_RESET;
            }
            else
            {
                // Answer To Reset
                response = api.ReadFifoData((UInt16)A7_SC_P1_CODES.CMD_ATR, (UInt16)0xFFFF, (uint)A7_SC_P2_PROTOCOL_LIMITS.DELAY_US);
                
                Logger.Info(" #####  Read Answer to Reset() - Length: {0:X2}",response.ResponseData.Length);
                _obsariaSmartCard.WriteBufferToLogFile(" #####  Read Answer to Reset(): ", response.ResponseData);
                // Device info starts after the first two answer-to-reset bytes and is extracted
                // only when the reply is longer than four bytes; a 20-byte reply hands bytes 2 to
                // 19, 18 bytes, to ExtractDeviceInfoToLogFile.
                if (response.ResponseData.Length > 4)
                {
                    byte[] deviceInfoData = new byte[response.ResponseData.Length - 2];
                    Array.Copy(response.ResponseData, 2, deviceInfoData, 0, response.ResponseData.Length - 2);
                    _obsariaSmartCard.ExtractDeviceInfoToLogFile(deviceInfoData);
                }
        
                // A failed answer-to-reset read is reported as ERROR_DEVICE_SOFT_RESET, apart from
                // the wrong-content error of the reset itself.
                if (response.Fail == true)
                {
                    err = A70ApduErrorCode.ERROR_DEVICE_SOFT_RESET;
                }
                else
                {
                    // Parameter exchange
                    response = api.ReadFifoData((UInt16)A7_SC_P1_CODES.CMD_PAR, 2, (uint)A7_SC_P2_PROTOCOL_LIMITS.DELAY_US);
                    // Both reply bytes are logged before Fail is checked, so this read must return
                    // at least two bytes.
                    Logger.Info(" #####  Parameter Exchange(): {0:X2}-{1:X2}", response.ResponseData[0], response.ResponseData[1]);
                    // The exchange succeeds only when the read reports no failure and the reply is
                    // exactly 0x01 0xCC.
                    if (response.Fail == true)
                    {
                        err = A70ApduErrorCode.ERROR_DEVICE_PARAM_EXCHANGE;
                    }
                    else if ((response.ResponseData[0] != 0x01) || (response.ResponseData[1] != 0xCC))
                    {
                        err = A70ApduErrorCode.ERROR_DEVICE_WRONG_PARAM;
                    }
                    else
                    {
                        err = A70ApduErrorCode.ERROR_OK;
                    }
                }
            }
            return err;
        }
    } //end of ObsariaA70ApduCommands
}
