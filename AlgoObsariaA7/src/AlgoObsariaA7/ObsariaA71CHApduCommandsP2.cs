/*
 * Serializes smart-card command structures into raw byte frames and exchanges them with a device
 * through the smart-card object. Each reply's two status bytes are turned into an
 * A71chApduErrorCodeP2 value. Most commands fill an ObsariaA71CHCommandStructure and pass it to
 * SendApduCommand, which retries when the status is not OK and collects the reply data.
 * General-purpose (GP) storage reads and writes go through two chunking senders that split a
 * transfer into frames of at most 249 data bytes, each frame with its own retry count.
 * Higher-level routines chain these commands for key injection, secure-channel key loading and
 * authentication, module unlocking, and erasing, freezing and locking a module. Each command frame
 * is sent with the same three calls: send a byte, block write, block read.
 */
using System;
using System.IO;
using AlgoI2CPhy;
using ViperExceptions;
using System.Security.Cryptography;
using Performance;

namespace AlgoObsariaA7
{
    /// <summary>
    /// Holds one device connection. Every frame travels over the smart-card object given to the
    /// constructor. Outcomes come back as A71chApduErrorCodeP2 values and failures are logged, so a
    /// bad status word does not throw. Most methods are virtual, so a subclass can replace
    /// individual commands.
    /// </summary>
    [Serializable()]
    public class ObsariaA71CHApduCommandsP2
    {
        /// <summary>
        /// Command header and payload. The private GetBytesFromStructure writes the fields in
        /// declaration order. Lc works only as a switch there: when it is zero the frame is just
        /// the four header bytes and Data is ignored, so Data may be null. When Lc is non-zero, the
        /// Lc byte and the whole Data array are written whatever its length. SetGpDataCommand
        /// relies on this to pass far more bytes than Lc states.
        /// </summary>
        public struct ObsariaA71CHCommandStructure
        {
            public byte CLA;
            public byte INS;
            public byte P1;
            public byte P2;
            /// <summary>
            /// A single byte, so one frame can state at most 255 data bytes; the GP storage senders
            /// keep each frame at 249 data bytes or fewer.
            /// </summary>
            public byte Lc;
            public byte[] Data;
        }
        /// <summary>
        /// One logger shared by all instances; every failure path in this class logs through it,
        /// with the DUT id as the first argument.
        /// </summary>
        protected static readonly DataIO.Logger.DAIOLogger Logger = DataIO.Logger.DAIOLogManager.GetCurrentClassLogger();
        public ObsariaA71DataP2 _i2CA71chData;
        /// <summary>
        /// Carries every frame and the reset handshake. No method here opens or closes it.
        /// </summary>
        public ObsariaA71chSmartCardP2 _obsariaSmartCard;

