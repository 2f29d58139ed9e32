/*
 * Builds command APDUs for a device under test, exchanges them with the card through the shared
 * _obsariaSmartCard transport, and returns an A71chApduErrorCode for every operation. Most command
 * methods fill an ObsariaA71CHCommandStructure, which GetBytesFromStructure flattens to bytes, and
 * pass it to SendApduCommand, which resends on a bad status word. General-purpose storage reads
 * and writes go instead through SendGetGpDataApduCommand and SendSetGpDataApduCommand, which split
 * the transfer into chunks of at most 249 bytes. Several methods read the credential map first and
 * ask ObsariaA71CHHelper whether the target object is locked, then read the map again to confirm
 * the result. InjectRandomECCPublicKey and PutModuleInUnsableState chain these commands in a fixed
 * order, and the latter ends by sending freeze and lock commands for the module.
 */
using System;
using System.Text;
using System.IO;
using System.Collections.Generic;
using ViperExceptions;
using DataIO.Logger;
using System.Linq;

namespace AlgoObsariaA7
{
    /// <summary>
    /// Marked [Serializable], so binary serialization includes the two public instance fields
    /// below, and their types must also be serializable for that to succeed.
    /// </summary>
    [Serializable]
    public class ObsariaA71CHApduCommands
    {
        /// <summary>
        /// Static, so all instances share one logger and it is not part of an instance's serialized
        /// state.
        /// </summary>
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        public ObsariaA71Data _i2CA71chData;
        /// <summary>
        /// Carries every exchange in this class, always as a send-byte call, then a block write,
        /// then a block read, in that order.
        /// </summary>
        public ObsariaA71chSmartCard _obsariaSmartCard;

        /// <summary>
        /// Stores both references as given without a null check, so a null card object shows up
        /// only as a NullReferenceException on the first exchange.
        /// </summary>
        public ObsariaA71CHApduCommands(ObsariaA71Data i2CA71chData, ObsariaA71chSmartCard obsariaSmartCard)
        {
            _i2CA71chData = i2CA71chData;
            _obsariaSmartCard = obsariaSmartCard;
        }

        /// <summary>
        /// Unserialized command. The four header bytes always go on the wire; Lc and Data are
        /// written only when Lc is nonzero. Lc is not checked against Data.Length, and the whole
        /// Data array follows the Lc byte, so Lc=5 with five data bytes gives 4+1+5=10 bytes.
        /// Because this is a struct, each send method works on its own copy, and changes made there
        /// do not reach the caller's value.
        /// </summary>
        public struct ObsariaA71CHCommandStructure
        {
            public byte CLA;
            public byte INS;
            public byte P1;
            public byte P2;
            public byte Lc;
            public byte[] Data;
        }
             
        /// <summary>
        /// Produces the wire form of a command. For CLA 0x80, INS 0x91, P1 0x00, P2 0x04 and Lc 0
        /// it returns exactly those 4 bytes. A 16-byte key with Lc 0x10 gives 4+1+16=21 bytes. The
        /// UTF8 encoding passed to the writer does not affect byte writes.
        /// </summary>
        private static byte[] GetBytesFromStructure(ObsariaA71CHCommandStructure obj)
        {
            byte[] rawdatastream;

            using (MemoryStream memstream = new MemoryStream())
            {
                using (BinaryWriter writer = new BinaryWriter(memstream, Encoding.UTF8))
                {
                    writer.Write(obj.CLA);
                    writer.Write(obj.INS);
                    writer.Write(obj.P1);
                    writer.Write(obj.P2);

                    // When Lc is zero, Data is skipped, so commands that leave Data null or give
                    // it a placeholder byte still serialize to the bare 4-byte header.
                    if (obj.Lc != 0)
                    {
                        writer.Write(obj.Lc);
                        // BinaryWriter.Write(byte[]) writes the raw bytes with no length prefix,
                        // so the frame is header, Lc, data with nothing in between; a null Data
                        // here throws ArgumentNullException.
                        writer.Write(obj.Data);
                    }
                }

                // This runs after the writer's using block has flushed and closed the stream;
                // MemoryStream.ToArray still works on a closed stream and returns every byte
                // written.
                rawdatastream = memstream.ToArray();
            }

            return rawdatastream;
        }

        /// <summary>
        /// This method is exposed to be used by sequencers to send any type of APDU command
        /// </summary>       
        public A71chApduErrorCode SendApduCommand(ObsariaA71CHCommandStructure apdu, bool responseDataExpected, out byte[] responseData, int dutId, string methodName)
        {
            // Becomes ERROR_OK only after a status word matches STATUS_OK, or
            // ERROR_CONSUMED_NUMBER_OF_ATTEMPTS once the limit is reached. With a limit of zero
            // the loop never runs, and the check after it sees 0 >= 0, so the method returns
            // ERROR_CONSUMED_NUMBER_OF_ATTEMPTS without contacting the card.
            A71chApduErrorCode apduStatus = A71chApduErrorCode.ERROR_UNKNOWN;
            // Counts failed exchanges only. It is a byte, so the limit taken from
            // A71chNumberOfAttempts.DUE_TO_STATUS_ERROR must fit in 0 to 255, or Convert.ToByte
            // throws OverflowException at the loop test.
            byte numberOfSendApduAttempts = 0;
            ScReturn scReturn;
            // Collects response bytes only from the one successful exchange, and only when the
            // caller asked for them.
            List<Byte> responseList = new List<byte>();
            ObsariaA71CHHelper helper = new ObsariaA71CHHelper();

            if (apdu.INS == 0x91 && apdu.P1 == 0x00 && apdu.P2 == 0x03)//get applet info
            {
                helper.InitializeAppletInfo(out responseData);
            }
            else if (apdu.INS == 0x91 && apdu.P1 == 0x00 && apdu.P2 == 0x04) //get credential info
            {
                helper.InitializeCredentialInfoMap(out responseData);
            }

            // Resends the same serialized command, with no delay, until one exchange returns the
            // OK status word or the attempt limit is used up.
            while (numberOfSendApduAttempts < Convert.ToByte(A71chNumberOfAttempts.DUE_TO_STATUS_ERROR))
            {
                // The single byte 0x0F goes out first, then the full command as one block, then
                // one block is read with the arguments 200 and false; the status word and any
                // response data come from that read.
                _obsariaSmartCard.ObsariaA71ChSendByte(0x0F, 200);
                _obsariaSmartCard.ObsariaA71ChBlockWrite(GetBytesFromStructure(apdu));                    
                scReturn = _obsariaSmartCard.ObsariaA71ChBlockRead(200, false);

                // The status word is Sw1 in the high byte and Sw2 in the low byte; for example Sw1
                // 0x6A and Sw2 0x82 combine to 0x6A82, which is then compared with STATUS_OK as a
                // 16-bit value.
                if (Convert.ToUInt16(scReturn.Sw1 << 8 | scReturn.Sw2) != Convert.ToUInt16(ObsariaA71chCommandStatus.STATUS_OK))
                {
                    numberOfSendApduAttempts += 1;
                }
                else
                {
                    apduStatus = A71chApduErrorCode.ERROR_OK;

                    // Commands that pass false get an empty array even if the card sent data with
                    // its status word.
                    if (true == responseDataExpected)
                    {
                        responseList.AddRange(scReturn.RetData);
                    }
                    break;
                }
            }

            // Always a new array, never null: it holds the successful reply's RetData, or nothing
            // when no exchange succeeded or no data was expected.
            responseData = responseList.ToArray();

            // Reached with the counter at the limit only when every attempt returned a non-OK
            // status word, because a success breaks out of the loop before the counter reaches it.
            if (numberOfSendApduAttempts >= Convert.ToByte(A71chNumberOfAttempts.DUE_TO_STATUS_ERROR))
            {
                apduStatus = A71chApduErrorCode.ERROR_CONSUMED_NUMBER_OF_ATTEMPTS;
            }

            return apduStatus;
        }