        /// <summary>
        /// Stores both references without checking them; a null smart-card object only fails when
        /// the first exchange is attempted.
        /// </summary>
        public ObsariaA71CHApduCommandsP2(ObsariaA71DataP2 i2CA71chData, ObsariaA71chSmartCardP2 obsariaSmartCard)
        {
            _i2CA71chData = i2CA71chData;
            _obsariaSmartCard = obsariaSmartCard;
        }
        /// <summary>
        /// Builds the raw frame: CLA, INS, P1, P2, then Lc followed by every byte of Data, but only
        /// if Lc is non-zero. Example: CLA 0x80, INS 0x14, P1 2, P2 0 and Lc 0 give the 4-byte
        /// frame 80 14 02 00. With Lc 2 and Data {0x00, 0x40} the frame is 6 bytes. BinaryWriter
        /// writes a byte as one byte and a byte array as its raw contents, with no length prefix.
        /// </summary>
        private static byte[] GetBytesFromStructure(ObsariaA71CHCommandStructure obj)
        {
            byte[] retData;
            using (MemoryStream memoryBuffer = new MemoryStream())
            {
                using (BinaryWriter binaryWriter = new BinaryWriter(memoryBuffer, System.Text.Encoding.UTF8))
                {
                    binaryWriter.Write(obj.CLA);
                    binaryWriter.Write(obj.INS);
                    binaryWriter.Write(obj.P1);
                    binaryWriter.Write(obj.P2);

                    // A zero Lc drops the data field entirely. That is why commands without a
                    // payload can leave Data null or set it to a throwaway one-byte array.
                    if (obj.Lc != 0)
                    {
                        binaryWriter.Write(obj.Lc);
                        binaryWriter.Write(obj.Data);
                    }
                }
                // Read after the using block has disposed, and so flushed, the writer;
                // MemoryStream.ToArray still returns the contents of a closed stream.
                retData = memoryBuffer.ToArray();
            }
            return retData;
        }
        /// <summary>
        /// Serializes one secure-channel key record in the order PutKeyCommand concatenates: type,
        /// component length, key length, key bytes, check length, check bytes. Arrays are written
        /// raw. Each scalar takes as many bytes as its declared type in A71chScpKeys. The UTF-8
        /// encoding argument only affects string and char writes.
        /// </summary>
        public static byte[] GetBytesFromStructure(A71chScpKeys obj)
        {
            byte[] retData;
            using (MemoryStream memoryBuffer = new MemoryStream())
            {
                using (BinaryWriter binaryWriter = new BinaryWriter(memoryBuffer, System.Text.Encoding.UTF8))
                {
                    binaryWriter.Write(obj.keyType);
                    binaryWriter.Write(obj.keyComponentLength);
                    binaryWriter.Write(obj.keyLength);
                    binaryWriter.Write(obj.keyValue);
                    binaryWriter.Write(obj.keyCheckLength);
                    binaryWriter.Write(obj.keyCheckValue);
                }
                retData = memoryBuffer.ToArray();
            }
            return retData;
        }
        /// <summary>
        /// Central sender used by most commands. On each attempt it serializes the frame, sends it,
        /// reads the reply and combines SW1 and SW2 into one status word. When isRetryEnabled is
        /// true, a status other than STATUS_OK is retried up to the DUE_TO_STATUS_ERROR count.
        /// Otherwise the first bad status returns ERROR_UNEXPECTED_RESPONSE_VALUE. dutId and
        /// methodName are used only for log text.
        /// </summary>
        public virtual A71chApduErrorCodeP2 SendApduCommand(ObsariaA71CHCommandStructure apdu, bool responseDataExpected, out byte[] responseData, int dutId, string methodName, bool isRetryEnabled = true)
        {
            A71chApduErrorCodeP2 applicationErrorCode = A71chApduErrorCodeP2.ERROR_UNKNOWN;
            ushort sw1Sw2 = 0;
            // Counts failed attempts; a byte is enough because the limit is converted to a byte
            // for every comparison.
            byte numberOfRetries = 0;
            ScReturn retVal;
            // Reply bytes accumulate here and become responseData on every return path. Callers
            // therefore get an empty array, not null, when nothing was collected.
            System.Collections.Generic.List<byte> responseDataArray = new System.Collections.Generic.List<byte>();
            ObsariaA71CHHelperP2 helper = new ObsariaA71CHHelperP2();

            if ((apdu.INS == 0x91) && (apdu.P1 == 0) && (apdu.P2 == 0x03))
            {
                helper.InitializeAppletInfo(out responseData);
            }
            else if ((apdu.INS == 0x91) && (apdu.P1 == 0) && (apdu.P2 == 0x04))
            {
                helper.InitializeCredentialInfoMap(out responseData);
            }
            // A do-while, so the frame goes out at least once before the attempt limit is checked.
            do
            {
                // Every attempt repeats the full three-call exchange with identical frame bytes;
                // nothing in the frame changes between attempts.
                _obsariaSmartCard.ObsariaA71ChSendByte(15, 200);
                _obsariaSmartCard.ObsariaA71ChBlockWrite(GetBytesFromStructure(apdu));
                retVal = _obsariaSmartCard.ObsariaA71ChBlockRead(200, false);
                // The status word takes SW1 as its high byte and SW2 as its low byte. Example: SW1
                // 0x6A and SW2 0x82 give 0x6A82, which is then compared with STATUS_OK as a
                // ushort.
                sw1Sw2 = retVal.Sw1;
                sw1Sw2 <<= 8;
                sw1Sw2 |= retVal.Sw2;

                if (sw1Sw2 != Convert.ToUInt16(ObsariaA71chCommandStatusP2.STATUS_OK))
                {
                    numberOfRetries++;
                    // With retries enabled, a failure is only logged at Info level, and the loop
                    // condition decides whether another attempt follows.
                    if (isRetryEnabled)
                    {
                        Logger.Info(" DUT:{0} - Another attempt to send {1} due to status error 0x{2:X} ", dutId, methodName, sw1Sw2);
                    }
                    else
                    {
                        // Single-shot mode: the first bad status ends the call and skips the
                        // attempts check below. The caller therefore sees
                        // ERROR_UNEXPECTED_RESPONSE_VALUE, not ERROR_CONSUMED_NUMBER_OF_ATTEMPTS.
                        applicationErrorCode = A71chApduErrorCodeP2.ERROR_UNEXPECTED_RESPONSE_VALUE;
                        goto ReturnTag;
                    }
                }
                else
                {
                    applicationErrorCode = A71chApduErrorCodeP2.ERROR_OK;

                    // Reply data is kept only when the caller asked for it and the read returned a
                    // buffer. Otherwise responseData is empty even on success.
                    if ((responseDataExpected == true) && (retVal.RetData != null))
                    {
                        responseDataArray.AddRange(retVal.RetData);
                    }
                    // Jumping past the loop condition leaves numberOfRetries below the limit, so
                    // the check after the label keeps ERROR_OK.
                    goto EndDoWhileTag;
                }
            }
            while (numberOfRetries < Convert.ToByte(A71chNumberOfAttemptsP2.DUE_TO_STATUS_ERROR));
        EndDoWhileTag:;
            // True only when every attempt failed. Example: with a limit of 3, three bad statuses
            // raise the counter to 3, the loop ends, and the result becomes
            // ERROR_CONSUMED_NUMBER_OF_ATTEMPTS.
            if (numberOfRetries >= Convert.ToByte(A71chNumberOfAttemptsP2.DUE_TO_STATUS_ERROR))
            {
                applicationErrorCode = A71chApduErrorCodeP2.ERROR_CONSUMED_NUMBER_OF_ATTEMPTS;
            }
        ReturnTag:;
            responseData = responseDataArray.ToArray();
            return applicationErrorCode;
        }
        /// <summary>
        /// Writes a payload of any length by splitting it into frames of at most 249 data bytes.
        /// The start offset is read back from P1/P2 of the serialized frame and advanced by each
        /// chunk, so every chunk carries its own target offset. If one chunk uses up its attempts,
        /// the method returns ERROR_CONSUMED_NUMBER_OF_ATTEMPTS and sends no later chunks; earlier
        /// chunks stay written. An empty payload sends nothing and returns ERROR_OK.
        /// </summary>
        public virtual A71chApduErrorCodeP2 SendSetGpDataApduCommand(ObsariaA71CHCommandStructure apdu, int dutId, string methodName)
        {
            A71chApduErrorCodeP2 applicationErrorCode = A71chApduErrorCodeP2.ERROR_OK;
            byte numberOfRetries = 0;
            ushort sw1Sw2;

            const byte Const_GpSetDataLength = 249;
            int dataIndex = 0;

            // Serialized once to recover the header and payload. Bytes 0-1 are CLA and INS, 2-3
            // the big-endian offset, 4 the Lc byte (not reused), and the payload starts at index
            // 5.
            byte[] apduBuf = GetBytesFromStructure(apdu);

            // Offset = P1 × 256 + P2. Example: P1 0x01 and P2 0x20 give 0x0120, which is 288.
            int gpDataOfset = (Convert.ToUInt16((Convert.ToUInt16(apduBuf[2]) << Convert.ToUInt16(8))
                                    | Convert.ToUInt16(apduBuf[3])));

            // The payload length excludes the five header bytes. This holds only when Lc was
            // non-zero, so that the serializer emitted Lc and Data.
            int gpDataLenth = apduBuf.Length - 5;

            while (dataIndex < gpDataLenth)
            {
                numberOfRetries = 0;

                // The strict < sends a full chunk only when bytes remain after it, so the last
                // piece may be exactly 249 bytes. Example: 300 bytes at offset 0x0100 go out as
                // 249 bytes at 0x0100, then 51 bytes at 0x01F9. 498 bytes go out as two 249-byte
                // chunks, the second through the else branch.
                if (dataIndex + Const_GpSetDataLength < gpDataLenth)
                {
                    // Frame layout: CLA, INS, offset high, offset low, chunk length, then the
                    // chunk bytes.
                    byte[] chunkFrame = new byte[Const_GpSetDataLength + 5];

                    chunkFrame[0] = apduBuf[0];
                    chunkFrame[1] = apduBuf[1];
                    chunkFrame[2] = ((byte)(gpDataOfset >> 8));
                    chunkFrame[3] = ((byte)gpDataOfset);
                    chunkFrame[4] = Const_GpSetDataLength;
                    Array.Copy(apduBuf, dataIndex + 5, chunkFrame, 5, Const_GpSetDataLength);

                    // Index and offset advance before the send. On failure the method returns, so
                    // the advanced values are never used for a retry.
                    dataIndex += Const_GpSetDataLength; // 249
                    gpDataOfset += Const_GpSetDataLength;

                    // Retry loop for one chunk: a good status breaks out to the next chunk. The
                    // counter reset at the top of the outer loop gives every chunk the full number
                    // of attempts.
                    while (numberOfRetries < Convert.ToByte(A71chNumberOfAttemptsP2.DUE_TO_STATUS_ERROR))
                    {

                        _obsariaSmartCard.ObsariaA71ChSendByte(15, 200);

                        _obsariaSmartCard.ObsariaA71ChBlockWrite(chunkFrame);

                        ScReturn retVal = _obsariaSmartCard.ObsariaA71ChBlockRead(200, false);
                        sw1Sw2 = (ushort)((retVal.Sw1 << 8) | (retVal.Sw2));

                        if (sw1Sw2 == Convert.ToUInt16(ObsariaA71chCommandStatusP2.STATUS_OK))
                        {
                            break;
                        }
                        numberOfRetries++;
                        if (numberOfRetries >= Convert.ToByte(A71chNumberOfAttemptsP2.DUE_TO_STATUS_ERROR))
                        {
                            applicationErrorCode = A71chApduErrorCodeP2.ERROR_CONSUMED_NUMBER_OF_ATTEMPTS;
                            goto ReturnTag;
                        }
                    }
                }
                else
                {
                    // Fits in a byte because this branch runs only when at most 249 bytes remain.
                    byte lastGpSetDataLength = (byte)(gpDataLenth - dataIndex);
                    byte[] chunkFrame = new byte[lastGpSetDataLength + 5];

                    chunkFrame[0] = apduBuf[0];
                    chunkFrame[1] = apduBuf[1];
                    chunkFrame[2] = ((byte)(gpDataOfset >> 8));
                    chunkFrame[3] = ((byte)gpDataOfset);
                    chunkFrame[4] = lastGpSetDataLength;

                    Array.Copy(apduBuf, dataIndex + 5, chunkFrame, 5, lastGpSetDataLength);

                    // Setting the index to the total length ends the outer loop once this chunk
                    // succeeds.
                    dataIndex = gpDataLenth;

                    while (numberOfRetries < Convert.ToByte(A71chNumberOfAttemptsP2.DUE_TO_STATUS_ERROR))
                    {
                        _obsariaSmartCard.ObsariaA71ChSendByte(15, 200);
                        _obsariaSmartCard.ObsariaA71ChBlockWrite(chunkFrame);

                        ScReturn retVal = _obsariaSmartCard.ObsariaA71ChBlockRead(200, false);

                        sw1Sw2 = (ushort)((retVal.Sw1 << 8) | (retVal.Sw2));

                        if (sw1Sw2 == Convert.ToUInt16(ObsariaA71chCommandStatusP2.STATUS_OK))
                        {
                            break;
                        }
                        numberOfRetries++;
                        if (numberOfRetries >= Convert.ToByte(A71chNumberOfAttemptsP2.DUE_TO_STATUS_ERROR))
                        {
                            applicationErrorCode = A71chApduErrorCodeP2.ERROR_CONSUMED_NUMBER_OF_ATTEMPTS;
                            goto ReturnTag;
                        }
                    }
                }
            }
       ReturnTag:;
            return applicationErrorCode;
        }
        /// <summary>
        /// Reads responseDataLength bytes from GP storage in requests of at most 249 bytes and
        /// copies each reply into its place in responseData. Only CLA, INS and the offset are taken
        /// from the given frame. Attempts are counted per chunk. Using them up returns
        /// ERROR_CONSUMED_NUMBER_OF_ATTEMPTS, with responseData filled only up to the failed chunk
        /// and zeros after it.
        /// </summary>
        public virtual A71chApduErrorCodeP2 SendGetGpDataApduCommand(ObsariaA71CHCommandStructure apdu, out byte[] responseData, ushort responseDataLength, int dutId, string methodName)
        {
            A71chApduErrorCodeP2 applicationErrorCode = A71chApduErrorCodeP2.ERROR_OK;
            byte numberOfRetries = 0;
            ushort sw1Sw2;

            const byte constGpgetDataLength = 249;
            int dataIndex = 0;

            byte[] apduBuf = GetBytesFromStructure(apdu);

            int gpDataOfset = Convert.ToUInt16((Convert.ToUInt16(apduBuf[2]) << Convert.ToUInt16(8))
                                    | Convert.ToUInt16(apduBuf[3]));

            // Allocated to the full requested length up front, so the output has that size on
            // every return. A length of zero sends no request at all.
            responseData = new byte[responseDataLength];

            while (dataIndex < responseDataLength)
            {
                numberOfRetries = 0;

                // Same split rule as the write path. Example: 500 bytes become requests of 249,
                // 249 and 2 bytes at offsets +0, +249 and +498.
                if (dataIndex + constGpgetDataLength < responseDataLength)
                {
                    // Seven-byte request: CLA, INS, offset high, offset low, data length 2, then 0
                    // and the number of bytes wanted.
                    byte[] chunkFrame = new byte[7];
                    chunkFrame[0] = apduBuf[0];
                    chunkFrame[1] = apduBuf[1];
                    chunkFrame[2] = (byte)(gpDataOfset >> 8);
                    chunkFrame[3] = ((byte)gpDataOfset);
                    chunkFrame[4] = 2;
                    chunkFrame[5] = 0;
                    chunkFrame[6] = constGpgetDataLength; //249

                    while (numberOfRetries < Convert.ToByte(A71chNumberOfAttemptsP2.DUE_TO_STATUS_ERROR))
                    {

                        _obsariaSmartCard.ObsariaA71ChSendByte(15, 200);
                        _obsariaSmartCard.ObsariaA71ChBlockWrite(chunkFrame);

                        ScReturn retVal = _obsariaSmartCard.ObsariaA71ChBlockRead(200, false);

                        sw1Sw2 = (ushort)((retVal.Sw1 << 8) | (retVal.Sw2));
                        if (sw1Sw2 != Convert.ToUInt16(ObsariaA71chCommandStatusP2.STATUS_OK))
                        {
                            numberOfRetries++;
                        }
                        else
                        {
                            // Copies exactly the requested count from the reply, which must hold
                            // at least that many bytes or Array.Copy throws. Index and offset
                            // advance only on a good status, so a retried request asks for the
                            // same range again.
                            Array.Copy(retVal.RetData, 0, responseData, dataIndex, constGpgetDataLength);
                            dataIndex = dataIndex + constGpgetDataLength; //249
                            gpDataOfset = gpDataOfset + constGpgetDataLength;
                            break;
                        }
                        if (numberOfRetries >= Convert.ToByte(A71chNumberOfAttemptsP2.DUE_TO_STATUS_ERROR))
                        {
                            applicationErrorCode = A71chApduErrorCodeP2.ERROR_CONSUMED_NUMBER_OF_ATTEMPTS;
                            goto ReturnTag;
                        }
                    }
                }
                else
                {
                    // At most 249 bytes remain here, so the cast to byte keeps the value.
                    byte lastGpDataLength = (byte)(responseDataLength - dataIndex);

                    byte[] chunkFrame = new byte[7];
                    chunkFrame[0] = apduBuf[0];
                    chunkFrame[1] = apduBuf[1];
                    chunkFrame[2] = (byte)(gpDataOfset >> 8);
                    chunkFrame[3] = (byte)gpDataOfset;
                    chunkFrame[4] = 2;
                    chunkFrame[5] = 0;
                    chunkFrame[6] = lastGpDataLength;


                    while (numberOfRetries < Convert.ToByte(A71chNumberOfAttemptsP2.DUE_TO_STATUS_ERROR))
                    {

                        _obsariaSmartCard.ObsariaA71ChSendByte(15, 200);

                        _obsariaSmartCard.ObsariaA71ChBlockWrite(chunkFrame);

                        ScReturn retVal = _obsariaSmartCard.ObsariaA71ChBlockRead(200, false);

                        sw1Sw2 = (ushort)((retVal.Sw1 << 8) | (retVal.Sw2));

                        if (sw1Sw2 != Convert.ToUInt16(ObsariaA71chCommandStatusP2.STATUS_OK))
                        {
                            numberOfRetries++;
                        }
                        else
                        {
                            Array.Copy(retVal.RetData, 0, responseData, dataIndex, lastGpDataLength);
                            // Marks the read complete so that the outer loop ends.
                            dataIndex = responseDataLength;
                            break;
                        }
                        if (numberOfRetries >= Convert.ToByte(A71chNumberOfAttemptsP2.DUE_TO_STATUS_ERROR))
                        {
                            applicationErrorCode = A71chApduErrorCodeP2.ERROR_CONSUMED_NUMBER_OF_ATTEMPTS;
                            goto ReturnTag;
                        }
                    }
                }
            }
        ReturnTag:;
            return applicationErrorCode;
        }
        /// <summary>
        /// Sends one select frame directly rather than through SendApduCommand. There is no retry
        /// and the status word is not checked, so the method returns ERROR_OK whenever the exchange
        /// does not throw. The first two reply data bytes are returned; PutModuleInUnsableState
        /// passes the second to IsDebugModeOn. A reply with fewer than two data bytes makes the
        /// indexing throw.
        /// </summary>
        public virtual A71chApduErrorCodeP2 SelectCommand(out byte[] appletAndDebugInfo, int dutId)
        {
            A71chApduErrorCodeP2 applicationErrorCode = A71chApduErrorCodeP2.ERROR_OK;
            appletAndDebugInfo = new byte[2];
            ScReturn retVal;
            ObsariaA71CHCommandStructure apdu = new ObsariaA71CHCommandStructure();
            apdu.CLA = 0;
            apdu.INS = 0xA4;
            apdu.P1 = 0x04;
            apdu.P2 = 0x00;
            apdu.Lc = 0x05;
            apdu.Data = new byte[] { 0x61, 0x37, 0x31, 0x63, 0x68};

            _obsariaSmartCard.ObsariaA71ChSendByte(15, 200);
            _obsariaSmartCard.ObsariaA71ChBlockWrite(GetBytesFromStructure(apdu));
            retVal = _obsariaSmartCard.ObsariaA71ChBlockRead(200, false);

            appletAndDebugInfo[0] = retVal.RetData[0];
            appletAndDebugInfo[1] = retVal.RetData[1];

            return applicationErrorCode;
        }
        /// <summary>
        /// Header-only frame: Lc is 0, so the one-byte Data is not sent. P2 carries the FULL_RESET
        /// flavor. The result from SendApduCommand is returned and logged on failure.
        /// </summary>
        public virtual A71chApduErrorCodeP2 EraseModuleCommand(int dutId)
        {
            A71chApduErrorCodeP2 applicationErrorCode = A71chApduErrorCodeP2.ERROR_UNKNOWN;
            byte[] emptyDataBuff;

            ObsariaA71CHCommandStructure apdu = new ObsariaA71CHCommandStructure();
            apdu.CLA = 0x80;
            apdu.INS = 0x94;
            apdu.P1 = 0x00;
            apdu.P2 = Convert.ToByte(A71chResetFlavorP2.FULL_RESET);
            apdu.Lc = 0x00;
            apdu.Data = new byte[1];
            applicationErrorCode = SendApduCommand(apdu, false, out emptyDataBuff, dutId, System.Reflection.MethodBase.GetCurrentMethod().Name, true);

            if (applicationErrorCode != A71chApduErrorCodeP2.ERROR_OK)
            {
                Logger.Error(" DUT:{0} - Failed to send {1} with error code {2} ", dutId, System.Reflection.MethodBase.GetCurrentMethod().Name, applicationErrorCode.ToString());
            }
            return applicationErrorCode;
        }
        /// <summary>
        /// Header-only frame built like EraseModuleCommand, with the fixed value 0xDD in P2.
        /// </summary>
        public virtual A71chApduErrorCodeP2 FreezeModuleCommand(int dutId)
        {
            A71chApduErrorCodeP2 applicationErrorCode = A71chApduErrorCodeP2.ERROR_UNKNOWN;
            byte[] emptyDataBuff;

            ObsariaA71CHCommandStructure apdu = new ObsariaA71CHCommandStructure();
            apdu.CLA = 0x80;
            apdu.INS = 0x93;
            apdu.P1 = 0x00;
            apdu.P2 = 0xDD;
            apdu.Lc = 0x00;
            apdu.Data = new byte[1];
            applicationErrorCode = SendApduCommand(apdu, false, out emptyDataBuff, dutId, System.Reflection.MethodBase.GetCurrentMethod().Name, true);

            if (applicationErrorCode != A71chApduErrorCodeP2.ERROR_OK)
            {
                Logger.Error(" DUT:{0} - Failed to send {1} with error code {2} ", dutId, System.Reflection.MethodBase.GetCurrentMethod().Name, applicationErrorCode.ToString());
            }
            return applicationErrorCode;
        }
        /// <summary>
        /// Loads a configuration key into the slot in P1, with the wrapping indicator in P2 and the
        /// key as data. Length depends on the indicator: 16 bytes unwrapped, 24 wrapped; any other
        /// indicator skips the check. A length error returns without sending anything.
        /// </summary>
        public virtual A71chApduErrorCodeP2 SetConfigKeyCommand(A71chConfigKeyIndexP2 configKeyIndex, A70WrappingIndicatorP2 wrappingIndicator, byte[] keyToInject, int dutId)
        {
            A71chApduErrorCodeP2 applicationErrorCode = A71chApduErrorCodeP2.ERROR_UNKNOWN;

            if (((wrappingIndicator == A70WrappingIndicatorP2.UNWRAPPED) && (keyToInject.Length != 16)) ||
                ((wrappingIndicator == A70WrappingIndicatorP2.WRAPPED) && (keyToInject.Length != 24)))
            {
                applicationErrorCode = A71chApduErrorCodeP2.ERROR_INCORRECT_KEY_LENGTH;
                Logger.Error(" DUT:{0} - Failed to send {1} with error code {2} ", dutId, System.Reflection.MethodBase.GetCurrentMethod().Name, applicationErrorCode.ToString());
            }
            else
            {
                byte[] emptyDataBuff;

                ObsariaA71CHCommandStructure apdu = new ObsariaA71CHCommandStructure();
                apdu.CLA = 0x80;
                apdu.INS = 0x32;
                apdu.P1 = Convert.ToByte(configKeyIndex);
                apdu.P2 = Convert.ToByte(wrappingIndicator);
                // Lc equals the key length; Convert.ToByte throws OverflowException for lengths
                // above 255.
                apdu.Lc = Convert.ToByte(keyToInject.Length);
                apdu.Data = new byte[keyToInject.Length];
                Array.Copy(keyToInject, apdu.Data, keyToInject.Length);
                applicationErrorCode = SendApduCommand(apdu, false, out emptyDataBuff, dutId, System.Reflection.MethodBase.GetCurrentMethod().Name, true);
            }
            if (applicationErrorCode != A71chApduErrorCodeP2.ERROR_OK)
            {
                Logger.Error(" DUT:{0} - Failed to send {1} with error code {2} ", dutId, System.Reflection.MethodBase.GetCurrentMethod().Name, applicationErrorCode.ToString());
            }
            return applicationErrorCode;
        }
        /// <summary>
        /// Header-only set-module frame with the LOCK_MODULE flavor. LockPlainInjectionCommand and
        /// UnlockModuleCommand use the same INS 0x92 with other flavors in P2.
        /// </summary>
        public virtual A71chApduErrorCodeP2 LockModuleCommand(int dutId)
        {
            A71chApduErrorCodeP2 applicationErrorCode = A71chApduErrorCodeP2.ERROR_UNKNOWN;
            byte[] emptyDataBuff;

            ObsariaA71CHCommandStructure apdu = new ObsariaA71CHCommandStructure();
            apdu.CLA = 0x80;
            apdu.INS = 0x92;
            apdu.P1 = 0x00;
            apdu.P2 = Convert.ToByte(A71chSetModuleFlavorP2.LOCK_MODULE);
            apdu.Lc = 0x00;
            apdu.Data = new byte[1];
            applicationErrorCode = SendApduCommand(apdu, false, out emptyDataBuff, dutId, System.Reflection.MethodBase.GetCurrentMethod().Name, true);

            if (applicationErrorCode != A71chApduErrorCodeP2.ERROR_OK)
            {
                Logger.Error(" DUT:{0} - Failed to send {1} with error code {2} ", dutId, System.Reflection.MethodBase.GetCurrentMethod().Name, applicationErrorCode.ToString());
            }
            return applicationErrorCode;
        }
        /// <summary>
        /// Generates or injects the key pair at keyPairIndex, depending on mode. GENERATE_KEYPAIR
        /// sends only the header and never touches keypairToInject, which is why
        /// InjectRandomECCPublicKey can pass null. Both inject modes need a buffer of the right
        /// size.
        /// </summary>
        public virtual A71chApduErrorCodeP2 SetKeyPairCommand(int dutId, byte keyPairIndex, A71chSetKeyPairMode mode, byte[] keypairToInject)
        {
            A71chApduErrorCodeP2 applicationErrorCode = A71chApduErrorCodeP2.ERROR_UNKNOWN;

            // Checked against the count of enum names, so indices 0 to count-1 are accepted
            // whatever the enum values are. Example: with four names, index 4 is rejected with
            // ERROR_INVALID_PARAMETER before any frame is sent.
            if (Enum.GetNames(typeof(A71chKeyPairIndexP2)).Length <= keyPairIndex)
            {
                Logger.Error("DUT{0}: SetKeyPairCommand - Invalid key pair index {1}", dutId, keyPairIndex);
                applicationErrorCode = A71chApduErrorCodeP2.ERROR_INVALID_PARAMETER;
                goto ReturnTag;
            }

            byte[] emptyDataBuff;

            ObsariaA71CHCommandStructure apdu = new ObsariaA71CHCommandStructure();
            apdu.CLA = 0x80;
            apdu.INS = 0x12;
            apdu.P1 = keyPairIndex;
            apdu.P2 = 0x00;

            if (mode == A71chSetKeyPairMode.GENERATE_KEYPAIR)
            {
                apdu.Lc = 0;
            }
            else if (mode == A71chSetKeyPairMode.INJECT_PLAIN_KEYPAIR)
            {
                // Plain injection turns 96 input bytes into a 97-byte data field. Input bytes 0-31
                // are copied first, the constant 0x04 goes at index 32, and input bytes 32-95
                // follow at 33-96. The length check runs after Lc and Data are set but before
                // anything is sent.
                apdu.Lc = 97;
                apdu.Data = new byte[97];
                if (keypairToInject.Length != 96)
                {
                    Logger.Error("DUT{0}: SetKeyPairCommand - Invalid key pair length {1}", dutId, keypairToInject.Length);
                    applicationErrorCode = A71chApduErrorCodeP2.ERROR_INVALID_PARAMETER;
                    goto ReturnTag;
                }
                Array.Copy(keypairToInject, 0, apdu.Data, 0, 32);
                apdu.Data[32] = 0x04;
                Array.Copy(keypairToInject, 32, apdu.Data, 33, 64);
            }
            else if (mode == A71chSetKeyPairMode.INJECT_WRAPPED_KEYPAIR)
            {
                // Needs at least 105 bytes: Array.Copy throws ArgumentException on a shorter
                // buffer, and bytes past 105 are not sent.
                apdu.Lc = 105;
                apdu.Data = new byte[105];
                Array.Copy(keypairToInject, 0, apdu.Data, 0, 105);

            }
            // A mode matching none of the branches leaves Lc at its default 0, so only the header
            // is sent.
            applicationErrorCode = SendApduCommand(apdu, false, out emptyDataBuff, dutId, System.Reflection.MethodBase.GetCurrentMethod().Name, true);

            if (A71chApduErrorCodeP2.ERROR_OK != applicationErrorCode)
            {
                Logger.Error("DUT{0}: SetKeyPairCommand - Setting random key pair failed", dutId);
            }
        ReturnTag:;
            return applicationErrorCode;
        }
        /// <summary>
        /// Reads the key pair at keyPairIndex. keyBuff starts as 65 zero bytes, which is what the
        /// caller gets when the index check fails. After a send it is replaced by whatever reply
        /// bytes SendApduCommand collected, with no length check here.
        /// </summary>
        public virtual A71chApduErrorCodeP2 GetKeyPairCommand(out byte[] keyBuff, int dutId, byte keyPairIndex)
        {
            A71chApduErrorCodeP2 applicationErrorCode = A71chApduErrorCodeP2.ERROR_UNKNOWN;
            keyBuff = new byte[65];

            if (Enum.GetNames(typeof(A71chKeyPairIndexP2)).Length <= keyPairIndex)
            {
                Logger.Error("DUT{0}: GetKeyPairCommand - Invalid key pair index {1}", dutId, keyPairIndex);
                applicationErrorCode = A71chApduErrorCodeP2.ERROR_INVALID_PARAMETER;
                goto ReturnTag;
            }
            ObsariaA71CHCommandStructure apdu = new ObsariaA71CHCommandStructure();
            apdu.CLA = 0x80;
            apdu.INS = 0x11;
            apdu.P1 = keyPairIndex;
            apdu.P2 = 0x00;
            // With Lc 0 the serializer skips Data, so leaving it null is fine.
            apdu.Lc = 0;

            applicationErrorCode = SendApduCommand(apdu, true, out keyBuff, dutId, System.Reflection.MethodBase.GetCurrentMethod().Name, true);

            if ((keyBuff == null) && (A71chApduErrorCodeP2.ERROR_OK == applicationErrorCode))
            {
                applicationErrorCode = A71chApduErrorCodeP2.ERROR_UNEXPECTED_RESPONSE_VALUE;
            }
            if (A71chApduErrorCodeP2.ERROR_OK != applicationErrorCode)
            {
                Logger.Error("DUT{0}: GetKeyPairCommand - Get key pair failed for index{1}", dutId, keyPairIndex);
            }
            else
            {
                applicationErrorCode = A71chApduErrorCodeP2.ERROR_OK;
            }
        ReturnTag:;
            return applicationErrorCode;
        }
        /// <summary>
        /// Writes length bytes of inputData to GP storage starting at offset;
        /// SendSetGpDataApduCommand does the chunking. The sum is computed in int, so there is no
        /// ushort wrap-around. Offset 4000 with length 100 gives 4100 and is rejected. Offset 4032
        /// with length 64 ends exactly at 4096 and passes.
        /// </summary>
        public virtual A71chApduErrorCodeP2 SetGpDataCommand(int dutId, byte[] inputData, UInt16 offset, UInt16 length)
        {
            A71chApduErrorCodeP2 applicationErrorCode = A71chApduErrorCodeP2.ERROR_OK;
            if ((offset + length) > 4096)
            {
                applicationErrorCode = A71chApduErrorCodeP2.ERROR_INVALID_PARAMETER;
                Logger.Error("DUT{0}: SetGpDataCommand - Boundary limit check failed, offset {1}, length {2}", dutId, offset, length);
            }
            if (A71chApduErrorCodeP2.ERROR_OK == applicationErrorCode)
            {
                ObsariaA71CHCommandStructure apdu = new ObsariaA71CHCommandStructure();
                apdu.CLA = 0x80;
                apdu.INS = 0x72;
                // The offset is split big-endian into P1/P2. Example: 4032 (0x0FC0) gives P1 0x0F
                // and P2 0xC0.
                apdu.P1 = (byte)((offset & 0xFF00) >> 8);
                apdu.P2 = (byte)(offset & 0xFF);        //lower 8b of the offset
                // Lc only needs to be non-zero so that the serializer emits the whole Data array;
                // the chunking sender writes the real length byte into every frame. A length of 0
                // gives an empty payload and nothing is sent.
                apdu.Lc = 0x01;
                apdu.Data = new byte[length];
                // inputData must hold at least length bytes or Array.Copy throws.
                Array.Copy(inputData, 0, apdu.Data, 0, length);
                applicationErrorCode = SendSetGpDataApduCommand(apdu, dutId, System.Reflection.MethodBase.GetCurrentMethod().Name);

                if (A71chApduErrorCodeP2.ERROR_OK != applicationErrorCode)
                {
                    Logger.Error("DUT{0}: SetGpDataCommand - Programming GP storage failed, offset {1}, length {2}", dutId, offset, length);
                }
            }
            return applicationErrorCode;
        }
        /// <summary>
        /// Reads length bytes from GP storage at offset, with the same 4096 bound as the write
        /// path. If the bound check fails, outputGpData stays a zeroed array of the requested
        /// length. Otherwise it is the array filled by SendGetGpDataApduCommand.
        /// </summary>
        public virtual A71chApduErrorCodeP2 GetGpDataCommand(out byte[] outputGpData, int dutId, UInt16 offset, UInt16 length)
        {
            A71chApduErrorCodeP2 applicationErrorCode = A71chApduErrorCodeP2.ERROR_OK;
            outputGpData = new byte[length];
            if ((offset + length) > 4096)
            {
                applicationErrorCode = A71chApduErrorCodeP2.ERROR_INVALID_PARAMETER;
                Logger.Error("DUT{0}: GetGpDataCommand - Boundary limit check failed, offset {1}, length {2}", dutId, offset, length);
            }
            else
            {
                ObsariaA71CHCommandStructure apdu = new ObsariaA71CHCommandStructure();
                apdu.CLA = 0x80;
                apdu.INS = 0x71;
                apdu.P1 = (byte)((offset & 0xFF00) >> 8);
                apdu.P2 = (byte)(offset & 0xFF);
                // The two Data bytes stay zero. The chunked reader builds its own length field and
                // takes only CLA, INS and the offset from this frame.
                apdu.Lc = 0x02;                         //2bytes
                apdu.Data = new byte[2];

                applicationErrorCode = SendGetGpDataApduCommand(apdu, out outputGpData, length, dutId, System.Reflection.MethodBase.GetCurrentMethod().Name);

                if (A71chApduErrorCodeP2.ERROR_OK != applicationErrorCode)
                {
                    Logger.Error("DUT{0}: GetGpDataCommand - Reading GP storage failed, offset {1}, length {2}", dutId, offset, length);
                }
            }
            return applicationErrorCode;
        }
        /// <summary>
        /// Requests the APPLET_INFO module-info block. The initial array, sized to the number of
        /// A71chAppletInfoIndexP2 names, is replaced by the reply bytes, so the caller gets
        /// whatever length the device returned. PutModuleInUnsableState reads index 2 of it.
        /// </summary>
        public virtual A71chApduErrorCodeP2 GetAppletInfoCommand(out byte[] appletInfo, int dutId)
        {
            A71chApduErrorCodeP2 applicationErrorCode = A71chApduErrorCodeP2.ERROR_UNKNOWN;
            appletInfo = new byte[Enum.GetNames(typeof(A71chAppletInfoIndexP2)).Length];
            ObsariaA71CHCommandStructure apdu = new ObsariaA71CHCommandStructure();
            apdu.CLA = 0x80;
            apdu.INS = 0x91;
            apdu.P1 = 0x00;
            apdu.P2 = Convert.ToByte(A71chModuleInfoTypeP2.APPLET_INFO);
            apdu.Lc = 0x00;
            apdu.Data = new byte[1];

            applicationErrorCode = SendApduCommand(apdu, true, out appletInfo, dutId, System.Reflection.MethodBase.GetCurrentMethod().Name, true);

            if ((appletInfo == null) && (A71chApduErrorCodeP2.ERROR_OK == applicationErrorCode))
            {
                applicationErrorCode = A71chApduErrorCodeP2.ERROR_UNEXPECTED_RESPONSE_VALUE;
            }
            if (applicationErrorCode != A71chApduErrorCodeP2.ERROR_OK)
            {
                Logger.Error(" DUT:{0} - Failed to send {1} with error code {2} ", dutId, System.Reflection.MethodBase.GetCurrentMethod().Name, applicationErrorCode.ToString());
            }
            return applicationErrorCode;
        }
        /// <summary>
        /// Header-only freeze of one key pair slot. Unlike the erase commands, it makes no index
        /// check, so any rejection of an out-of-range index comes back as a status error.
        /// </summary>
        public virtual A71chApduErrorCodeP2 FreezeKeyPairCommand(byte keyPairIndex, int dutId)
        {
            A71chApduErrorCodeP2 applicationErrorCode = A71chApduErrorCodeP2.ERROR_UNKNOWN;
            byte[] emptyDataBuff;

            ObsariaA71CHCommandStructure apdu = new ObsariaA71CHCommandStructure();
            apdu.CLA = 0x80;
            apdu.INS = 0x13;
            apdu.P1 = keyPairIndex;
            apdu.P2 = 0x00;
            apdu.Lc = 0x00;
            apdu.Data = new byte[1];
            applicationErrorCode = SendApduCommand(apdu, false, out emptyDataBuff, dutId, System.Reflection.MethodBase.GetCurrentMethod().Name, true);

            if (applicationErrorCode != A71chApduErrorCodeP2.ERROR_OK)
            {
                Logger.Error(" DUT:{0} - Failed to send {1} with error code {2} ", dutId, System.Reflection.MethodBase.GetCurrentMethod().Name, applicationErrorCode.ToString());
            }
            return applicationErrorCode;
        }
        /// <summary>
        /// Header-only freeze of one public key slot. Like FreezeKeyPairCommand, it makes no index
        /// check here.
        /// </summary>
        public virtual A71chApduErrorCodeP2 FreezePublicKeyCommand(byte publicKeyIndex, int dutId)
        {
            A71chApduErrorCodeP2 applicationErrorCode = A71chApduErrorCodeP2.ERROR_UNKNOWN;
            byte[] emptyDataBuff;

            ObsariaA71CHCommandStructure apdu = new ObsariaA71CHCommandStructure();
            apdu.CLA = 0x80;
            apdu.INS = 0x23;
            apdu.P1 = publicKeyIndex;
            apdu.P2 = 0x00;
            apdu.Lc = 0x00;
            apdu.Data = new byte[1];
            applicationErrorCode = SendApduCommand(apdu, false, out emptyDataBuff, dutId, System.Reflection.MethodBase.GetCurrentMethod().Name, true);

            if (applicationErrorCode != A71chApduErrorCodeP2.ERROR_OK)
            {
                Logger.Error(" DUT:{0} - Failed to send {1} with error code {2} ", dutId, System.Reflection.MethodBase.GetCurrentMethod().Name, applicationErrorCode.ToString());
            }
            return applicationErrorCode;
        }
        /// <summary>
        /// Freezes a GP storage range after rounding it through the helper's
        /// AlignGpDataOffsetAndLength. The offset must be below 4096, and the length must fit
        /// between the offset and GP_STORAGE_SIZE. The aligned offset goes into P1/P2 and the
        /// aligned length into the two data bytes, both big-endian.
        /// </summary>
        public virtual A71chApduErrorCodeP2 FreezeGPDataCommand(UInt16 offset, UInt16 length, int dutId)
        {
            A71chApduErrorCodeP2 applicationErrorCode = A71chApduErrorCodeP2.ERROR_UNKNOWN;
            UInt16 alignedOffset = 0;
            UInt16 alignedLength = 0;
            byte[] emptyBuffer;
            ObsariaA71CHHelperP2 obsariaA71ChHelper = new ObsariaA71CHHelperP2();
            if (offset >= 4096)
            {
                applicationErrorCode = A71chApduErrorCodeP2.ERROR_OFFSET_OUT_OF_BOUND;
            }
            else if (length > (Convert.ToUInt16(A71chGeneralStorageP2.GP_STORAGE_SIZE) - offset))
            {
                applicationErrorCode = A71chApduErrorCodeP2.ERROR_LENGTH_OUT_OF_BOUND;
            }
            else
            {
                obsariaA71ChHelper.AlignGpDataOffsetAndLength(offset, length, ref alignedOffset, ref alignedLength);

                ObsariaA71CHCommandStructure apdu = new ObsariaA71CHCommandStructure();
                apdu.CLA = 0x80;
                apdu.INS = 0x73;
                apdu.P1 = Convert.ToByte((alignedOffset & 0xFF00) >> 8);
                apdu.P2 = Convert.ToByte(alignedOffset & 0xFF);
                apdu.Lc = 0x02;
                apdu.Data = new byte[2];
                // Example of the length split: an aligned length of 0x0100 is sent as data bytes
                // 0x01 0x00.
                apdu.Data[0] = Convert.ToByte((alignedLength & 0xFF00) >> 8);
                apdu.Data[1] = Convert.ToByte(alignedLength & 0xFF);
                applicationErrorCode = SendApduCommand(apdu, false, out emptyBuffer, dutId, System.Reflection.MethodBase.GetCurrentMethod().Name, true);
            }
            if (applicationErrorCode != A71chApduErrorCodeP2.ERROR_OK)
            {
                Logger.Error(" DUT:{0} - Failed to send {1} with error code {2} ", dutId, System.Reflection.MethodBase.GetCurrentMethod().Name, applicationErrorCode.ToString());
            }
            return applicationErrorCode;
        }
        /// <summary>
        /// Requests the CREDENTIAL_INFO module-info block; credentialMap receives the reply bytes
        /// exactly as SendApduCommand collected them.
        /// </summary>
        public virtual A71chApduErrorCodeP2 GetCredentialInfoCommand(out byte[] credentialMap, int dutId)
        {
            A71chApduErrorCodeP2 applicationErrorCode = A71chApduErrorCodeP2.ERROR_UNKNOWN;
            UInt16 credentialMapSize = Convert.ToUInt16(Enum.GetNames(typeof(A71chCredentialStatusMapP2)).Length);
            ObsariaA71CHCommandStructure apdu = new ObsariaA71CHCommandStructure();
            apdu.CLA = 0x80;
            apdu.INS = 0x91;
            apdu.P1 = 0x00;
            apdu.P2 = Convert.ToByte(A71chModuleInfoTypeP2.CREDENTIAL_INFO);
            apdu.Lc = 0x00;
            apdu.Data = new byte[1];

            applicationErrorCode = SendApduCommand(apdu, true, out credentialMap, dutId, System.Reflection.MethodBase.GetCurrentMethod().Name, true);

            if ((credentialMap == null) && (A71chApduErrorCodeP2.ERROR_OK == applicationErrorCode))
            {
                applicationErrorCode = A71chApduErrorCodeP2.ERROR_UNEXPECTED_RESPONSE_VALUE;
            }
            if (applicationErrorCode != A71chApduErrorCodeP2.ERROR_OK)
            {
                Logger.Error(" DUT:{0} - Failed to send {1} with error code {2} ", dutId, System.Reflection.MethodBase.GetCurrentMethod().Name, applicationErrorCode.ToString());
            }
            return applicationErrorCode;
        }
        /// <summary>
        /// Writes a public key into slot publicKeyIndex: 65 bytes when unwrapped, 72 when wrapped;
        /// other indicators are not length-checked. P2 is fixed at 0 here, so the wrapping
        /// indicator only chooses the length rule and is not part of the frame.
        /// </summary>
        public virtual A71chApduErrorCodeP2 SetPublicKeyCommand(byte publicKeyIndex, byte wrappingIndicator, byte[] keyToInject, int dutId)
        {
            A71chApduErrorCodeP2 applicationErrorCode = A71chApduErrorCodeP2.ERROR_UNKNOWN;
            if ((wrappingIndicator == Convert.ToByte(A70WrappingIndicatorP2.UNWRAPPED)) && (keyToInject.Length != 65))
            {
                applicationErrorCode = A71chApduErrorCodeP2.ERROR_INCORRECT_KEY_LENGTH;
                Logger.Error(" DUT:{0} - The length of the key should be 65 bytes if the key is unwrapped!", dutId);
            }
            else if ((wrappingIndicator == Convert.ToByte(A70WrappingIndicatorP2.WRAPPED)) && (keyToInject.Length != 72))
            {
                applicationErrorCode = A71chApduErrorCodeP2.ERROR_INCORRECT_KEY_LENGTH;
                Logger.Error(" DUT:{0} - The length of the key should be 72 bytes if the key is wrapped!", dutId);
            }
            else
            {
                byte[] emptyDataBuff;
                ObsariaA71CHCommandStructure apdu = new ObsariaA71CHCommandStructure();
                apdu.CLA = 0x80;
                apdu.INS = 0x22;
                apdu.P1 = publicKeyIndex;
                apdu.P2 = 0x00;
                apdu.Lc = Convert.ToByte(keyToInject.Length);
                apdu.Data = new byte[keyToInject.Length];
                Array.Copy(keyToInject, apdu.Data, keyToInject.Length);

                applicationErrorCode = SendApduCommand(apdu, false, out emptyDataBuff, dutId, System.Reflection.MethodBase.GetCurrentMethod().Name, true);
            }
            if (applicationErrorCode != A71chApduErrorCodeP2.ERROR_OK)
            {
                Logger.Error(" DUT:{0} - Failed to send {1} with error code {2} ", dutId, System.Reflection.MethodBase.GetCurrentMethod().Name, applicationErrorCode.ToString());
            }
            return applicationErrorCode;
        }
        /// <summary>
        /// Reads the public key in slot publicKeyIndex. There is no index check, so the frame is
        /// always sent, and the zero-filled 65-byte array is replaced by the reply bytes.
        /// </summary>
        public virtual A71chApduErrorCodeP2 GetPublicKeyCommand(byte publicKeyIndex, out byte[] publicKeyFromModule, int dutId)
        {
            A71chApduErrorCodeP2 applicationErrorCode = A71chApduErrorCodeP2.ERROR_UNKNOWN;
            publicKeyFromModule = new byte[65];
            for (byte i = 0; i < publicKeyFromModule.Length; i++)
                publicKeyFromModule[i] = 0x00;

            ObsariaA71CHCommandStructure apdu = new ObsariaA71CHCommandStructure();
            apdu.CLA = 0x80;
            apdu.INS = 0x21;
            apdu.P1 = publicKeyIndex;
            apdu.P2 = 0x00;
            apdu.Lc = 0;
            apdu.Data = new byte[1];

            applicationErrorCode = SendApduCommand(apdu, true, out publicKeyFromModule, dutId, System.Reflection.MethodBase.GetCurrentMethod().Name, true);

            if ((publicKeyFromModule == null) && (A71chApduErrorCodeP2.ERROR_OK == applicationErrorCode))
            {
                applicationErrorCode = A71chApduErrorCodeP2.ERROR_UNEXPECTED_RESPONSE_VALUE;
            }
            if (applicationErrorCode != A71chApduErrorCodeP2.ERROR_OK)
            {
                Logger.Error(" DUT:{0} - Failed to send {1} with error code {2} publicKeyIndex={3}", dutId, System.Reflection.MethodBase.GetCurrentMethod().Name, applicationErrorCode.ToString(), publicKeyIndex);
            } 
            return applicationErrorCode;
        }
        /// <summary>
        /// Header-only request with P2 0x20. Data stays null, which the serializer ignores because
        /// Lc is 0. outputRndBuff is replaced by the reply bytes.
        /// </summary>
        public virtual A71chApduErrorCodeP2 GetRandomCommand(out byte[] outputRndBuff, int dutId)
        {
            A71chApduErrorCodeP2 applicationErrorCode = A71chApduErrorCodeP2.ERROR_UNKNOWN;
            outputRndBuff = new byte[32];

            ObsariaA71CHCommandStructure apdu = new ObsariaA71CHCommandStructure();
            apdu.CLA = 0x80;
            apdu.INS = 0x95;
            apdu.P1 = 0x00;
            apdu.P2 = 0x20;
            apdu.Lc = 0x00;

            applicationErrorCode = SendApduCommand(apdu, true, out outputRndBuff, dutId, System.Reflection.MethodBase.GetCurrentMethod().Name, true);
           
            if ((outputRndBuff == null) && (A71chApduErrorCodeP2.ERROR_OK == applicationErrorCode))
            {
                applicationErrorCode = A71chApduErrorCodeP2.ERROR_UNEXPECTED_RESPONSE_VALUE;
            }
            if (A71chApduErrorCodeP2.ERROR_OK != applicationErrorCode)
            {
                Logger.Error("DUT{0}: GetRandomCommand - Getting random data failed", dutId);
            }
            return applicationErrorCode;
        }
        /// <summary>
        /// Uses INS 0x91 with P2 0x01; GetAppletInfoCommand, GetCredentialInfoCommand and
        /// GetChallengeCommand use the same instruction with other P2 values.
        /// </summary>
        public virtual A71chApduErrorCodeP2 GetUniqueIdCommand(out byte[] outputBuff, int dutId)
        {
            A71chApduErrorCodeP2 applicationErrorCode = A71chApduErrorCodeP2.ERROR_OK;
            outputBuff = new byte[18];

            ObsariaA71CHCommandStructure apdu = new ObsariaA71CHCommandStructure();
            apdu.CLA = 0x80;
            apdu.INS = 0x91;
            apdu.P1 = 0x00;
            apdu.P2 = 0x01; 
            apdu.Lc = 0x00;
            applicationErrorCode = SendApduCommand(apdu, true, out outputBuff, dutId, System.Reflection.MethodBase.GetCurrentMethod().Name, true);
            
            if ((outputBuff == null) && (A71chApduErrorCodeP2.ERROR_OK == applicationErrorCode))
            {
                applicationErrorCode = A71chApduErrorCodeP2.ERROR_UNEXPECTED_RESPONSE_VALUE;
            }
            if (A71chApduErrorCodeP2.ERROR_OK != applicationErrorCode)
            {
                Logger.Error("DUT{0}: GetUniqueIdCommand - Getting Module's Unique ID failed", dutId);
            }
            return applicationErrorCode;
        }
        /// <summary>
        /// Signs with key slot keyIndex, accepting 0 to 3. Exactly the first 32 bytes of inputBuff
        /// form the data field: a shorter buffer makes Array.Copy throw, and anything beyond 32
        /// bytes is not sent. On a send, the reply data replaces the 64-byte placeholder.
        /// </summary>
        public virtual A71chApduErrorCodeP2 EcdsaSignCommand(out byte[] outputEcdsaSignBuff, int dutId, byte[] inputBuff, byte keyIndex)
        {
            A71chApduErrorCodeP2 applicationErrorCode = A71chApduErrorCodeP2.ERROR_UNKNOWN;
            outputEcdsaSignBuff = new byte[64];
            if (keyIndex > 3)
            {
                Logger.Error("DUT{0}: EcdsaSignCommand - Invalid parameter key index {1}", dutId, keyIndex);
                applicationErrorCode = A71chApduErrorCodeP2.ERROR_INVALID_PARAMETER;
            }
            else
            {
                ObsariaA71CHCommandStructure apdu = new ObsariaA71CHCommandStructure();
                apdu.CLA = 0x80;
                apdu.INS = 0x15;
                apdu.P1 = keyIndex;
                apdu.P2 = 0x00;
                apdu.Lc = 32;
                apdu.Data = new byte[32];

                Array.Copy(inputBuff, 0, apdu.Data, 0, 32);
                applicationErrorCode = SendApduCommand(apdu, true, out outputEcdsaSignBuff, dutId, System.Reflection.MethodBase.GetCurrentMethod().Name, true);

                if ((outputEcdsaSignBuff == null) && (A71chApduErrorCodeP2.ERROR_OK == applicationErrorCode))
                {
                    applicationErrorCode = A71chApduErrorCodeP2.ERROR_UNEXPECTED_RESPONSE_VALUE;
                }
            }
            if (A71chApduErrorCodeP2.ERROR_OK != applicationErrorCode)
            {
                Logger.Error("DUT{0}: EcdsaSignCommand - ECDSA sign failed", dutId);
            }
            return applicationErrorCode;
        }
        /// <summary>
        /// Header-only erase of one key pair slot after an index check against the number of
        /// A71chKeyPairIndexP2 names. PutModuleInUnsableState calls it for every index, and
        /// InjectRandomECCPublicKey calls it after copying the public part.
        /// </summary>
        public virtual A71chApduErrorCodeP2 EraseKeyPairCommand(int dutId, byte keyPairIndex)
        {
            A71chApduErrorCodeP2 applicationErrorCode = A71chApduErrorCodeP2.ERROR_UNKNOWN;
            if (keyPairIndex >= Enum.GetNames(typeof(A71chKeyPairIndexP2)).Length)
            {
                Logger.Error("DUT{0}: {1} - Invalid key pair index {2}", dutId, System.Reflection.MethodBase.GetCurrentMethod().Name, keyPairIndex);
                applicationErrorCode = A71chApduErrorCodeP2.ERROR_INVALID_PARAMETER;
            }
            else
            {
                byte[] emptyDataBuff;

                ObsariaA71CHCommandStructure apdu = new ObsariaA71CHCommandStructure();
                apdu.CLA = 0x80;
                apdu.INS = 0x14;
                apdu.P1 = keyPairIndex;
                apdu.P2 = 0x00;
                apdu.Lc = 0;
                apdu.Data = new byte[1];

                applicationErrorCode = SendApduCommand(apdu, false, out emptyDataBuff, dutId, System.Reflection.MethodBase.GetCurrentMethod().Name, true);
            }
            if (applicationErrorCode != A71chApduErrorCodeP2.ERROR_OK)
            {
                Logger.Error(" DUT:{0} - Failed to send {1} with error code {2} ", dutId, System.Reflection.MethodBase.GetCurrentMethod().Name, applicationErrorCode.ToString());
            }
            return applicationErrorCode;
        }
        /// <summary>
        /// Same pattern as EraseKeyPairCommand for public key slots, bounded by the number of
        /// A71chPublicKeyIndexP2 names.
        /// </summary>
        public virtual A71chApduErrorCodeP2 ErasePublicKeyCommand(int dutId, byte publicKeyIndex)
        {
            A71chApduErrorCodeP2 applicationErrorCode = A71chApduErrorCodeP2.ERROR_UNKNOWN;
            if (publicKeyIndex >= Enum.GetNames(typeof(A71chPublicKeyIndexP2)).Length)
            {
                Logger.Error("DUT{0}: {1} - Invalid public key index {2}", dutId, System.Reflection.MethodBase.GetCurrentMethod().Name, publicKeyIndex);
                applicationErrorCode = A71chApduErrorCodeP2.ERROR_INVALID_PARAMETER;
            }
            else
            {
                byte[] emptyDataBuff;

                ObsariaA71CHCommandStructure apdu = new ObsariaA71CHCommandStructure();
                apdu.CLA = 0x80;
                apdu.INS = 0x24;
                apdu.P1 = publicKeyIndex;
                apdu.P2 = 0x00;
                apdu.Lc = 0;
                apdu.Data = new byte[1];

                applicationErrorCode = SendApduCommand(apdu, false, out emptyDataBuff, dutId, System.Reflection.MethodBase.GetCurrentMethod().Name, true);
            }
            if (applicationErrorCode != A71chApduErrorCodeP2.ERROR_OK)
            {
                Logger.Error(" DUT:{0} - Failed to send {1} with error code {2} ", dutId, System.Reflection.MethodBase.GetCurrentMethod().Name, applicationErrorCode.ToString());
            }
            return applicationErrorCode;
        }
        /// <summary>
        /// Same pattern for symmetric secret slots, bounded by the number of
        /// A70SymmetricSecretIndexP2 names.
        /// </summary>
        public virtual A71chApduErrorCodeP2 EraseSymSecretCommand(int dutId, byte symmetricKeyIndex)
        {
            A71chApduErrorCodeP2 applicationErrorCode = A71chApduErrorCodeP2.ERROR_UNKNOWN;
            if (symmetricKeyIndex >= Enum.GetNames(typeof(A70SymmetricSecretIndexP2)).Length)
            {
                Logger.Error("DUT{0}: {1} - Invalid symmetric key index {2}", dutId, System.Reflection.MethodBase.GetCurrentMethod().Name, symmetricKeyIndex);
                applicationErrorCode = A71chApduErrorCodeP2.ERROR_INVALID_PARAMETER;
            }
            else
            {
                byte[] emptyDataBuff;

                ObsariaA71CHCommandStructure apdu = new ObsariaA71CHCommandStructure();
                apdu.CLA = 0x80;
                apdu.INS = 0x44;
                apdu.P1 = symmetricKeyIndex;
                apdu.P2 = 0x00;
                apdu.Lc = 0;
                apdu.Data = new byte[1];

                applicationErrorCode = SendApduCommand(apdu, false, out emptyDataBuff, dutId, System.Reflection.MethodBase.GetCurrentMethod().Name, true);
            }
            if (applicationErrorCode != A71chApduErrorCodeP2.ERROR_OK)
            {
                Logger.Error(" DUT:{0} - Failed to send {1} with error code {2} ", dutId, System.Reflection.MethodBase.GetCurrentMethod().Name, applicationErrorCode.ToString());
            }
            return applicationErrorCode;
        }
        /// <summary>
        /// Same pattern for counters, bounded by the number of A71chCounterIndexP2 names.
        /// </summary>
        public virtual A71chApduErrorCodeP2 EraseCounterCommand(int dutId, byte counterIndex)
        {
            A71chApduErrorCodeP2 applicationErrorCode = A71chApduErrorCodeP2.ERROR_UNKNOWN;
            if (counterIndex >= Enum.GetNames(typeof(A71chCounterIndexP2)).Length)
            {
                Logger.Error("DUT{0}: {1} - Invalid Counter index {2}", dutId, System.Reflection.MethodBase.GetCurrentMethod().Name, counterIndex);
                applicationErrorCode = A71chApduErrorCodeP2.ERROR_INVALID_PARAMETER;
            }
            else
            {
                byte[] emptyDataBuff;

                ObsariaA71CHCommandStructure apdu = new ObsariaA71CHCommandStructure();
                apdu.CLA = 0x80;
                apdu.INS = 0x64;
                apdu.P1 = counterIndex;
                apdu.P2 = 0x00;
                apdu.Lc = 0;
                apdu.Data = new byte[1];

                applicationErrorCode = SendApduCommand(apdu, false, out emptyDataBuff, dutId, System.Reflection.MethodBase.GetCurrentMethod().Name, true);
            }
            if (applicationErrorCode != A71chApduErrorCodeP2.ERROR_OK)
            {
                Logger.Error(" DUT:{0} - Failed to send {1} with error code {2} ", dutId, System.Reflection.MethodBase.GetCurrentMethod().Name, applicationErrorCode.ToString());
            }
            return applicationErrorCode;
        }
        /// <summary>
        /// Set-module frame with the LOCK_PLAIN_INJECTION flavor. PutModuleInUnsableState sends it
        /// right after loading the random module-lock key.
        /// </summary>
        public virtual A71chApduErrorCodeP2 LockPlainInjectionCommand(int dutId)
        {
            A71chApduErrorCodeP2 applicationErrorCode = A71chApduErrorCodeP2.ERROR_UNKNOWN;
            byte[] emptyDataBuff;

            ObsariaA71CHCommandStructure apdu = new ObsariaA71CHCommandStructure();
            apdu.CLA = 0x80;
            apdu.INS = 0x92;
            apdu.P1 = 0x00;
            apdu.P2 = Convert.ToByte(A71chSetModuleFlavorP2.LOCK_PLAIN_INJECTION);
            apdu.Lc = 0x00;
            apdu.Data = new byte[1];
            applicationErrorCode = SendApduCommand(apdu, false, out emptyDataBuff, dutId, System.Reflection.MethodBase.GetCurrentMethod().Name, true);

            if (applicationErrorCode != A71chApduErrorCodeP2.ERROR_OK)
            {
                Logger.Error(" DUT:{0} - Failed to send {1} with error code {2} ", dutId, System.Reflection.MethodBase.GetCurrentMethod().Name, applicationErrorCode.ToString());
            }
            return applicationErrorCode;
        }
        /// <summary>
        /// Loads three 16-byte secure-channel keys in one frame, in the order keyEnc, keyMac,
        /// keyDek. For each key it builds a record with a 3-byte check value: the helper encrypts a
        /// 16-byte zero block with that key, and the first three result bytes are kept. If any
        /// helper call throws, the method returns ERROR_INVOKE_PROVIDE_CHIP_DATA and sends nothing.
        /// </summary>
        public virtual A71chApduErrorCodeP2 PutKeyCommand(int dutId, byte[] keyEnc, byte[] keyMac, byte[] keyDek, ObsariaA71CHHelperP2 obsariaA71chHelper, ObsariaA71DataP2 i2CA71chData)
        {
            A71chApduErrorCodeP2 applicationErrorCode = A71chApduErrorCodeP2.ERROR_UNKNOWN;

            if ((keyEnc.Length != 16) || (keyMac.Length != 16) || (keyDek.Length != 16))
            {
                applicationErrorCode = A71chApduErrorCodeP2.ERROR_INCORRECT_KEY_LENGTH;
                Logger.Error(" DUT:{0} - Failed to send {1} with error code {2} ", dutId, System.Reflection.MethodBase.GetCurrentMethod().Name, applicationErrorCode.ToString());
            }
            else
            {
                byte[] emptyDataBuff;
                A71chScpKeys[] key = new A71chScpKeys[3];
                byte[] keyCheck = new byte[16];

                key[0].keyType = 0x88;
                // The component length counts the key bytes plus one, and keyLength is derived
                // back from it: 16 + 1 = 17, then 17 - 1 = 16.
                key[0].keyComponentLength = (byte)(keyEnc.Length + 1);
                key[0].keyLength = (byte)(key[0].keyComponentLength - 1);
                key[0].keyValue = new byte[key[0].keyLength];
                Array.Copy(keyEnc, key[0].keyValue, (uint)key[0].keyLength);
                key[0].keyCheckLength = 3;
                key[0].keyCheckValue = new byte[key[0].keyCheckLength];

                try
                {
                    keyCheck = obsariaA71chHelper.AES_Encrypt(dutId, keyEnc, new byte[16] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, }
                                                                                           , ConstantsP2.SCP_ALL_ONES, 0, 1,
                                                                                           i2CA71chData);
                }
                catch (System.Exception ex)
                {
                    Logger.Error(" DUT{0}: Error while calling InvokeProvideChipData (AES_Encrypt1), {1}", dutId, ex.Message);
                    applicationErrorCode = A71chApduErrorCodeP2.ERROR_INVOKE_PROVIDE_CHIP_DATA;
                    goto EndOfSendCommand;
                }
                // Only three bytes of the encryption result become the check value. The buffer is
                // then cleared, so no bytes derived from this key remain in it when the next key
                // is processed.
                Array.Copy(keyCheck, key[0].keyCheckValue, 3);
                Array.Clear(keyCheck, 0, 16);

                key[1].keyType = 0x88;
                key[1].keyComponentLength = (byte)(keyMac.Length + 1);
                key[1].keyLength = (byte)(key[1].keyComponentLength - 1);
                key[1].keyValue = new byte[key[1].keyLength];
                Array.Copy(keyMac, key[1].keyValue, (uint)key[1].keyLength);
                key[1].keyCheckLength = 3;
                key[1].keyCheckValue = new byte[key[1].keyCheckLength];

                try
                {
                    keyCheck = obsariaA71chHelper.AES_Encrypt(dutId, keyMac, new byte[16] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, }
                                                                                       , ConstantsP2.SCP_ALL_ONES, 0, 1,
                                                                                       i2CA71chData);
                }
                catch (System.Exception ex)
                {
                    Logger.Error(" DUT{0}: Error while calling InvokeProvideChipData (AES_Encrypt2), {1}", dutId, ex.Message);
                    applicationErrorCode = A71chApduErrorCodeP2.ERROR_INVOKE_PROVIDE_CHIP_DATA;
                    goto EndOfSendCommand;
                }
                Array.Copy(keyCheck, key[1].keyCheckValue, 3);
                Array.Clear(keyCheck, 0, 16);