        /// <summary>
        /// Writes a prepared command's Data to GP storage in frames of at most 249 (0xF9) data
        /// bytes. P1/P2 of the header are read as a big-endian start offset. Each frame copies CLA
        /// and INS, puts the running offset in P1/P2, sets its own Lc and carries its slice of
        /// data. For 300 bytes at offset 0x0100, the first frame writes 249 bytes at 0x0100 and the
        /// second writes 51 bytes at 0x01F9. A frame that uses up its retries ends the method, and
        /// frames already accepted stay written.
        /// </summary>
        public A71chApduErrorCode SendSetGpDataApduCommand(ObsariaA71CHCommandStructure apdu, int dutId, string methodName)
        {
            A71chApduErrorCode apduStatus = A71chApduErrorCode.ERROR_OK;
            byte numberOfSendApduAttempts = 0;
            ScReturn scReturn;
        
            const byte limitBytes = 0xF9;
            int sendingIterator = 0;
            // Only the header bytes and the data after index 4 are reused. The caller's Lc byte
            // does not reach the card, because each frame's Lc is set below; it only has to be
            // nonzero for GetBytesFromStructure to include Data.
            byte[] dataToBeSend = GetBytesFromStructure(apdu);
            // Data length is the serialized length minus 4 header bytes and 1 Lc byte. If the
            // caller's Lc was zero, the serialized form has 4 bytes, this gives -1, the loop does
            // not run, and the method returns ERROR_OK without sending anything.
            int dataElementsLength = dataToBeSend.Length - 5;
            // Rebuilds the start offset from P1 (high) and P2 (low); P1 0x01 and P2 0x20 give
            // 0x0120, which is 288.
            int offset = Convert.ToUInt16(Convert.ToUInt16(dataToBeSend[2]) << 8 | Convert.ToUInt16(dataToBeSend[3]));

            while (sendingIterator < dataElementsLength)
            {
                // Each frame gets the full retry budget, so failures on one frame do not reduce
                // the attempts left for the next.
                numberOfSendApduAttempts = 0;
                // The test is strictly greater than, so exactly 249 remaining bytes go through the
                // final-frame branch in one piece.
                if ((dataElementsLength - sendingIterator) > limitBytes)
                {
                    // 249 data bytes plus the 5-byte header and Lc give a 254-byte frame.
                    byte[] chunkFrame = new byte[limitBytes + 5];
                    chunkFrame[0] = dataToBeSend[0];
                    chunkFrame[1] = dataToBeSend[1];
                    chunkFrame[2] = (byte)((offset >> 8) & 0xFF);
                    chunkFrame[3] = (byte)(offset & 0xFF);
                    chunkFrame[4] = limitBytes;
                    Array.Copy(dataToBeSend, (sendingIterator + 5), chunkFrame, 5, limitBytes);
                    // The position and the card offset advance together before the frame is sent,
                    // and a failed frame returns instead of looping, so a retried frame is never
                    // sent with a shifted offset.
                    sendingIterator = sendingIterator + limitBytes;
                    offset = offset + limitBytes;

                    while (numberOfSendApduAttempts < Convert.ToByte(A71chNumberOfAttempts.DUE_TO_STATUS_ERROR))
                    {
                        _obsariaSmartCard.ObsariaA71ChSendByte(0x0F, 200);
                        _obsariaSmartCard.ObsariaA71ChBlockWrite(chunkFrame);
                        scReturn = _obsariaSmartCard.ObsariaA71ChBlockRead(200, false);

                        if (Convert.ToUInt16(scReturn.Sw1 << 8 | scReturn.Sw2) == Convert.ToUInt16(ObsariaA71chCommandStatus.STATUS_OK))
                        {
                            break;
                        }

                        numberOfSendApduAttempts += 1;

                        // Returns immediately, so later frames are never attempted once one frame
                        // runs out of retries.
                        if (numberOfSendApduAttempts >= Convert.ToByte(A71chNumberOfAttempts.DUE_TO_STATUS_ERROR))
                        {
                            apduStatus = A71chApduErrorCode.ERROR_CONSUMED_NUMBER_OF_ATTEMPTS;
                            return apduStatus;
                        }
                    }
                }
                else
                {
                    // Fits in a byte because this branch only runs when 249 or fewer bytes remain.
                    byte length = (byte)(dataElementsLength - sendingIterator);
                    byte[] chunkFrame = new byte[length + 5];                    
                    chunkFrame[0] = dataToBeSend[0];
                    chunkFrame[1] = dataToBeSend[1];
                    chunkFrame[2] = (byte)((offset >> 8) & 0xFF);
                    chunkFrame[3] = (byte)(offset & 0xFF);
                    chunkFrame[4] = length;
                    Array.Copy(dataToBeSend, (sendingIterator + 5), chunkFrame, 5, length);
                    // Marks all data as consumed, so the outer loop ends after this frame
                    // succeeds.
                    sendingIterator = dataElementsLength;

                    while (numberOfSendApduAttempts < Convert.ToByte(A71chNumberOfAttempts.DUE_TO_STATUS_ERROR))
                    {
                        _obsariaSmartCard.ObsariaA71ChSendByte(0x0F, 200);
                        _obsariaSmartCard.ObsariaA71ChBlockWrite(chunkFrame);
                        scReturn = _obsariaSmartCard.ObsariaA71ChBlockRead(200, false);

                        if (Convert.ToUInt16(scReturn.Sw1 << 8 | scReturn.Sw2) == Convert.ToUInt16(ObsariaA71chCommandStatus.STATUS_OK))
                        {
                            break;
                        }

                        numberOfSendApduAttempts += 1;

                        if (numberOfSendApduAttempts >= Convert.ToByte(A71chNumberOfAttempts.DUE_TO_STATUS_ERROR))
                        {
                            apduStatus = A71chApduErrorCode.ERROR_CONSUMED_NUMBER_OF_ATTEMPTS;
                            return apduStatus;
                        }
                    }
                }
            }

            return apduStatus;
        }

        /// <summary>
        /// Reads responseDataLength bytes of GP storage in chunks of at most 249. Only CLA, INS, P1
        /// and P2 of apdu are used, and P1/P2 give the start offset. Each chunk request is a 7-byte
        /// frame with Lc 2 and the big-endian count 0x00, n as its data. For 500 bytes it asks for
        /// 249, 249 and 2 bytes at offset, offset+249 and offset+498, and copies them into
        /// responseData at 0, 249 and 498.
        /// </summary>
        public A71chApduErrorCode SendGetGpDataApduCommand(ObsariaA71CHCommandStructure apdu, out byte[] responseData, ushort responseDataLength, int dutId, string methodName)
        {
            A71chApduErrorCode apduStatus = A71chApduErrorCode.ERROR_OK;
            byte numberOfSendApduAttempts = 0;
            ScReturn scReturn;

            const byte limitBytes = 0xF9;
            int getIterator = 0;

            byte[] dataToBeSend = GetBytesFromStructure(apdu);
            int offset = Convert.ToUInt16(Convert.ToUInt16(dataToBeSend[2]) << 8 | Convert.ToUInt16(dataToBeSend[3]));

            // Allocated before any exchange, so on failure the caller gets a buffer that holds the
            // chunks that arrived and zeros after them; a length of zero returns an empty array
            // with ERROR_OK and no exchange.
            responseData = new byte[responseDataLength];

            while (getIterator < responseDataLength)
            {
                // Resets the retry count so each chunk request has its own attempts.
                numberOfSendApduAttempts = 0; ;
                if ((responseDataLength - getIterator) > limitBytes)
                {
                    byte[] chunkFrame = new byte[0x07];
                    chunkFrame[0] = dataToBeSend[0];
                    chunkFrame[1] = dataToBeSend[1];
                    chunkFrame[2] = (byte)((offset >> 8) & 0xFF);
                    chunkFrame[3] = (byte)(offset & 0xFF);
                    chunkFrame[4] = 0x02;
                    chunkFrame[5] = 0x00;
                    // The request's second count byte; with the first fixed at 0x00, the card is
                    // asked for 0x00F9, that is 249 bytes.
                    chunkFrame[6] = limitBytes;

                    while (numberOfSendApduAttempts < Convert.ToByte(A71chNumberOfAttempts.DUE_TO_STATUS_ERROR))
                    {
                        _obsariaSmartCard.ObsariaA71ChSendByte(0x0F, 200);
                        _obsariaSmartCard.ObsariaA71ChBlockWrite(chunkFrame);
                        scReturn = _obsariaSmartCard.ObsariaA71ChBlockRead(200, false);

                        if (Convert.ToUInt16(scReturn.Sw1 << 8 | scReturn.Sw2) != Convert.ToUInt16(ObsariaA71chCommandStatus.STATUS_OK))
                        {
                            numberOfSendApduAttempts += 1;
                        }
                        else
                        {
                            // Copies exactly 249 bytes; a reply with fewer bytes makes Array.Copy
                            // throw ArgumentException, and bytes past 249 are ignored.
                            Array.Copy(scReturn.RetData, 0, responseData, getIterator, limitBytes);
                            getIterator = getIterator + limitBytes;
                            // The offset advances only after a successful reply, so a retried
                            // request asks for the same region again.
                            offset = offset + limitBytes;
                            break;
                        }

                        if (numberOfSendApduAttempts >= Convert.ToByte(A71chNumberOfAttempts.DUE_TO_STATUS_ERROR))
                        {
                            apduStatus = A71chApduErrorCode.ERROR_CONSUMED_NUMBER_OF_ATTEMPTS;
                            return apduStatus;
                        }
                    }
                }
                else
                {
                    // Fits in a byte because this branch only runs when 249 or fewer bytes remain.
                    byte length = (byte)(responseDataLength - getIterator);
                    byte[] chunkFrame = new byte[0x07];
                    chunkFrame[0] = dataToBeSend[0];
                    chunkFrame[1] = dataToBeSend[1];
                    chunkFrame[2] = (byte)((offset >> 8) & 0xFF);
                    chunkFrame[3] = (byte)(offset & 0xFF);
                    chunkFrame[4] = 2;
                    chunkFrame[5] = 0;
                    chunkFrame[6] = length;

                    while (numberOfSendApduAttempts < Convert.ToByte(A71chNumberOfAttempts.DUE_TO_STATUS_ERROR))
                    {
                        _obsariaSmartCard.ObsariaA71ChSendByte(0x0F, 200);
                        _obsariaSmartCard.ObsariaA71ChBlockWrite(chunkFrame);
                        scReturn = _obsariaSmartCard.ObsariaA71ChBlockRead(200, false);

                        if (Convert.ToUInt16(scReturn.Sw1 << 8 | scReturn.Sw2) != Convert.ToUInt16(ObsariaA71chCommandStatus.STATUS_OK))
                        {
                            numberOfSendApduAttempts += 1;
                        }
                        else
                        {
                            // Copies the final length bytes and moves the position to the end,
                            // which ends the outer loop.
                            Array.Copy(scReturn.RetData, 0, responseData, getIterator, length);
                            getIterator = (int)(responseDataLength);
                            break;
                        }

                        if (numberOfSendApduAttempts >= Convert.ToByte(A71chNumberOfAttempts.DUE_TO_STATUS_ERROR))
                        {
                            apduStatus = A71chApduErrorCode.ERROR_CONSUMED_NUMBER_OF_ATTEMPTS;
                            return apduStatus;
                        }
                    }
                }
            }

            return apduStatus;
        }

        /// <summary>
        /// Sends one select command (CLA 0x00, INS 0xA4, P1 0x04) with a fixed five-byte payload
        /// and returns the first two reply bytes; PutModuleInUnsableState passes the second byte to
        /// IsDebugModeOn.
        /// </summary>
        public A71chApduErrorCode SelectCommand(out byte[] appletAndDebugInfo, int dutId)
        {            
            A71chApduErrorCode apduStatus = A71chApduErrorCode.ERROR_OK;
            appletAndDebugInfo = new byte[2];

            if (appletAndDebugInfo.Length != 2)
            {
                apduStatus = A71chApduErrorCode.ERROR_ARRAY_SIZE;
            }
            else
            {
                ScReturn scReturn;

                ObsariaA71CHCommandStructure apdu = new ObsariaA71CHCommandStructure();                                
                apdu.CLA = 0x00;
                apdu.INS = 0xA4;
                apdu.P1 = 0x04;
                apdu.P2 = 0x00;
                apdu.Lc = 0x05;
                apdu.Data = new byte[5] { 0x61, 0x37, 0x31, 0x63, 0x68 };

                {
                    // Unlike SendApduCommand, this exchange runs once and the status word is not
                    // compared; a reply shorter than two bytes makes the copy below throw
                    // IndexOutOfRangeException.
                    _obsariaSmartCard.ObsariaA71ChSendByte(0x0F, 200);
                    _obsariaSmartCard.ObsariaA71ChBlockWrite(GetBytesFromStructure(apdu));                    
                    scReturn = _obsariaSmartCard.ObsariaA71ChBlockRead(200, false);

                    appletAndDebugInfo[0] = scReturn.RetData[0];
                    appletAndDebugInfo[1] = scReturn.RetData[1];
                }
            }

            return apduStatus;
        }

        /// <summary>
        /// Requests a full reset (INS 0x94, P2 from A71chResetFlavor.FULL_RESET). Lc is zero, so
        /// the one-byte Data array is not serialized and only the 4 header bytes are sent.
        /// </summary>
        public A71chApduErrorCode EraseModuleCommand(int dutId)
        {
            A71chApduErrorCode apduStatus = A71chApduErrorCode.ERROR_UNKNOWN;
            byte[] response;

            ObsariaA71CHCommandStructure commandStructure = new ObsariaA71CHCommandStructure();            
            commandStructure.CLA = 0x80;
            commandStructure.INS = 0x94;
            commandStructure.P1 = 0x00;
            commandStructure.P2 = Convert.ToByte(A71chResetFlavor.FULL_RESET);
            commandStructure.Lc = 0x00;
            commandStructure.Data = new byte[1];

            // MethodBase.GetCurrentMethod().Name resolves to this method's own name, so the same
            // text reaches SendApduCommand and the error log.
            apduStatus = SendApduCommand(commandStructure, false, out response, dutId, System.Reflection.MethodBase.GetCurrentMethod().Name);
            if (apduStatus != A71chApduErrorCode.ERROR_OK) { Logger.Error(" DUT:{0} - Failed to send {1} with error code {2} ", dutId, System.Reflection.MethodBase.GetCurrentMethod().Name, apduStatus.ToString()); }
            return apduStatus;
        }

        /// <summary>
        /// Sends the module freeze (INS 0x93, P2 0xDD) as a bare 4-byte header.
        /// PutModuleInUnsableState sends it after the plain-injection lock and before the module
        /// lock.
        /// </summary>
        public A71chApduErrorCode FreezeModuleCommand(int dutId)
        {
            A71chApduErrorCode apduStatus = A71chApduErrorCode.ERROR_UNKNOWN;

            byte[] responseBody;
            ObsariaA71CHCommandStructure apdu = new ObsariaA71CHCommandStructure();
            apdu.CLA = 0x80;
            apdu.INS = 0x93;
            apdu.P1 = 0x00;
            apdu.P2 = 0xDD;
            apdu.Lc = 0x00;
            apdu.Data = new byte[1];

            apduStatus = SendApduCommand(apdu, false, out responseBody, dutId, System.Reflection.MethodBase.GetCurrentMethod().Name);
            if (apduStatus != A71chApduErrorCode.ERROR_OK) { Logger.Error(" DUT:{0} - Failed to send {1} with error code {2} ", dutId, System.Reflection.MethodBase.GetCurrentMethod().Name, apduStatus.ToString()); }
            return apduStatus;
        }

        /// <summary>
        /// Loads a configuration key at configKeyIndex. An unwrapped key must be 16 bytes and a
        /// wrapped one 24 bytes; indicator values other than these two skip the length checks and
        /// are sent as given. A null keyToInject throws NullReferenceException at the first length
        /// test.
        /// </summary>
        public A71chApduErrorCode SetConfigKeyCommand(byte configKeyIndex, A70WrappingIndicatorP2 wrappingIndicator, byte[] keyToInject, int dutId)
        {
            A71chApduErrorCode apduStatus = A71chApduErrorCode.ERROR_UNKNOWN;
            if ((wrappingIndicator == A70WrappingIndicatorP2.UNWRAPPED) && (keyToInject.Length != 16))
            {
                apduStatus = A71chApduErrorCode.ERROR_INCORRECT_KEY_LENGTH;
                Logger.Error(" DUT:{0} - Failed to send {1} with error code {2} ", dutId, System.Reflection.MethodBase.GetCurrentMethod().Name, apduStatus.ToString());
            }
            else if ((wrappingIndicator == A70WrappingIndicatorP2.WRAPPED) && (keyToInject.Length != 24))
            {
                // A wrapped key of the wrong length is logged and not sent; apduStatus stays
                // ERROR_UNKNOWN, so the caller gets a non-OK result.
                Logger.Error(" DUT:{0} - Failed to send {1} with error code {2} ", dutId, System.Reflection.MethodBase.GetCurrentMethod().Name, apduStatus.ToString());
            }
            else
            {
                byte[] responseBody;
                ObsariaA71CHCommandStructure apdu = new ObsariaA71CHCommandStructure();
                apdu.CLA = 0x80;
                apdu.INS = 0x32;
                // P1 selects the key slot and P2 carries the wrapping indicator's numeric value.
                apdu.P1 = configKeyIndex;
                apdu.P2 = Convert.ToByte(wrappingIndicator);
                // Lc equals the key length, so a 16-byte unwrapped key gives a 21-byte frame: 4
                // header bytes, Lc 0x10 and the key.
                apdu.Lc = Convert.ToByte(keyToInject.Length);
                apdu.Data = new byte[keyToInject.Length];
                Array.Copy(keyToInject, apdu.Data, keyToInject.Length);

                apduStatus = SendApduCommand(apdu, false, out responseBody, dutId, System.Reflection.MethodBase.GetCurrentMethod().Name);
            }

            if (apduStatus != A71chApduErrorCode.ERROR_OK) { Logger.Error(" DUT:{0} - Failed to send {1} with error code {2} ", dutId, System.Reflection.MethodBase.GetCurrentMethod().Name, apduStatus.ToString()); }
            return apduStatus;
        }

        /// <summary>
        /// Shares INS 0x92 with LockPlainInjectionCommand; the two differ only in the
        /// A71chSetModuleFlavor value placed in P2.
        /// </summary>
        public A71chApduErrorCode LockModuleCommand(int dutId)
        {
            A71chApduErrorCode apduStatus = A71chApduErrorCode.ERROR_UNKNOWN;

            byte[] responseBody;

            ObsariaA71CHCommandStructure apdu = new ObsariaA71CHCommandStructure();
            apdu.CLA = 0x80;
            apdu.INS = 0x92;
            apdu.P1 = 0x00;
            apdu.P2 = Convert.ToByte(A71chSetModuleFlavor.LOCK_MODULE);
            apdu.Lc = 0x00;
            apdu.Data = new byte[1];

            apduStatus = SendApduCommand(apdu, false, out responseBody, dutId, System.Reflection.MethodBase.GetCurrentMethod().Name);
            if (apduStatus != A71chApduErrorCode.ERROR_OK) { Logger.Error(" DUT:{0} - Failed to send {1} with error code {2} ", dutId, System.Reflection.MethodBase.GetCurrentMethod().Name, apduStatus.ToString()); };
            return apduStatus;
        }