                key[2].keyType = 0x88;
                key[2].keyComponentLength = (byte)(keyDek.Length + 1);
                key[2].keyLength = (byte)(key[2].keyComponentLength - 1);
                key[2].keyValue = new byte[key[2].keyLength];
                Array.Copy(keyDek, key[2].keyValue, (uint)key[2].keyLength);
                key[2].keyCheckLength = 3;
                key[2].keyCheckValue = new byte[key[2].keyCheckLength];

                try
                {
                    keyCheck = obsariaA71chHelper.AES_Encrypt(dutId, keyDek, new byte[16] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, }
                                                                                       , ConstantsP2.SCP_ALL_ONES, 0, 1,
                                                                                       i2CA71chData);
                }
                catch (System.Exception ex)
                {
                    Logger.Error(" DUT{0}: Error while calling InvokeProvideChipData (AES_Encrypt3), {1}", dutId, ex.Message);
                    applicationErrorCode = A71chApduErrorCodeP2.ERROR_INVOKE_PROVIDE_CHIP_DATA;
                    goto EndOfSendCommand;
                }
                Array.Copy(keyCheck, key[2].keyCheckValue, 3);
                Array.Clear(keyCheck, 0, 16);

                // Each record is serialized on its own, then the three are concatenated behind the
                // leading 0x21 byte.
                byte[] keyEncBuf = GetBytesFromStructure(key[0]);
                byte[] keyMacBuf = GetBytesFromStructure(key[1]);
                byte[] keyDekBuf = GetBytesFromStructure(key[2]);