        /// <summary>
        /// Command to set Random EC key pair from the A71CH.
        /// </summary>
        public A71chApduErrorCode SetKeyPairCommand(int dutId, byte keyPairIndex)
        {
            // Runs a check, act, verify sequence. It validates the index, reads the credential map
            // and refuses a locked pair with ERROR_KEYPAIR_LOCKED. It then sends the generate
            // command and reads the map again to confirm the pair is now an initialized, unlocked
            // ECC key pair. Each step runs only if the one before it returned ERROR_OK.
            A71chApduErrorCode apduStatus = A71chApduErrorCode.ERROR_UNKNOWN;

            // The bound is the number of names in A71chKeyPairIndex; with four names, indexes 0 to
            // 3 pass and 4 is rejected.
            if (Enum.GetNames(typeof(A71chKeyPairIndex)).Length <= keyPairIndex)
            {
                Logger.Error("DUT{0}: SetKeyPairCommand - Invalid key pair index {1}", dutId, keyPairIndex);
                apduStatus = A71chApduErrorCode.ERROR_INVALID_PARAMETER;
            }
            else
            {
                ObsariaA71CHHelper obsariaA71ChHelper = new ObsariaA71CHHelper();

                byte[] credentiaInfoRetuned;
                // The map entry for key pair i is read at map position 1+i, so a map shorter than
                // 2+keyPairIndex bytes makes the lock check throw IndexOutOfRangeException.
                apduStatus = GetCredentialInfoCommand(out credentiaInfoRetuned, dutId);
                if (A71chApduErrorCode.ERROR_OK != apduStatus)
                {
                    Logger.Error("DUT{0}: SetKeyPairCommand - GetCredentialInfoCommand failed, key pair index{1}", dutId, keyPairIndex);
                }
                else if (obsariaA71ChHelper.IsKeyPairLocked(credentiaInfoRetuned[(1 + keyPairIndex)], dutId) == true)
                {
                    Logger.Error("DUT{0}: SetKeyPairCommand - Key pair at index {1} is already locked", dutId, keyPairIndex);
                    apduStatus = A71chApduErrorCode.ERROR_KEYPAIR_LOCKED;
                }
                else
                {

                    byte[] responseBody;
                    ObsariaA71CHCommandStructure apdu = new ObsariaA71CHCommandStructure();
                    apdu.CLA = 0x80;
                    // Data is left null, which is not serialized because Lc is zero, so the 4-byte
                    // header alone carries the request.
                    apdu.INS = 0x12;
                    apdu.P1 = keyPairIndex;
                    apdu.P2 = 0x00;
                    apdu.Lc = 0x00;

                    // No response data is requested; the result is confirmed through the
                    // credential map read that follows, not through the reply.
                    apduStatus = SendApduCommand(apdu, false, out responseBody, dutId, System.Reflection.MethodBase.GetCurrentMethod().Name);
                    if (A71chApduErrorCode.ERROR_OK != apduStatus)
                    {
                        Logger.Error("DUT{0}: SetKeyPairCommand - Setting random key pair failed", dutId);
                    }
                    else
                    {
                        //Check if the key is initialized and unlocked
                        apduStatus = GetCredentialInfoCommand(out credentiaInfoRetuned, dutId);
                        // A send that succeeded but whose second map does not show an initialized,
                        // unlocked ECC key pair returns ERROR_KEYPAIR_ABSENT_AND_UNLOCKED.
                        if (A71chApduErrorCode.ERROR_OK != apduStatus)
                        {
                            Logger.Error("DUT{0}: SetKeyPairCommand - GetCredentialInfoCommand failed, key pair index{1}", dutId, keyPairIndex);
                        }
                        else if (obsariaA71ChHelper.IsCredentialInitializedAndUnlocked(credentiaInfoRetuned[(1 + keyPairIndex)], Convert.ToByte(ObsariaA71chSecurityObject.ECC_KEY_PAIR)) == false)
                        {
                            Logger.Error("DUT{0}: SetKeyPairCommand - Key pair at index {1} was not initialized", dutId, keyPairIndex);
                            apduStatus = A71chApduErrorCode.ERROR_KEYPAIR_ABSENT_AND_UNLOCKED;
                        }
                    }
                }
            }
            return apduStatus;
        }

        public A71chApduErrorCode GetKeyPairCommand(out byte[] keyBuff, int dutId, byte keyPairIndex)
        {
            // Reads a key pair's public part only after the credential map shows the pair
            // initialized and unlocked. keyPairIndex is used directly as map position
            // 1+keyPairIndex, so a value past the end of the map throws IndexOutOfRangeException.
            A71chApduErrorCode apduStatus = A71chApduErrorCode.ERROR_UNKNOWN;
            // This 65-byte zeroed buffer is what the caller receives when no command is sent; once
            // the command is sent, SendApduCommand replaces it with the reply.
            keyBuff = new byte[65];

            byte[] credentiaInfoRetuned;
            ObsariaA71CHHelper obsariaA71ChHelper = new ObsariaA71CHHelper();

            apduStatus = GetCredentialInfoCommand(out credentiaInfoRetuned, dutId);
            if (A71chApduErrorCode.ERROR_OK != apduStatus)
            {
                Logger.Error("DUT{0}: GetKeyPairCommand - GetCredentialInfoCommand failed for keypair index {1}", dutId, keyPairIndex);
            }
            else if (obsariaA71ChHelper.IsCredentialInitializedAndUnlocked(credentiaInfoRetuned[(1 + keyPairIndex)], Convert.ToByte(ObsariaA71chSecurityObject.ECC_KEY_PAIR)) == false)
            {
                Logger.Error("DUT{0}: GetKeyPairCommand - KeyPair index {1} not initialized correctly", dutId, keyPairIndex);
                apduStatus = A71chApduErrorCode.ERROR_KEYPAIR_ABSENT_AND_UNLOCKED;
            }
            else
            {
                ObsariaA71CHCommandStructure apdu = new ObsariaA71CHCommandStructure();
                apdu.CLA = 0x80;
                apdu.INS = 0x11;
                apdu.P1 = keyPairIndex;
                apdu.P2 = 0x00;
                apdu.Lc = 0x00;

                // InjectRandomECCPublicKey passes this reply straight to SetPublicKeyCommand as an
                // unwrapped key, which that method accepts only at exactly 65 bytes.
                apduStatus = SendApduCommand(apdu, true, out keyBuff, dutId, System.Reflection.MethodBase.GetCurrentMethod().Name);
                if ((keyBuff == null) && (A71chApduErrorCode.ERROR_OK == apduStatus))
                {
                    apduStatus = A71chApduErrorCode.ERROR_UNEXPECTED_RESPONSE_VALUE;
                }
                if (A71chApduErrorCode.ERROR_OK != apduStatus)
                {
                    Logger.Error("DUT{0}: GetKeyPairCommand - Get key pair failed for index{1}", dutId, keyPairIndex);
                }
                else
                {
                    apduStatus = A71chApduErrorCode.ERROR_OK;
                }
            }
            return apduStatus;
        }

        /// <summary>
        /// Writes length bytes of inputData to GP storage at offset. It rejects ranges past 4096
        /// bytes, and it refuses a range that IsGpDataLocked reports as locked. It writes through
        /// the chunking sender, then reads the credential map again and returns
        /// ERROR_UNEXPECTED_SECURITY_OBJECT_STATE if the range is not reported as initialized and
        /// unlocked.
        /// </summary>
        public A71chApduErrorCode SetGpDataCommand(int dutId, byte[] inputData, ushort offset, ushort length)
        {
            A71chApduErrorCode apduStatus = A71chApduErrorCode.ERROR_OK;
            // The sum is computed as an int, so two large ushort values cannot wrap; offset 4000
            // with length 100 gives 4100 and is rejected, while 4032 with 64 gives exactly 4096
            // and passes.
            if ((offset + length) > 4096)
            {
                apduStatus = A71chApduErrorCode.ERROR_INVALID_PARAMETER;
                Logger.Error("DUT{0}: SetGpDataCommand - Boundary limit check failed, offset {1}, length {2}", dutId, offset, length);
            }
            else
            {
                byte[] credentiaInfoRetuned;
                int lockedMapElement;
                ObsariaA71CHHelper obsariaA71ChHelper = new ObsariaA71CHHelper();

                apduStatus = GetCredentialInfoCommand(out credentiaInfoRetuned, dutId);
                if (A71chApduErrorCode.ERROR_OK != apduStatus)
                {
                    Logger.Error("DUT{0}: SetGpDataCommand - GetCredentialInfoCommand failed, offset {1}, length {2}", dutId, offset, length);
                }
                else if (obsariaA71ChHelper.IsGpDataLocked(offset, length, credentiaInfoRetuned, out lockedMapElement) == true)
                {
                    Logger.Error("DUT{0}: SetGpDataCommand - GP storage already locked, offset {1}, length {2}", dutId, offset, length);
                    apduStatus = A71chApduErrorCode.ERROR_GP_STORAGE_IS_LOCKED;
                }
                else
                {
                    ObsariaA71CHCommandStructure inputHeader = new ObsariaA71CHCommandStructure();
                    inputHeader.CLA = 0x80;
                    inputHeader.INS = 0x72;
                    inputHeader.P1 = (byte)((offset & 0xFF00) >> 8);
                    inputHeader.P2 = (byte)(offset & 0x00FF);
                    // The chunker recomputes Lc for every frame, so this value only needs to be
                    // nonzero for Data to be serialized.
                    inputHeader.Lc = 0x01;
                    inputHeader.Data = new byte[length];
                    // inputData must hold at least length bytes or Array.Copy throws
                    // ArgumentException; only its first length bytes are sent.
                    Array.Copy(inputData, 0, inputHeader.Data, 0, length);

                    // 224 bytes fit in one frame, while 300 bytes would go as 249 and then 51 at
                    // the next offset.
                    apduStatus = SendSetGpDataApduCommand(inputHeader, dutId, System.Reflection.MethodBase.GetCurrentMethod().Name);
                    if (A71chApduErrorCode.ERROR_OK != apduStatus)
                    {
                        Logger.Error("DUT{0}: SetGpDataCommand - Programming GP storage failed, offset {1}, length {2}", dutId, offset, length);
                    }
                    else
                    {
                        //Check if memory initialized and unlocked
                        apduStatus = GetCredentialInfoCommand(out credentiaInfoRetuned, dutId);
                        if (A71chApduErrorCode.ERROR_OK != apduStatus)
                        {
                            Logger.Error("DUT{0}: SetGpDataCommand - GetCredentialInfoCommand failed, offset {1}, length {2}", dutId, offset, length);
                        }
                        else if (obsariaA71ChHelper.IsGpDataInitializedAndUnlocked(offset, length, credentiaInfoRetuned) == false)
                        {
                            // Converts a write the card accepted, but whose map does not show the
                            // range initialized and unlocked, into a failure.
                            apduStatus = A71chApduErrorCode.ERROR_UNEXPECTED_SECURITY_OBJECT_STATE;
                            Logger.Error("DUT{0}: SetGpDataCommand - GP storage not initialized correctly, offset {1}, length {2}", dutId, offset, length);
                        }

                    }
                }
            }
            return apduStatus;
        }

        /// <summary>
        /// Reads GP storage without consulting the credential map. The header's two zero data bytes
        /// are not used on the wire, because SendGetGpDataApduCommand takes only CLA, INS, P1 and
        /// P2 and builds its own count bytes.
        /// </summary>
        public A71chApduErrorCode GetGpDataCommand(out byte[] outputGpData, int dutId, ushort offset, ushort length)
        {
            A71chApduErrorCode apduStatus = A71chApduErrorCode.ERROR_OK;
            // On the bounds-failure path the caller gets this zeroed array of the requested
            // length; otherwise SendGetGpDataApduCommand replaces it with its own array.
            outputGpData = new byte[length];
            // Uses the same 4096-byte limit as SetGpDataCommand, computed in int so it cannot
            // wrap.
            if ((offset + length) > 4096)
            {
                apduStatus = A71chApduErrorCode.ERROR_INVALID_PARAMETER;
                Logger.Error("DUT{0}: GetGpDataCommand - Boundary limit check failed, offset {1}, length {2}", dutId, offset, length);
            }
            else
            {
                ObsariaA71CHCommandStructure inputHeader = new ObsariaA71CHCommandStructure();
                inputHeader.CLA = 0x80;
                inputHeader.INS = 0x71;
                inputHeader.P1 = (byte)((offset & 0xFF00) >> 8);
                inputHeader.P2 = (byte)(offset & 0x00FF);
                inputHeader.Lc = 0x02;
                inputHeader.Data = new byte[2];

                apduStatus = SendGetGpDataApduCommand(inputHeader, out outputGpData, length, dutId, System.Reflection.MethodBase.GetCurrentMethod().Name);
                if (A71chApduErrorCode.ERROR_OK != apduStatus)
                {
                    Logger.Error("DUT{0}: GetGpDataCommand - Reading GP storage failed, offset {1}, length {2}", dutId, offset, length);
                }
            }
            return apduStatus;
        }

        /// <summary>
        /// Requests applet information with INS 0x91; GetCredentialInfoCommand and
        /// GetUniqueIdCommand use the same INS and differ only in P2. PutModuleInUnsableState reads
        /// byte 2 of the result to decide whether the module is already locked.
        /// </summary>
        public A71chApduErrorCode GetAppletInfoCommand(out byte[] appletInfo, int dutId)
        {
            A71chApduErrorCode apduStatus = A71chApduErrorCode.ERROR_UNKNOWN;
            // Sized by the number of names in A71chAppletInfoIndex, but replaced by the reply once
            // the command is sent.
            appletInfo = new byte[Enum.GetNames(typeof(A71chAppletInfoIndex)).Length];

            ObsariaA71CHCommandStructure apdu = new ObsariaA71CHCommandStructure();
            apdu.CLA = 0x80;
            apdu.INS = 0x91;
            apdu.P1 = 0x00;
            apdu.P2 = Convert.ToByte(A71chModuleInfoType.APPLET_INFO);
            apdu.Lc = 0x00;
            apdu.Data = new byte[1];

            apduStatus = SendApduCommand(apdu, true, out appletInfo, dutId, System.Reflection.MethodBase.GetCurrentMethod().Name);
            if ((appletInfo == null) && (A71chApduErrorCode.ERROR_OK == apduStatus))
            {
                apduStatus = A71chApduErrorCode.ERROR_UNEXPECTED_RESPONSE_VALUE;
            }
            if (apduStatus != A71chApduErrorCode.ERROR_OK) { Logger.Error(" DUT:{0} - Failed to send {1} with error code {2} ", dutId, System.Reflection.MethodBase.GetCurrentMethod().Name, apduStatus.ToString()); }
            return apduStatus;
        }

        /// <summary>
        /// Freezes a key pair unless the state byte already reports it as locked. Only the low four
        /// bits of credentialState are compared, so 0xA5 is compared as 0x05. An already-locked
        /// pair returns ERROR_OK without contacting the card.
        /// </summary>
        public A71chApduErrorCode FreezeKeyPairCommand(byte keyPairIndex, byte credentialState, int dutId)
        {
            A71chApduErrorCode apduStatus = A71chApduErrorCode.ERROR_UNKNOWN;

            if ((credentialState & 0x0F) == Convert.ToByte(A71chCredentialState.CREDENTIAL_LOCKED))
            {
                apduStatus = A71chApduErrorCode.ERROR_OK;
            }
            else
            {
                byte[] responseBody;
                ObsariaA71CHCommandStructure apdu = new ObsariaA71CHCommandStructure();
                apdu.CLA = 0x80;
                apdu.INS = 0x13;
                apdu.P1 = keyPairIndex;
                apdu.P2 = 0x00;
                apdu.Lc = 0x00;
                apdu.Data = new byte[1];

                apduStatus = SendApduCommand(apdu, false, out responseBody, dutId, System.Reflection.MethodBase.GetCurrentMethod().Name);
            }
            if (apduStatus != A71chApduErrorCode.ERROR_OK) { Logger.Error(" DUT:{0} - Failed to send {1} with error code {2} ", dutId, System.Reflection.MethodBase.GetCurrentMethod().Name, apduStatus.ToString()); }
            return apduStatus;
        }

        /// <summary>
        /// Same pattern as FreezeKeyPairCommand, with INS 0x23 instead of 0x13 and P1 naming a
        /// public-key slot.
        /// </summary>
        public A71chApduErrorCode FreezePublicKeyCommand(byte publicKeyIndex, byte credentialState, int dutId)
        {
            A71chApduErrorCode apduStatus = A71chApduErrorCode.ERROR_UNKNOWN;

            if ((credentialState & 0x0F) == Convert.ToByte(A71chCredentialState.CREDENTIAL_LOCKED))
            {
                apduStatus = A71chApduErrorCode.ERROR_OK;
            }
            else
            {
                byte[] responseBody;
                ObsariaA71CHCommandStructure apdu = new ObsariaA71CHCommandStructure();
                apdu.CLA = 0x80;
                apdu.INS = 0x23;
                apdu.P1 = publicKeyIndex;
                apdu.P2 = 0x00;
                apdu.Lc = 0x00;
                apdu.Data = new byte[1];

                apduStatus = SendApduCommand(apdu, false, out responseBody, dutId, System.Reflection.MethodBase.GetCurrentMethod().Name);
            }
            if (apduStatus != A71chApduErrorCode.ERROR_OK) { Logger.Error(" DUT:{0} - Failed to send {1} with error code {2} ", dutId, System.Reflection.MethodBase.GetCurrentMethod().Name, apduStatus.ToString()); }
            return apduStatus;
        }

        /// <summary>
        /// Freezes a GP storage range. An already-locked flag short-circuits to ERROR_OK before any
        /// bounds check. Otherwise offset and length are checked, aligned by the helper, and sent
        /// as P1/P2 = offset with a two-byte big-endian length in Data.
        /// </summary>
        public A71chApduErrorCode FreezeGPDataCommand(ushort offset, ushort length, bool credentialStateLocked, int dutId)
        {
            A71chApduErrorCode apduStatus = A71chApduErrorCode.ERROR_UNKNOWN;
            UInt16 newOffset = 0, newLength = 0;
            byte[] responseBody;
            ObsariaA71CHHelper helper = new ObsariaA71CHHelper();

            if (credentialStateLocked)
            {
                apduStatus = A71chApduErrorCode.ERROR_OK;
                Logger.Info("Info! GP Data status is already locked.");
            }
            else if (offset > 4064)
            {
                // Offset 4064 is still accepted; 4065 and above return ERROR_OFFSET_OUT_OF_BOUND
                // with no exchange.
                apduStatus = A71chApduErrorCode.ERROR_OFFSET_OUT_OF_BOUND;
            }
            else if (length > (Convert.ToUInt16(A71chGeneralStorage.GP_STORAGE_SIZE) - offset))
            {
                // The subtraction is done in int, so it does not wrap. If GP_STORAGE_SIZE were
                // 4096, offset 4000 would allow at most 96 bytes and a length of 100 would be
                // rejected.
                apduStatus = A71chApduErrorCode.ERROR_LENGTH_OUT_OF_BOUND;
            }
            else
            {
                // The card receives newOffset and newLength as written by
                // AlignGpDataOffsetAndLength, not the caller's offset and length.
                helper.AlignGpDataOffsetAndLength(offset, length, ref newOffset, ref newLength);

                ObsariaA71CHCommandStructure apdu = new ObsariaA71CHCommandStructure();
                apdu.CLA = 0x80;
                apdu.INS = 0x73;
                apdu.P1 = Convert.ToByte((newOffset & 0xFF00) >> 8);
                apdu.P2 = Convert.ToByte(newOffset & 0x00FF);
                apdu.Lc = 0x02;
                apdu.Data = new byte[2];
                // Length goes high byte first; 4096 (0x1000) is sent as 0x10, 0x00.
                apdu.Data[0] = Convert.ToByte((newLength & 0xFF00) >> 8);
                apdu.Data[1] = Convert.ToByte((newLength & 0x00FF));

                apduStatus = SendApduCommand(apdu, false, out responseBody, dutId, System.Reflection.MethodBase.GetCurrentMethod().Name);
            }
            if (apduStatus != A71chApduErrorCode.ERROR_OK) { Logger.Error(" DUT:{0} - Failed to send {1} with error code {2} ", dutId, System.Reflection.MethodBase.GetCurrentMethod().Name, apduStatus.ToString()); }
            return apduStatus;
        }