                ObsariaA71CHCommandStructure apdu = new ObsariaA71CHCommandStructure();
                apdu.CLA = 0x80;
                apdu.INS = 0xD8;
                apdu.P1 = 0x00;
                apdu.P2 = 0x81;
                // The 70-byte field holds 0x21 plus three records, so each record must serialize
                // to 23 bytes (1+1+1+16+1+3 with single-byte scalars). Longer records make the
                // Array.Copy calls overrun the array and throw.
                apdu.Lc = 70;
                apdu.Data = new byte[apdu.Lc];
                apdu.Data[0] = 0x21;
                Array.Copy(keyEncBuf, 0, apdu.Data, 1, keyEncBuf.Length);
                Array.Copy(keyMacBuf, 0, apdu.Data, 1 + keyEncBuf.Length, keyMacBuf.Length);
                Array.Copy(keyDekBuf, 0, apdu.Data, 1 + keyEncBuf.Length + keyMacBuf.Length, keyDekBuf.Length);
                applicationErrorCode = SendApduCommand(apdu, false, out emptyDataBuff, dutId, System.Reflection.MethodBase.GetCurrentMethod().Name, true);
            }
        EndOfSendCommand:;
            if (applicationErrorCode != A71chApduErrorCodeP2.ERROR_OK)
            {
                Logger.Error(" DUT:{0} - Failed to send {1} with error code {2} ", dutId, System.Reflection.MethodBase.GetCurrentMethod().Name, applicationErrorCode.ToString());
            }
            return applicationErrorCode;
        }
        /// <summary>
        /// Sends an 8-byte host challenge; any other length returns ERROR_ARRAY_SIZE without
        /// sending. On a send, the 29-byte placeholder is replaced by the reply bytes.
        /// </summary>
        public virtual A71chApduErrorCodeP2 InitializeUpdateCommand(int dutId, byte[] hostChallenge, out byte[] initializeUpdateResponse)
        {
            A71chApduErrorCodeP2 applicationErrorCode = A71chApduErrorCodeP2.ERROR_UNKNOWN;
            initializeUpdateResponse = new byte[29];
            if (hostChallenge.Length != 8)
            {
                applicationErrorCode = A71chApduErrorCodeP2.ERROR_ARRAY_SIZE;
            }
            else
            {
                ObsariaA71CHCommandStructure apdu = new ObsariaA71CHCommandStructure();
                apdu.CLA = 0x80;
                apdu.INS = 0x50;
                apdu.P1 = 0x21;
                apdu.P2 = 0x01;
                apdu.Lc = (byte)hostChallenge.Length;
                apdu.Data = new byte[apdu.Lc];
                Array.Copy(hostChallenge, apdu.Data, hostChallenge.Length);
                applicationErrorCode = SendApduCommand(apdu, true, out initializeUpdateResponse, dutId, System.Reflection.MethodBase.GetCurrentMethod().Name, true);
                if ((initializeUpdateResponse == null) && (A71chApduErrorCodeP2.ERROR_OK == applicationErrorCode))
                {
                    applicationErrorCode = A71chApduErrorCodeP2.ERROR_UNEXPECTED_RESPONSE_VALUE;
                }
            }
            if (applicationErrorCode != A71chApduErrorCodeP2.ERROR_OK)
            {
                Logger.Error(" DUT:{0} - Failed to send {1} with error code {2} ", dutId, System.Reflection.MethodBase.GetCurrentMethod().Name, applicationErrorCode.ToString());
            }
            return applicationErrorCode;
        }
        /// <summary>
        /// Sends the 8-byte host cryptogram followed by the first 8 bytes of a CMAC computed by the
        /// helper with secretKey. The full 16-byte CMAC goes back to the caller as
        /// macChainingValue. A cryptogram of any other length returns ERROR_ARRAY_SIZE, and a
        /// helper exception returns ERROR_INVOKE_PROVIDE_CHIP_DATA; neither sends a frame.
        /// </summary>
        public virtual A71chApduErrorCodeP2 ExternalAuthenticateCommand(int dutId, byte[] secretKey, byte[] hostCryptogram, out byte[] macChainingValue, ObsariaA71CHHelperP2 obsariaA71chHelper, ObsariaA71DataP2 i2CA71chData)
        {
            A71chApduErrorCodeP2 applicationErrorCode = A71chApduErrorCodeP2.ERROR_UNKNOWN;
            macChainingValue = new byte[16];
            if (hostCryptogram.Length != 8)
            {
                applicationErrorCode = A71chApduErrorCodeP2.ERROR_ARRAY_SIZE;
            }
            else
            {
                byte[] emptyDataBuff;
                ObsariaA71CHCommandStructure apdu = new ObsariaA71CHCommandStructure();
                apdu.CLA = 0x84;
                apdu.INS = 0x82;
                apdu.P1 = 0x33;
                apdu.P2 = 0x00;
                // Lc is 16: eight cryptogram bytes now, and eight MAC bytes filled in once the
                // CMAC is known.
                apdu.Lc = (byte)(hostCryptogram.Length + 8);
                apdu.Data = new byte[apdu.Lc];
                Array.Copy(hostCryptogram, apdu.Data, hostCryptogram.Length);

                // MAC input = the 16 bytes of macChainingValue, still all zero here, followed by
                // 13 serialized bytes: CLA, INS, P1, P2, Lc and the 8 cryptogram bytes. The empty
                // MAC positions 13-20 of the frame are not included, so the MAC does not cover
                // itself.
                byte[] inputCmacBlock = new byte[13 + macChainingValue.Length];
                byte[] headerBuff = GetBytesFromStructure(apdu);
                Array.Copy(macChainingValue, inputCmacBlock, macChainingValue.Length);
                Array.Copy(headerBuff, 0, inputCmacBlock, macChainingValue.Length, 13);
                byte[] cmac;

                try
                {
                    cmac = obsariaA71chHelper.CMAC_AES(dutId, secretKey, inputCmacBlock, i2CA71chData);
                }
                catch (System.Exception ex)
                {
                    Logger.Error(" DUT{0}: Error while calling InvokeProvideChipData (CMAC_AES1), {1}", dutId, ex.Message);
                    applicationErrorCode = A71chApduErrorCodeP2.ERROR_INVOKE_PROVIDE_CHIP_DATA;
                    goto EndOfSendCommand;
                }

                // A CMAC of any other length returns ERROR_ARRAY_SIZE and nothing is sent.
                if (cmac.Length != 16)
                {
                    applicationErrorCode = A71chApduErrorCodeP2.ERROR_ARRAY_SIZE;
                }
                else
                {
                    // CMAC bytes 0-7 go to data positions 8-15. The whole CMAC is kept as the
                    // chaining value even if the send then fails.
                    Array.Copy(cmac, macChainingValue, cmac.Length);
                    Array.Copy(cmac, 0, apdu.Data, 8, 8);
                    applicationErrorCode = SendApduCommand(apdu, false, out emptyDataBuff, dutId, System.Reflection.MethodBase.GetCurrentMethod().Name, true);
                }
            }
        EndOfSendCommand:;
            if (applicationErrorCode != A71chApduErrorCodeP2.ERROR_OK)
            {
                Logger.Error(" DUT:{0} - Failed to send {1} with error code {2} ", dutId, System.Reflection.MethodBase.GetCurrentMethod().Name, applicationErrorCode.ToString());
            }
            return applicationErrorCode;
        }
        /// <summary>
        /// Stores a symmetric secret in slot keyIndex, with the wrapping indicator sent in P2. The
        /// checks run in order: slot index, then 16 bytes if unwrapped or 24 if wrapped; other
        /// indicators skip the length check. Any check failure returns before a frame is built.
        /// </summary>
        public virtual A71chApduErrorCodeP2 SetSymSecretCommand(int dutId, byte[] keyToInject, byte keyIndex, byte wrappingIndicator)
        {
            A71chApduErrorCodeP2 applicationErrorCode = A71chApduErrorCodeP2.ERROR_UNKNOWN;
            if (Enum.GetNames(typeof(A70SymmetricSecretIndexP2)).Length <= keyIndex)
            {
                Logger.Error("DUT{0}: SetSymSecretCommand - Invalid key index {1}", dutId, keyIndex);
                applicationErrorCode = A71chApduErrorCodeP2.ERROR_INVALID_PARAMETER;
            }
            else if ((wrappingIndicator == Convert.ToByte(A70WrappingIndicatorP2.UNWRAPPED)) && (keyToInject.Length != 16))
            {
                applicationErrorCode = A71chApduErrorCodeP2.ERROR_INCORRECT_KEY_LENGTH;
                Logger.Error(" DUT:{0} - The length of the key should be 16 bytes if the key is unwrapped!", dutId);
            }
            else if ((wrappingIndicator == Convert.ToByte(A70WrappingIndicatorP2.WRAPPED)) && (keyToInject.Length != 24))
            {
                applicationErrorCode = A71chApduErrorCodeP2.ERROR_INCORRECT_KEY_LENGTH;
                Logger.Error(" DUT:{0} - The length of the key should be 24 bytes if the key is wrapped!", dutId);
            }
            else
            {
                ObsariaA71CHCommandStructure apdu = new ObsariaA71CHCommandStructure();
                apdu.CLA = 0x80;
                apdu.INS = 0x42;
                apdu.P1 = keyIndex;
                apdu.P2 = wrappingIndicator;
                apdu.Lc = (byte)keyToInject.Length;

                apdu.Data = new byte[apdu.Lc];
                Array.Copy(keyToInject, apdu.Data, apdu.Lc);
                byte[] emptyDataBuff;
                applicationErrorCode = SendApduCommand(apdu, false, out emptyDataBuff, dutId, System.Reflection.MethodBase.GetCurrentMethod().Name, true);

                if (A71chApduErrorCodeP2.ERROR_OK != applicationErrorCode)
                {
                    Logger.Error("DUT{0}: SetSymSecretCommand - Setting symmetric key failed", dutId);
                }
            }
            return applicationErrorCode;
        }
        /// <summary>
        /// Sends inputData with constructedSecret in P1 and returns the reply bytes in hmacData.
        /// The input length must be a multiple of 16 and at most 64, so 0, 16, 32, 48 and 64 pass.
        /// A zero length gives Lc 0 and a header-only frame.
        /// </summary>
        public virtual A71chApduErrorCodeP2 Hmac_Sha256Command(int dutId, byte[] inputData, byte constructedSecret, out byte[] hmacData)
        {
            A71chApduErrorCodeP2 applicationErrorCode = A71chApduErrorCodeP2.ERROR_UNKNOWN;
            hmacData = new byte[32];
            if ((inputData.Length % 16 != 0) || (inputData.Length > 64))
            {
                applicationErrorCode = A71chApduErrorCodeP2.ERROR_ARRAY_SIZE;
            }
            else
            {
                ObsariaA71CHCommandStructure apdu = new ObsariaA71CHCommandStructure();
                apdu.CLA = 0x80;
                apdu.INS = 0x47;
                apdu.P1 = constructedSecret;
                apdu.P2 = 0x00;
                apdu.Lc = Convert.ToByte(inputData.Length);
                apdu.Data = new byte[apdu.Lc];
                Array.Copy(inputData, apdu.Data, apdu.Lc);
                applicationErrorCode = SendApduCommand(apdu, true, out hmacData, dutId, System.Reflection.MethodBase.GetCurrentMethod().Name, true);

                if ((hmacData == null) && (A71chApduErrorCodeP2.ERROR_OK == applicationErrorCode))
                {
                    applicationErrorCode = A71chApduErrorCodeP2.ERROR_UNEXPECTED_RESPONSE_VALUE;
                }
            }
            if (applicationErrorCode != A71chApduErrorCodeP2.ERROR_OK)
            {
                Logger.Error(" DUT:{0} - Failed to send {1} with error code {2} ", dutId, System.Reflection.MethodBase.GetCurrentMethod().Name, applicationErrorCode.ToString());
            }
            return applicationErrorCode;
        }
        /// <summary>
        /// Fills a public key slot with a generated key in four steps: generate a pair in
        /// keyPairIndex, read it back, write it unwrapped into publicKeyIndex, then erase the pair.
        /// Each step runs only if the previous one returned ERROR_OK, and the first failing code is
        /// returned. keyBuff ends up holding the bytes read in step two, or the 64-byte zero
        /// placeholder if that read never happened.
        /// </summary>
        public virtual A71chApduErrorCodeP2 InjectRandomECCPublicKey(int dutId, byte keyPairIndex, byte publicKeyIndex, out byte[] keyBuff)
        {
            A71chApduErrorCodeP2 applicationErrorCode = A71chApduErrorCodeP2.ERROR_UNKNOWN;
            keyBuff = new byte[64];
            if (keyPairIndex >= Enum.GetNames(typeof(A71chKeyPairIndexP2)).Length)
            {
                Logger.Error("DUT{0}: InjectRandomECCPublicKey - Invalid key pair index {1}", dutId, keyPairIndex);
                applicationErrorCode = A71chApduErrorCodeP2.ERROR_INVALID_PARAMETER;
            }
            else if (publicKeyIndex >= Enum.GetNames(typeof(A71chPublicKeyIndexP2)).Length)
            {
                Logger.Error("DUT{0}: InjectRandomECCPublicKey - Invalid public key index {1}", dutId, publicKeyIndex);
                applicationErrorCode = A71chApduErrorCodeP2.ERROR_INVALID_PARAMETER;
            }
            else
            {
                applicationErrorCode = SetKeyPairCommand(dutId, keyPairIndex, A71chSetKeyPairMode.GENERATE_KEYPAIR, null);
                if (applicationErrorCode == A71chApduErrorCodeP2.ERROR_OK)
                {
                    applicationErrorCode = GetKeyPairCommand(out keyBuff, dutId, keyPairIndex);

                    if (applicationErrorCode == A71chApduErrorCodeP2.ERROR_OK)
                    {
                        // SetPublicKeyCommand accepts only 65 bytes when unwrapped, so a read-back
                        // of any other length stops the chain with ERROR_INCORRECT_KEY_LENGTH. In
                        // that case the generated pair is not erased.
                        applicationErrorCode = SetPublicKeyCommand(publicKeyIndex, Convert.ToByte(A70WrappingIndicatorP2.UNWRAPPED), keyBuff, dutId);
                        if (applicationErrorCode == A71chApduErrorCodeP2.ERROR_OK)
                        {
                            applicationErrorCode = EraseKeyPairCommand(dutId, keyPairIndex);

                            if (applicationErrorCode == A71chApduErrorCodeP2.ERROR_OK)
                            {
                                applicationErrorCode = A71chApduErrorCodeP2.ERROR_OK;
                            }
                        }
                    }
                }
            }
            if (applicationErrorCode != A71chApduErrorCodeP2.ERROR_OK)
            {
                Logger.Error(" DUT:{0} - Failed to send {1} with error code {2} ", dutId, System.Reflection.MethodBase.GetCurrentMethod().Name, applicationErrorCode.ToString());
            }
            return applicationErrorCode;
        }
        /// <summary>
        /// Wipes and seals a module. It clears the contents, freezes every key slot and the whole
        /// GP storage, loads a random module-lock key, blocks plain injection, then freezes and
        /// locks the module. It stops early only when applet info is read successfully and reports
        /// the module as locked. Each step overwrites applicationErrorCode, so the return value is
        /// LockModuleCommand's result, and earlier failures show only in the log.
        /// </summary>
        public virtual A71chApduErrorCodeP2 PutModuleInUnsableState(int dutId)
        {
            A71chApduErrorCodeP2 applicationErrorCode = A71chApduErrorCodeP2.ERROR_UNKNOWN;
            bool eraseEachObject = false;
            byte[] appletAndDebugInfo;
            Array keypairsArr = Enum.GetValues(typeof(A71chKeyPairIndexP2));
            Array pubkeysArr = Enum.GetValues(typeof(A71chPublicKeyIndexP2));
            byte[] appletInfo;
            ObsariaA71CHHelperP2 obsariaA71chHelper = new ObsariaA71CHHelperP2();
            {
                applicationErrorCode = GetAppletInfoCommand(out appletInfo, dutId);
                // If GetAppletInfoCommand fails, the else branch still runs. When it succeeds,
                // appletInfo needs at least three bytes for this check.
                if ((applicationErrorCode == A71chApduErrorCodeP2.ERROR_OK) && (obsariaA71chHelper.IsModuleLocked(appletInfo[2])))
                {
                    applicationErrorCode = A71chApduErrorCodeP2.ERROR_UNEXPECTED_MODULE_STATE;
                }
                else
                {
                    // The second byte of the select reply decides the erase path. SelectCommand's
                    // return value is overwritten later without being checked.
                    applicationErrorCode = SelectCommand(out appletAndDebugInfo, dutId);

                    // With debug mode on, one full erase is tried, and objects are erased one by
                    // one only if it fails. With debug mode off, per-object erasure runs directly.
                    if (obsariaA71chHelper.IsDebugModeOn(appletAndDebugInfo[1]))
                    {
                        applicationErrorCode = EraseModuleCommand(dutId);
                        if (applicationErrorCode != A71chApduErrorCodeP2.ERROR_OK)
                        {
                            eraseEachObject = true;
                        }
                    }
                    else
                    {
                        eraseEachObject = true;
                    }
                    if (eraseEachObject)
                    {

                        //Remove all teh key pairs and public keys
                        for (byte i = 0; i < Enum.GetNames(typeof(A71chKeyPairIndexP2)).Length; i++)
                            applicationErrorCode = EraseKeyPairCommand(dutId, i);
                        // Erase loops walk indices 0 to count-1 with byte counters. Each result
                        // replaces the previous one, so individual failures do not stop the loop.
                        for (byte i = 0; i < Enum.GetNames(typeof(A71chPublicKeyIndexP2)).Length; i++)
                            applicationErrorCode = ErasePublicKeyCommand(dutId, i);

                        // Symmetric secrets and counters are erased only in debug mode, which
                        // inside this branch means only after the full erase failed.
                        if (obsariaA71chHelper.IsDebugModeOn(appletAndDebugInfo[1]))
                            for (byte i = 0; i < Enum.GetNames(typeof(A70SymmetricSecretIndexP2)).Length; i++)
                                applicationErrorCode = EraseSymSecretCommand(dutId, i);

                        if (obsariaA71chHelper.IsDebugModeOn(appletAndDebugInfo[1]))
                            for (byte i = 0; i < Enum.GetNames(typeof(A71chCounterIndexP2)).Length; i++)
                                applicationErrorCode = EraseCounterCommand(dutId, i);

                        //Write 4096bytes GP storage
                        byte[] gpBuffer = new byte[224];
                        
                        // Zero-fills the whole 4096-byte GP storage. 18 writes of 224 bytes cover
                        // offsets 0 to 4031 (18 × 224 = 4032). The call after the loop writes the
                        // first 64 bytes of the same zero buffer at 4032, ending exactly at 4096.
                        for (ushort i = 0; i < 18; i++)
                            applicationErrorCode = SetGpDataCommand(dutId, gpBuffer, System.Convert.ToUInt16(i * 224), System.Convert.ToUInt16(gpBuffer.Length));

                        applicationErrorCode = SetGpDataCommand(dutId, gpBuffer, System.Convert.ToUInt16(4032), System.Convert.ToUInt16(64));
                    }

                    //Freeze all keypairs and pubkeys
                    for (byte i = 0; i < Enum.GetNames(typeof(A71chKeyPairIndexP2)).Length; i++)
                        applicationErrorCode = FreezeKeyPairCommand(Convert.ToByte(keypairsArr.GetValue(i)), dutId);
                    // The freeze loops pass the enum values themselves through GetValue, while the
                    // erase loops pass plain indices. Failures of single freezes are overwritten,
                    // like the erase results.
                    for (byte i = 0; i < Enum.GetNames(typeof(A71chPublicKeyIndexP2)).Length; i++)
                        applicationErrorCode = FreezePublicKeyCommand(Convert.ToByte(pubkeysArr.GetValue(i)), dutId);
                    // Freezes the full range from offset 0. A length of 4096 passes
                    // FreezeGPDataCommand's check only when GP_STORAGE_SIZE is at least 4096.
                    applicationErrorCode = FreezeGPDataCommand(Convert.ToUInt16(0), Convert.ToUInt16(4096), dutId);

                    //Lock keypairs and pubkey settings
                    var provider = new RNGCryptoServiceProvider();
                    // Sixteen bytes from the system cryptographic RNG become the unwrapped
                    // module-lock config key. They are neither returned nor stored, so the key is
                    // gone when this method returns.
                    byte[] randomNumber = new byte[16];
                    provider.GetBytes(randomNumber);
                    applicationErrorCode = SetConfigKeyCommand(A71chConfigKeyIndexP2.CFG_KEY_IDX_MODULE_LOCK, A70WrappingIndicatorP2.UNWRAPPED, randomNumber, dutId);
                    applicationErrorCode = LockPlainInjectionCommand(dutId);

                    //Freeze module
                    applicationErrorCode = FreezeModuleCommand(dutId);

                    //Lock module
                    applicationErrorCode = LockModuleCommand(dutId);
                }
            }
            return applicationErrorCode;
        }
        /// <summary>
        /// Requests the CHALLENGE module-info type; ProcessModuleUnlocking turns the reply into an
        /// unlock code through the helper.
        /// </summary>
        public A71chApduErrorCodeP2 GetChallengeCommand(int dutId, out byte[] challengeData)
        {
            A71chApduErrorCodeP2 applicationErrorCode = A71chApduErrorCodeP2.ERROR_UNKNOWN;
            challengeData = new byte[16];
            ObsariaA71CHCommandStructure apdu = new ObsariaA71CHCommandStructure();
            apdu.CLA = 0x80;
            apdu.INS = 0x91;
            apdu.P1 = 0x00;
            apdu.P2 = Convert.ToByte(A71chModuleInfoTypeP2.CHALLENGE);
            apdu.Lc = 0x00;
            apdu.Data = new byte[1];

            applicationErrorCode = SendApduCommand(apdu, true, out challengeData, dutId, System.Reflection.MethodBase.GetCurrentMethod().Name, true);

            if ((challengeData == null) && (A71chApduErrorCodeP2.ERROR_OK == applicationErrorCode))
            {
                applicationErrorCode = A71chApduErrorCodeP2.ERROR_UNEXPECTED_RESPONSE_VALUE;
            }
            if (A71chApduErrorCodeP2.ERROR_OK != applicationErrorCode)
            {
                Logger.Error("DUT{0}: GetChallengeCommand failed with error code {1}", dutId, applicationErrorCode);
            }
            return applicationErrorCode;
        }
        /// <summary>
        /// Sends a 16-byte unlock code with the UNLOCK_MODULE flavor. Retries are disabled in
        /// SendApduCommand, so a rejected code returns ERROR_UNEXPECTED_RESPONSE_VALUE at once.
        /// ProcessModuleUnlocking handles repeats and fetches a new challenge first. unlockCode
        /// must hold at least 16 bytes, and extra bytes are not sent.
        /// </summary>
        public A71chApduErrorCodeP2 UnlockModuleCommand(int dutId, byte[] unlockCode)
        {
            A71chApduErrorCodeP2 applicationErrorCode = A71chApduErrorCodeP2.ERROR_UNKNOWN;
            byte[] emptyDataBuff;
            ObsariaA71CHCommandStructure apdu = new ObsariaA71CHCommandStructure();
            apdu.CLA = 0x80;
            apdu.INS = 0x92;
            apdu.P1 = 0x00;
            apdu.P2 = Convert.ToByte(A71chSetModuleFlavorP2.UNLOCK_MODULE);
            apdu.Lc = 16;
            apdu.Data = new byte[16];
            Array.Copy(unlockCode, apdu.Data, 16);

            applicationErrorCode = SendApduCommand(apdu, false, out emptyDataBuff, dutId, System.Reflection.MethodBase.GetCurrentMethod().Name, false);

            if (applicationErrorCode != A71chApduErrorCodeP2.ERROR_OK)
            {
                Logger.Error(" DUT:{0} - UnlockModuleCommand failed with error code {1} ", dutId, applicationErrorCode);
            }
            return applicationErrorCode;
        }
        /// <summary>
        /// Each round gets a challenge, passes it with key to the helper's AES_Decrypt to obtain
        /// the unlock code, and sends that code. A GetChallengeCommand failure ends the loop with
        /// that command's code. Rejected codes are retried with a fresh challenge up to the
        /// A71chNumberOfAttempts.DUE_TO_STATUS_ERROR limit. A limit of zero skips the loop and
        /// returns ERROR_UNKNOWN.
        /// </summary>
        public A71chApduErrorCodeP2 ProcessModuleUnlocking(int dutId, byte[] key)
        {
            A71chApduErrorCodeP2 applicationErrorCode = A71chApduErrorCodeP2.ERROR_UNKNOWN; Byte numberOfRetries = 0;
            while (numberOfRetries < Convert.ToByte(A71chNumberOfAttempts.DUE_TO_STATUS_ERROR))
            {
                byte[] challenge;
                applicationErrorCode = GetChallengeCommand(dutId, out challenge);
                if (applicationErrorCode != A71chApduErrorCodeP2.ERROR_OK)
                {
                    Logger.Error(" DUT{0}: Failed to unlock module due to GetChallenge command", dutId);
                    break;
                }
                ObsariaA71CHHelperP2 obsariaA71chHelperP2 = new ObsariaA71CHHelperP2();
                byte[] unlockCode = obsariaA71chHelperP2.AES_Decrypt(challenge, key);
                applicationErrorCode = UnlockModuleCommand(dutId, unlockCode);
                if (applicationErrorCode != A71chApduErrorCodeP2.ERROR_OK)
                {
                    numberOfRetries++;
                    // Example with a limit of 3: the first two failures raise the counter to 1 and
                    // 2 and each leads to another round; the third returns
                    // ERROR_CONSUMED_NUMBER_OF_ATTEMPTS.
                    if (numberOfRetries < Convert.ToByte(A71chNumberOfAttempts.DUE_TO_STATUS_ERROR))
                    {
                        Logger.Info(" DUT{0}: Retry once more to unlock module.", dutId);
                    }
                    else
                    {
                        Logger.Error(" DUT{0}: Failed to unlock module due to UnlockModule command.", dutId);
                        applicationErrorCode = A71chApduErrorCodeP2.ERROR_CONSUMED_NUMBER_OF_ATTEMPTS;
                        break;
                    }
                }
                else
                {
                    applicationErrorCode = A71chApduErrorCodeP2.ERROR_OK;
                    break;
                }
            }
            return applicationErrorCode;
        }



        /// <summary>
        /// Opening handshake: a soft reset through the smart-card object, then two FIFO reads
        /// through api, first the answer-to-reset bytes and then a two-byte parameter exchange
        /// reply. Each stage has its own error code, and response holds the last reply read.
        /// SendApduCommand is not used, so no stage is retried.
        /// </summary>
        public virtual A71chApduErrorCodeP2 StartCommunicationWithDevice(IAlgoI2CApi api, out I2CApiResponseFifo response)
        {
            A71chApduErrorCodeP2 res = A71chApduErrorCodeP2.ERROR_OK;

            _obsariaSmartCard.ObsariaA71ChSendByte(15, 200);
            response = _obsariaSmartCard.ObsariaA71ChSoftReset();

            // The reset reply must begin with 0x01 0x00 and not be flagged as failed, or the FIFO
            // reads are skipped.
            if ((response.ResponseData[0] != 0x01) || (response.ResponseData[1] != 0x00) || (response.Fail == true))
            {
                res = A71chApduErrorCodeP2.ERROR_DEVICE_WRONG_SOFT_RESET;
            }
            else
            {
                response = api.ReadFifoData(47, 65535, 200, 0);
                Logger.Info(" #####  Read Answer to Reset() - Length: {0:X2}" , response.ResponseData.Length);
                _obsariaSmartCard.WriteBufferToLogFile(" #####  Read Answer to Reset(): ", response.ResponseData);

                // Replies longer than 4 bytes have their first two bytes dropped before the rest
                // is logged as device info. Example: a 20-byte reply passes bytes 2-19, 18 bytes
                // in all, to ExtractDeviceInfoToLogFile. Shorter replies are only logged raw.
                if (response.ResponseData.Length > 4)
                {
                    byte[] ATR_result = new byte[response.ResponseData.Length - 2];
                    Array.Copy(response.ResponseData, 2, ATR_result, 0, response.ResponseData.Length - 2);
                    _obsariaSmartCard.ExtractDeviceInfoToLogFile(ATR_result);
                }

                // The Fail flag is tested after logging, so the raw bytes of a failed read still
                // reach the log file.
                if (response.Fail == true)
                {
                    res = A71chApduErrorCodeP2.ERROR_DEVICE_SOFT_RESET;
                }
                else
                {
                    // The exchange reply must be exactly 0x01 0xCC. A failed read gives
                    // ERROR_DEVICE_PARAM_EXCHANGE, and any other bytes give
                    // ERROR_DEVICE_WRONG_PARAM.
                    response = api.ReadFifoData(255, 2, 200, 0);
                    Logger.Info(" #####  Parameter Exchange(): {0:X2}-{1:X2}", response.ResponseData[0], response.ResponseData[1]);

                    if (response.Fail == true)
                    {
                        res = A71chApduErrorCodeP2.ERROR_DEVICE_PARAM_EXCHANGE;
                    }
                    else if ((response.ResponseData[0] != 0x01) || (response.ResponseData[1] != 0xCC))
                    {
                        res = A71chApduErrorCodeP2.ERROR_DEVICE_WRONG_PARAM;
                    }
                }
            }
            return res;
        }
    }
}