        /// <summary>
        /// Returns the raw credential map from the card. SetKeyPairCommand and GetKeyPairCommand
        /// read key-pair entries at position 1+index, and SetGpDataCommand passes the whole map to
        /// the helper's GP range checks.
        /// </summary>
        public A71chApduErrorCode GetCredentialInfoCommand(out byte[] credentialMap, int dutId)
        {
            A71chApduErrorCode apduStatus = A71chApduErrorCode.ERROR_UNKNOWN;
            UInt16 breakReadLength = Convert.ToUInt16(Enum.GetNames(typeof(A71chCredentialStatusMap)).Length);

            ObsariaA71CHCommandStructure apdu = new ObsariaA71CHCommandStructure();
            apdu.CLA = 0x80;
            apdu.INS = 0x91;
            apdu.P1 = 0x00;
            apdu.P2 = Convert.ToByte(A71chModuleInfoType.CREDENTIAL_INFO); ;
            apdu.Lc = 0x00;
            apdu.Data = new byte[1];

            apduStatus = SendApduCommand(apdu, true, out credentialMap, dutId, System.Reflection.MethodBase.GetCurrentMethod().Name);
            if ((credentialMap == null) && (A71chApduErrorCode.ERROR_OK == apduStatus))
            {
                apduStatus = A71chApduErrorCode.ERROR_UNEXPECTED_RESPONSE_VALUE;
            }
            if (apduStatus != A71chApduErrorCode.ERROR_OK) { Logger.Error(" DUT:{0} - Failed to send {1} with error code {2} ", dutId, System.Reflection.MethodBase.GetCurrentMethod().Name, apduStatus.ToString()); }
            return apduStatus;
        }
        
        
        /// <summary>
        /// Loads a public key into publicKeyIndex. An unwrapped key must be 65 bytes and a wrapped
        /// one 72; any other indicator value skips both checks.
        /// </summary>
        public A71chApduErrorCode SetPublicKeyCommand(byte publicKeyIndex, byte wrappingIndicator, byte[] keyToInject, int dutId)
        {
            A71chApduErrorCode apduStatus = A71chApduErrorCode.ERROR_UNKNOWN;
            if ((wrappingIndicator == Convert.ToByte(A70WrappingIndicatorP2.UNWRAPPED)) && (keyToInject.Length != 65))
            {
                apduStatus = A71chApduErrorCode.ERROR_INCORRECT_KEY_LENGTH;
                Logger.Error(" DUT:{0} - The length of the key should be 65 bytes if the key is unwrapped!", dutId);
            }
            else if ((wrappingIndicator == Convert.ToByte(A70WrappingIndicatorP2.WRAPPED)) && (keyToInject.Length != 72))
            {
                apduStatus = A71chApduErrorCode.ERROR_INCORRECT_KEY_LENGTH;
                Logger.Error(" DUT:{0} - The length of the key should be 72 bytes if the key is wrapped!", dutId);
            }
            else
            {
                byte[] responseBody;
                ObsariaA71CHCommandStructure apdu = new ObsariaA71CHCommandStructure();
                apdu.CLA = 0x80;
                apdu.INS = 0x22;
                apdu.P1 = publicKeyIndex;
                apdu.P2 = 0x00;
                // Convert.ToByte throws OverflowException for keys longer than 255 bytes, which
                // only the unchecked indicator values can reach; 65 and 72 both fit.
                apdu.Lc = Convert.ToByte(keyToInject.Length);
                apdu.Data = new byte[keyToInject.Length];

                Array.Copy(keyToInject, apdu.Data, keyToInject.Length);

                apduStatus = SendApduCommand(apdu, false, out responseBody, dutId, System.Reflection.MethodBase.GetCurrentMethod().Name);
            }
            if (apduStatus != A71chApduErrorCode.ERROR_OK) { Logger.Error(" DUT:{0} - Failed to send {1} with error code {2} ", dutId, System.Reflection.MethodBase.GetCurrentMethod().Name, apduStatus.ToString()); }
            return apduStatus;
        }

        /// <summary>
        /// Reads the public key stored at publicKeyIndex; the index is sent as given, without a
        /// range check against A71chPublicKeyIndex.
        /// </summary>
        public A71chApduErrorCode GetPublicKeyCommand(byte publicKeyIndex, out byte[] publicKeyFromModule, int dutId)
        {
            byte[] receivedNonce = new byte[2];
            A71chApduErrorCode apduStatus = A71chApduErrorCode.ERROR_UNKNOWN;
            publicKeyFromModule = new byte[65];
            for (byte i = 0; i < publicKeyFromModule.Length; i++) { publicKeyFromModule[i] = 0; }

            ObsariaA71CHCommandStructure apdu = new ObsariaA71CHCommandStructure();
            apdu.CLA = 0x80;
            apdu.INS = 0x21;
            apdu.P1 = publicKeyIndex;
            apdu.P2 = 0x00;
            apdu.Lc = 0x00;
            apdu.Data = new byte[1];

            apduStatus = SendApduCommand(apdu, true, out publicKeyFromModule, dutId, System.Reflection.MethodBase.GetCurrentMethod().Name);
            if ((publicKeyFromModule == null) && (A71chApduErrorCode.ERROR_OK == apduStatus))
            {
                apduStatus = A71chApduErrorCode.ERROR_UNEXPECTED_RESPONSE_VALUE;
            }
            if (apduStatus != A71chApduErrorCode.ERROR_OK) { Logger.Error(" DUT:{0} - Failed to send {1} with error code {2} ", dutId, System.Reflection.MethodBase.GetCurrentMethod().Name, apduStatus.ToString()); }
            return apduStatus;
        }

        /// <summary>
        /// Asks the card for random bytes with no command data. P2 carries 0x20, which is 32, the
        /// same size as the buffer allocated below.
        /// </summary>
        public A71chApduErrorCode GetRandomCommand(out byte[] outputRndBuff, int dutId)
        {
            A71chApduErrorCode apduStatus = A71chApduErrorCode.ERROR_UNKNOWN;
            outputRndBuff = new byte[32];

            ObsariaA71CHCommandStructure apdu = new ObsariaA71CHCommandStructure();
            apdu.CLA = 0x80;
            apdu.INS = 0x95;
            apdu.P1 = 0x00;
            apdu.P2 = 0x20;
            apdu.Lc = 0x00;

            apduStatus = SendApduCommand(apdu, true, out outputRndBuff, dutId, System.Reflection.MethodBase.GetCurrentMethod().Name);
            if ((outputRndBuff == null) && (A71chApduErrorCode.ERROR_OK == apduStatus))
            {
                apduStatus = A71chApduErrorCode.ERROR_UNEXPECTED_RESPONSE_VALUE;
            }
            if (A71chApduErrorCode.ERROR_OK != apduStatus)
            {
                Logger.Error("DUT{0}: GetRandomCommand - Getting random data failed", dutId);
            }
            return apduStatus;
        }

        /// <summary>
        /// Reads the module's unique ID through the shared INS 0x91 information command; the result
        /// is whatever the reply holds, not necessarily 18 bytes.
        /// </summary>
        public A71chApduErrorCode GetUniqueIdCommand(out byte[] outputBuff, int dutId)
        {
            A71chApduErrorCode apduStatus = A71chApduErrorCode.ERROR_OK;
            outputBuff = new byte[18];

            ObsariaA71CHCommandStructure apdu = new ObsariaA71CHCommandStructure();
            apdu.CLA = 0x80;
            apdu.INS = 0x91; //get info
            apdu.P1 = 0x00;
            apdu.P2 = 0x01; //to extract unique ID
            apdu.Lc = 0x00;

            apduStatus = SendApduCommand(apdu, true, out outputBuff, dutId, System.Reflection.MethodBase.GetCurrentMethod().Name);
            if ((outputBuff == null) && (A71chApduErrorCode.ERROR_OK == apduStatus))
            {
                apduStatus = A71chApduErrorCode.ERROR_UNEXPECTED_RESPONSE_VALUE;
            }
            if (A71chApduErrorCode.ERROR_OK != apduStatus)
            {
                Logger.Error("DUT{0}: GetUniqueIdCommand - Getting Module's Unique ID failed", dutId);
            }
            return apduStatus;
        }

        /// <summary>
        /// Signs a 32-byte value that the caller has already computed, using key pair 0 or 1, and
        /// returns the card's reply.
        /// </summary>
        public A71chApduErrorCode EcdsaSignCommand(out byte[] outputEcdsaSignBuff, int dutId, byte[] inputBuff, byte keyIndex)
        {
            A71chApduErrorCode apduStatus = A71chApduErrorCode.ERROR_UNKNOWN;
            // On the invalid-index path the caller receives this zeroed 64-byte buffer; once the
            // command is sent it is replaced by the reply.
            outputEcdsaSignBuff = new byte[64];
            // Only key indexes 0 and 1 are accepted here, which is narrower than the
            // A71chKeyPairIndex bound used by the erase and set commands.
            if ((keyIndex != 0x00) && (keyIndex != 0x01))
            {
                Logger.Error("DUT{0}: EcdsaSignCommand - Invalid parameter key index {1}", dutId, keyIndex);
                apduStatus = A71chApduErrorCode.ERROR_INVALID_PARAMETER;
            }
            else
            {
                ObsariaA71CHCommandStructure inputHeader = new ObsariaA71CHCommandStructure();
                inputHeader.CLA = 0x80;
                inputHeader.INS = 0x15;
                inputHeader.P1 = keyIndex; //External generated SHA-256 hash shall be signed by the key pair with index Key Index
                inputHeader.P2 = 0x00;
                inputHeader.Lc = 0x20;
                inputHeader.Data = new byte[32];
                // inputBuff must hold at least 32 bytes or Array.Copy throws ArgumentException;
                // any bytes after the first 32 are ignored.
                Array.Copy(inputBuff, 0, inputHeader.Data, 0, 32);

                apduStatus = SendApduCommand(inputHeader, true, out outputEcdsaSignBuff, dutId, System.Reflection.MethodBase.GetCurrentMethod().Name);
                if ((outputEcdsaSignBuff == null) && (A71chApduErrorCode.ERROR_OK == apduStatus))
                {
                    apduStatus = A71chApduErrorCode.ERROR_UNEXPECTED_RESPONSE_VALUE;
                }
            }
            if (A71chApduErrorCode.ERROR_OK != apduStatus)
            {
                Logger.Error("DUT{0}: EcdsaSignCommand - ECDSA sign failed", dutId);
            }
            return apduStatus;
        }

        /// <summary>
        /// Erases one key pair (INS 0x14). The index must be below the number of names in
        /// A71chKeyPairIndex, so with four names, index 4 is rejected without an exchange.
        /// </summary>
        public A71chApduErrorCode EraseKeyPairCommand(int dutId, byte keyPairIndex)
        {
            A71chApduErrorCode apduStatus = A71chApduErrorCode.ERROR_UNKNOWN;

            if (keyPairIndex >= Enum.GetNames(typeof(A71chKeyPairIndex)).Length)
            {
                Logger.Error("DUT{0}: {1} - Invalid key pair index {2}", dutId, System.Reflection.MethodBase.GetCurrentMethod().Name, keyPairIndex);
                apduStatus = A71chApduErrorCode.ERROR_INVALID_PARAMETER;
            }
            else
            {
                byte[] responseBody;
                ObsariaA71CHCommandStructure apdu = new ObsariaA71CHCommandStructure();
                apdu.CLA = 0x80;
                apdu.INS = 0x14;
                apdu.P1 = keyPairIndex;
                apdu.P2 = 0x00;
                apdu.Lc = 0x00;
                apdu.Data = new byte[1];

                apduStatus = SendApduCommand(apdu, false, out responseBody, dutId, System.Reflection.MethodBase.GetCurrentMethod().Name);
            }
            if (apduStatus != A71chApduErrorCode.ERROR_OK) { Logger.Error(" DUT:{0} - Failed to send {1} with error code {2} ", dutId, System.Reflection.MethodBase.GetCurrentMethod().Name, apduStatus.ToString()); }
            return apduStatus;
        }

        /// <summary>
        /// Erases one public key (INS 0x24), with the index bound taken from the number of names in
        /// A71chPublicKeyIndex.
        /// </summary>
        public A71chApduErrorCode ErasePublicKeyCommand(int dutId, byte publicKeyIndex)
        {
            A71chApduErrorCode apduStatus = A71chApduErrorCode.ERROR_UNKNOWN;

            if (publicKeyIndex >= Enum.GetNames(typeof(A71chPublicKeyIndex)).Length)
            {
                Logger.Error("DUT{0}: {1} - Invalid public key index {2}", dutId, System.Reflection.MethodBase.GetCurrentMethod().Name, publicKeyIndex);
                apduStatus = A71chApduErrorCode.ERROR_INVALID_PARAMETER;
            }
            else
            {
                byte[] responseBody;
                ObsariaA71CHCommandStructure apdu = new ObsariaA71CHCommandStructure();
                apdu.CLA = 0x80;
                apdu.INS = 0x24;
                apdu.P1 = publicKeyIndex;
                apdu.P2 = 0x00;
                apdu.Lc = 0x00;
                apdu.Data = new byte[1];

                apduStatus = SendApduCommand(apdu, false, out responseBody, dutId, System.Reflection.MethodBase.GetCurrentMethod().Name);
            }
            if (apduStatus != A71chApduErrorCode.ERROR_OK) { Logger.Error(" DUT:{0} - Failed to send {1} with error code {2} ", dutId, System.Reflection.MethodBase.GetCurrentMethod().Name, apduStatus.ToString()); }
            return apduStatus;
        }

        /// <summary>
        /// Erases one symmetric secret (INS 0x44), with the index bound taken from the number of
        /// names in A71chSymmetricSecretIndex.
        /// </summary>
        public A71chApduErrorCode EraseSymSecretCommand(int dutId, byte symmetricKeyIndex)
        {
            A71chApduErrorCode apduStatus = A71chApduErrorCode.ERROR_UNKNOWN;

            if (symmetricKeyIndex >= Enum.GetNames(typeof(A71chSymmetricSecretIndex)).Length)
            {
                Logger.Error("DUT{0}: {1} - Invalid symmetric key index {2}", dutId, System.Reflection.MethodBase.GetCurrentMethod().Name, symmetricKeyIndex);
                apduStatus = A71chApduErrorCode.ERROR_INVALID_PARAMETER;
            }
            else
            {
                byte[] responseBody;
                ObsariaA71CHCommandStructure apdu = new ObsariaA71CHCommandStructure();
                apdu.CLA = 0x80;
                apdu.INS = 0x44;
                apdu.P1 = symmetricKeyIndex;
                apdu.P2 = 0x00;
                apdu.Lc = 0x00;
                apdu.Data = new byte[1];


                apduStatus = SendApduCommand(apdu, false, out responseBody, dutId, System.Reflection.MethodBase.GetCurrentMethod().Name);
            }
            if (apduStatus != A71chApduErrorCode.ERROR_OK) { Logger.Error(" DUT:{0} - Failed to send {1} with error code {2} ", dutId, System.Reflection.MethodBase.GetCurrentMethod().Name, apduStatus.ToString()); }
            return apduStatus;
        }

        /// <summary>
        /// Erases one counter (INS 0x64), with the index bound taken from the number of names in
        /// A71chCounterIndex.
        /// </summary>
        public A71chApduErrorCode EraseCounterCommand(int dutId, byte counterIndex)
        {
            A71chApduErrorCode apduStatus = A71chApduErrorCode.ERROR_UNKNOWN;

            if (counterIndex >= Enum.GetNames(typeof(A71chCounterIndex)).Length)
            {
                Logger.Error("DUT{0}: {1} - Invalid Counter index {2}", dutId, System.Reflection.MethodBase.GetCurrentMethod().Name, counterIndex);
                apduStatus = A71chApduErrorCode.ERROR_INVALID_PARAMETER;
            }
            else
            {
                byte[] responseBody;
                ObsariaA71CHCommandStructure apdu = new ObsariaA71CHCommandStructure();
                apdu.CLA = 0x80;
                apdu.INS = 0x64;
                apdu.P1 = counterIndex;
                apdu.P2 = 0x00;
                apdu.Lc = 0x00;
                apdu.Data = new byte[1];

                apduStatus = SendApduCommand(apdu, false, out responseBody, dutId, System.Reflection.MethodBase.GetCurrentMethod().Name);
            }
            if (apduStatus != A71chApduErrorCode.ERROR_OK) { Logger.Error(" DUT:{0} - Failed to send {1} with error code {2} ", dutId, System.Reflection.MethodBase.GetCurrentMethod().Name, apduStatus.ToString()); }
            return apduStatus;
        }

        /// <summary>
        /// Sends INS 0x92 with the LOCK_PLAIN_INJECTION flavor in P2, the same command
        /// LockModuleCommand sends with a different P2.
        /// </summary>
        public A71chApduErrorCode LockPlainInjectionCommand(int dutId)
        {
            A71chApduErrorCode apduStatus = A71chApduErrorCode.ERROR_UNKNOWN;

            byte[] responseBody;
            ObsariaA71CHCommandStructure apdu = new ObsariaA71CHCommandStructure();
            apdu.CLA = 0x80;
            apdu.INS = 0x92;
            apdu.P1 = 0x00;
            apdu.P2 = Convert.ToByte(A71chSetModuleFlavor.LOCK_PLAIN_INJECTION);
            apdu.Lc = 0x00;
            apdu.Data = new byte[1];

            apduStatus = SendApduCommand(apdu, false, out responseBody, dutId, System.Reflection.MethodBase.GetCurrentMethod().Name);
            if (apduStatus != A71chApduErrorCode.ERROR_OK) { Logger.Error(" DUT:{0} - Failed to send {1} with error code {2} ", dutId, System.Reflection.MethodBase.GetCurrentMethod().Name, apduStatus.ToString()); }
            return apduStatus;
        }

        /// <summary>
        /// Copies a freshly generated public key into a public-key slot. It generates a key pair at
        /// keyPairIndex, reads its public part, injects that as an unwrapped public key at
        /// publicKeyIndex, and then erases the key pair. The chain stops at the first step that
        /// does not return ERROR_OK, so a failure after generation leaves the key pair in place.
        /// </summary>
        public A71chApduErrorCode InjectRandomECCPublicKey(int dutId, byte keyPairIndex, byte publicKeyIndex, out byte[] keyBuff)
        {
            A71chApduErrorCode apduStatus = A71chApduErrorCode.ERROR_UNKNOWN;
            // Returned as 64 zero bytes when an index is rejected; otherwise GetKeyPairCommand
            // replaces it, so on success it holds the key that was injected.
            keyBuff = new byte[64];

            if (keyPairIndex >= Enum.GetNames(typeof(A71chKeyPairIndex)).Length)
            {
                Logger.Error("DUT{0}: InjectRandomECCPublicKey - Invalid key pair index {1}", dutId, keyPairIndex);                
                apduStatus = A71chApduErrorCode.ERROR_INVALID_PARAMETER;

            }
            else if (publicKeyIndex >= Enum.GetNames(typeof(A71chPublicKeyIndex)).Length)
            {
                Logger.Error("DUT{0}: InjectRandomECCPublicKey - Invalid public key index {1}", dutId, publicKeyIndex);
                apduStatus = A71chApduErrorCode.ERROR_INVALID_PARAMETER;
            }
            else
            {
                // SetKeyPairCommand refuses a locked key pair and confirms the new pair is
                // initialized and unlocked before the read below.
                apduStatus = SetKeyPairCommand(dutId, keyPairIndex);
                if (apduStatus == A71chApduErrorCode.ERROR_OK)
                {
                    apduStatus = GetKeyPairCommand(out keyBuff, dutId, keyPairIndex);
                    if (apduStatus == A71chApduErrorCode.ERROR_OK)
                    {
                        // The read key is passed unchanged, so it must be exactly 65 bytes or
                        // SetPublicKeyCommand returns ERROR_INCORRECT_KEY_LENGTH.
                        apduStatus = SetPublicKeyCommand(publicKeyIndex, Convert.ToByte(A70WrappingIndicatorP2.UNWRAPPED), keyBuff, dutId);
                        if (apduStatus == A71chApduErrorCode.ERROR_OK)
                        {
                            // Erasing the pair does not clear keyBuff, so the caller still gets
                            // the public key that was copied into the public-key slot.
                            apduStatus = EraseKeyPairCommand(dutId, keyPairIndex);
                            if (apduStatus == A71chApduErrorCode.ERROR_OK)
                            {
                                apduStatus = A71chApduErrorCode.ERROR_OK;
                            }
                        }
                    }
                }
            }
            if (apduStatus != A71chApduErrorCode.ERROR_OK) { Logger.Error(" DUT:{0} - Failed to send {1} with error code {2} ", dutId, System.Reflection.MethodBase.GetCurrentMethod().Name, apduStatus.ToString()); }
            return apduStatus;
        }


        /// <summary>
        /// Wipes and seals the module in a fixed order. It stops early only if applet info shows
        /// the module already locked. It then erases the module, or each object when not in debug
        /// mode or when the full erase fails, and zero-fills GP storage. After that it freezes
        /// every key pair, public key and the GP range, sets a random module-lock config key, and
        /// locks plain injection, freezes and locks the module.
        /// </summary>
        public A71chApduErrorCode PutModuleInUnsableState(int dutId)
        {
            A71chApduErrorCode apduStatus = A71chApduErrorCode.ERROR_UNKNOWN;
            bool eraseEachObject = false;
            byte[] appletAndDebugInfo, appletInfo;
            Array keyPairIndexes = Enum.GetValues(typeof(A71chKeyPairIndex));
            Array publicKeyIndexes = Enum.GetValues(typeof(A71chPublicKeyIndex));
            ObsariaA71CHHelper helper = new ObsariaA71CHHelper();

            //Go through list and lock All keys, lock the module.
            apduStatus = GetAppletInfoCommand(out appletInfo, dutId);
            // A failed applet-info read does not stop the sequence; only a successful read whose
            // byte 2 reports a locked module returns ERROR_UNEXPECTED_MODULE_STATE. The reply must
            // have at least three bytes for that check.
            if (apduStatus == A71chApduErrorCode.ERROR_OK && helper.IsModuleLocked(appletInfo[2]))
            {
                return A71chApduErrorCode.ERROR_UNEXPECTED_MODULE_STATE;
            }

            // SelectCommand's status is overwritten by later calls; its second reply byte alone
            // decides the erase path below.
            apduStatus = SelectCommand(out appletAndDebugInfo, dutId);
            // In debug mode a single full-module erase is tried first, and the per-object erase
            // runs only if that erase fails.
            if (helper.IsDebugModeOn(appletAndDebugInfo[1]))
            {
                apduStatus = EraseModuleCommand(dutId);
                if (apduStatus != A71chApduErrorCode.ERROR_OK)
                {
                    eraseEachObject = true;
                }
            }
            else
            {
                eraseEachObject = true;
            }

            // Each erase call's status overwrites apduStatus and does not stop the loops, so
            // individual failures appear only in each erase method's own log line.
            if (eraseEachObject)
            {
                //Erase key pairs EC
                for (byte keyPairIndex = 0; keyPairIndex < Enum.GetNames(typeof(A71chKeyPairIndex)).Length; keyPairIndex++)
                {
                    apduStatus = EraseKeyPairCommand(dutId, keyPairIndex);
                }

                //Erase public keys EC
                for (byte publicKeyIndex = 0; publicKeyIndex < Enum.GetNames(typeof(A71chPublicKeyIndex)).Length; publicKeyIndex++)
                {
                    apduStatus = ErasePublicKeyCommand(dutId, publicKeyIndex);
                }

                // Symmetric secrets and counters are erased only in debug mode, so outside debug
                // mode they are left as they are before the freeze and lock steps.
                if (helper.IsDebugModeOn(appletAndDebugInfo[1]))
                {
                    //Erase Symmetric keys
                    for (byte symSecretIndex = 0; symSecretIndex < Enum.GetNames(typeof(A71chSymmetricSecretIndex)).Length; symSecretIndex++)
                    {
                        apduStatus = EraseSymSecretCommand(dutId, symSecretIndex);
                    }
                }

                if (helper.IsDebugModeOn(appletAndDebugInfo[1]))
                {
                    //Erase Counters
                    for (byte counterIndex = 0; counterIndex < Enum.GetNames(typeof(A71chCounterIndex)).Length; counterIndex++)
                    {
                        apduStatus = EraseCounterCommand(dutId, counterIndex);
                    }
                }

                //Erase GpStorage
                byte[] zeroedGpData = new byte[224];
                // 18 writes of 224 bytes cover offsets 0 to 4031 (18 × 224 = 4032). Each write
                // fits in one 249-byte frame, and each also reads the credential map before and
                // after. A range that IsGpDataLocked reports as locked is skipped with
                // ERROR_GP_STORAGE_IS_LOCKED.
                for (UInt16 iterator = 0; iterator < 18; iterator++)
                {
                    apduStatus = SetGpDataCommand(dutId, zeroedGpData, Convert.ToUInt16(iterator * 224), Convert.ToUInt16(zeroedGpData.Length));
                }

                // Covers the final 64 bytes, 4032 to 4095, reusing the 224-byte buffer of which
                // only the first 64 bytes are copied; 4032 + 64 = 4096 passes the bound check.
                apduStatus = SetGpDataCommand(dutId, zeroedGpData, Convert.ToUInt16(4032), Convert.ToUInt16(64));
            }

            // The index into Enum.GetValues picks the enum's value, which becomes P1, so the slots
            // sent follow the enum's values in sorted order rather than the counter itself.
            for (byte counter = 0; counter < Enum.GetNames(typeof(A71chKeyPairIndex)).Length; counter++)
            {
                // Passing CREDENTIAL_UNLOCKED as the state means FreezeKeyPairCommand sends the
                // freeze unless that value's low nibble equals CREDENTIAL_LOCKED.
                apduStatus = FreezeKeyPairCommand(Convert.ToByte(keyPairIndexes.GetValue(counter)), Convert.ToByte(A71chCredentialState.CREDENTIAL_UNLOCKED), dutId);
            }

            for (byte counter = 0; counter < Enum.GetNames(typeof(A71chPublicKeyIndex)).Length; counter++)
            {
                apduStatus = FreezePublicKeyCommand(Convert.ToByte(publicKeyIndexes.GetValue(counter)), Convert.ToByte(A71chCredentialState.CREDENTIAL_UNLOCKED), dutId);
            }

            // Asks to freeze offset 0 with length 4096; this passes the length check only if
            // GP_STORAGE_SIZE is at least 4096.
            apduStatus = FreezeGPDataCommand(Convert.ToUInt16(0), Convert.ToUInt16(4096), false, dutId);

            // Sixteen random bytes, the length SetConfigKeyCommand requires for an unwrapped key;
            // this method neither returns nor logs them.
            byte[] transportKey = new byte[16];
            // RNGCryptoServiceProvider fills the key from the platform's cryptographic random
            // source and is disposed as soon as the bytes are drawn.
            using (System.Security.Cryptography.RNGCryptoServiceProvider rng = new System.Security.Cryptography.RNGCryptoServiceProvider())
            {
                rng.GetBytes(transportKey);
            }

            apduStatus = SetConfigKeyCommand(Convert.ToByte(A71chConfigKeyIndex.CFG_KEY_IDX_MODULE_LOCK), A70WrappingIndicatorP2.UNWRAPPED, transportKey, dutId);
            // The last three commands run in this order whatever the earlier results were:
            // plain-injection lock, module freeze, then module lock.
            apduStatus = LockPlainInjectionCommand(dutId);
            apduStatus = FreezeModuleCommand(dutId);
            apduStatus = LockModuleCommand(dutId);
            // Only LockModuleCommand's status reaches the caller, because every earlier step's
            // result is overwritten; earlier failures are visible only through their log lines.
            return apduStatus;
        }

        /// <summary>
        /// Fixed-layout record of key material and per-object lock flags; the MarshalAs attributes
        /// make interop marshalling place each array inline at a fixed size rather than as a
        /// pointer.
        /// </summary>
        public struct ObsariaA71ChProductProperties
        {
            /// <summary>
            /// ByValArray with SizeConst = 64 gives each of these key fields 64 inline bytes in the
            /// unmanaged layout, and TransportKey gets 16; the one-byte flags sit between them in
            /// declaration order.
            /// </summary>
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 64)]
            public byte[] OemSigningKey;
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 64)]
            public byte[] RootCaPublicKeyA;
            public byte RootCaPublicKeyBRequired;
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 64)]
            public byte[] RootCaPublicKeyB;
            public byte RootCaPublicKeyCRequired;
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 64)]
            public byte[] RootCaPublicKeyC;
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 16)]
            public byte[] TransportKey;
            public byte LockEccKeyPair0;
            public byte LockEccKeyPair1;
            public byte LockEccKeyPair2;
            public byte LockEccKeyPair3;
            public byte LockEccPublicKey0;
            public byte LockEccPublicKey1;
            public byte LockEccPublicKey2;
            public byte LockCertificate;
        };
    }
}
