/*
 * Runs a block protocol for a smart-card device over the I2C FIFO API. Each block written is
 * prefixed with its length and sent under a protocol control byte (PCB). The PCB comes from a
 * rolling sequence counter that steps by 0x10. BlockWrite then polls a status register through
 * CheckStatus until the device reports it is ready, a fault, or a timeout. BlockRead fetches the
 * reply and rejects a zero length byte. Init must run before any transfer because it supplies Api,
 * and ResetSmartCardLayer restarts the sequence, as the power-up step does. The remaining helpers
 * log buffers and device-info TLV records.
 */
using System;
using System.Linq;
using System.Text;
using AlgoI2CPhy;
using AlgoObsariaA7;
using DataIO.Logger;
using ViperExceptions;

namespace AlgoObsariaA7
{
    [Serializable]
    public class ObsariaSmartCard : MarshalByRefObject
    {
        public IAlgoI2CApi Api;
        public bool IsDebug;
        protected byte MsTransferLength;
        protected byte SmTransferLength;
        /// <summary>
        /// Holds the last PCB issued. Its starting value of 0x70 makes the next step wrap to 0x00.
        /// </summary>
        private byte _sequenceCounter;
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        /// <summary>
        /// Sets Api and resets the counters and transfer lengths. It has to be called before any
        /// other member that uses Api.
        /// </summary>
        public void Init(IAlgoI2CApi api, int certSize)
        {
            IsDebug = false; 
            Api = api;
            _sequenceCounter = 0x70; 
            MsTransferLength = 0xFF;
            SmTransferLength = 0xFD;
        }

        public void ResetSmartCardLayer()
        {
            _sequenceCounter = 0x70; 
        }

        /// <summary>
        /// Performs a zero-address transfer and always returns 0. AddressCount is dropped to 0 for
        /// the transfer and set back to 1 afterwards, which matches the single-byte addressing
        /// chosen at power-up.
        /// </summary>
        public int QuickCommand(bool readCommand, uint delay = 0)
        {
            Api.AddressCount = 0;

            var dummy = new byte[1];

            if (readCommand)
            {
                // A read request of up to 0xFFFF bytes whose data is not used.
                Api.ReadFifoData(0, 0xFFFF, delay, 0);
            }
            else
            {
                // Writes a single zero byte at address 0.
                Api.WriteFifoData(0, dummy, delay);
            }
          
            Api.AddressCount = 1;

            return 0;
        }

        public I2CApiResponseFifo SendByte(byte pcb, uint delay)
        {
            I2CApiResponseFifo response;
            Logger.Info(" #####  SendByte(): PCB = 0x{0:X2}",pcb);
            var pcbByte = new byte[1];
            pcbByte[0] = pcb;
            // The PCB is passed both as the address argument and as the only data byte.
            response = Api.WriteFifoData(pcb, pcbByte, 0, delay);
            return response;
        }

        /// <summary>
        /// Reads two bytes from 0x1F with a 5000 delay and logs both. The response needs at least
        /// two data bytes for the log line.
        /// </summary>
        public I2CApiResponseFifo SoftReset()
        {
            I2CApiResponseFifo response;

            response = Api.ReadFifoData(0x1F, 2, 5000);
            Logger.Info(" #####  SoftReset(): {0:X2}-{1:X2}", response.ResponseData[0], response.ResponseData[1]);
            return response;
        }

        /// <summary>
        /// Joins command and payload before sending, so the single length prefix added by the other
        /// overload covers both parts.
        /// </summary>
        public I2CApiResponseFifo BlockWrite(byte[] cmd, byte[] buf, uint delay = 0)
        {
            var completeCmd = new byte[cmd.Length + buf.Length];  
            Array.Copy(cmd, 0, completeCmd, 0, cmd.Length);      
            Array.Copy(buf, 0, completeCmd, cmd.Length, buf.Length); 
            return BlockWrite(completeCmd, delay);
        }

        #region FIFO Commands

        /// <summary>
        /// Sends one block as a length byte followed by the payload, under the next PCB, and then
        /// waits for the device through CheckStatus with up to 1000 polls. A failed write or a
        /// status timeout throws. Otherwise the method returns a newly constructed response object,
        /// so callers learn of problems only through exceptions.
        /// </summary>
        public I2CApiResponseFifo BlockWrite(byte[] buf, uint delay = 0)
        {
            var response = new I2CApiResponseFifo();
            const uint timeoutCounter = 1000;
            var writebuffer = new byte[buf.Length + 1];
            // The length prefix is the payload size cast to a byte. A 3-byte payload becomes 03 b0
            // b1 b2 with a count of 4, and payloads longer than 255 bytes keep only the low 8 bits
            // of their length.
            writebuffer[0] = (byte) buf.Length;
            Array.Copy(buf, 0, writebuffer, 1, buf.Length);

            // Each call advances the sequence. After a reset the PCBs run 0x00, 0x10, and so on up
            // to 0x70, then start again at 0x00.
            var pcb = GetSequenceCounter();
            if (IsDebug)
            {
                WriteBufferToLogFile(string.Format("BlockWrite - FifoWrite: PCB=0x{0:X2} ", pcb), writebuffer);
            }

            var writeResponse = Api.WriteFifoData(pcb, writebuffer, (uint) (buf.Length + 1), delay);
            if (writeResponse.Fail)
            {
                throw new ViperException(AlgoFoundation.ErrorCodes.AlgoFoundationError,
                    string.Format("Device Error at page {0} - {1}", writeResponse.ResponseData, writeResponse.ResponseString)); 
            }
            CheckStatus(timeoutCounter);
            return response;
        }

        /// <summary>
        /// Reads a reply of up to 0xFFFF bytes through address 2 and returns the raw data. The
        /// first byte is treated as the reply length, and zero is rejected.
        /// </summary>
        public byte[] BlockRead(uint delay)
        {
            var response = Api.ReadFifoData(2 , 0xFFFF , delay);
            // Debug logging happens before the failure check, so a failed read is still dumped.
            if (IsDebug)
            {
                WriteBufferToLogFile("BlockRead - from FifoRead: ", response.ResponseData);
            }
            if (response.Fail)
            {
                throw new ViperException(AlgoFoundation.ErrorCodes.AlgoFoundationError,
                    string.Format(" Failed to perform Fifo Read {0} - {1}", response.ResponseData,response.ResponseString));
            }

            if (response.ResponseData[0] == 0)
            {
                throw new ViperException(AlgoFoundation.ErrorCodes.AlgoFoundationError,
                    string.Format(" Zero Length from device {0} - {1}", response.ResponseData, response.ResponseString));
            }
          
            return response.ResponseData;
        }
        #endregion


        #region Protected Method
        /// <summary>
        /// Decodes device information as tag, length, value records, but only in debug mode;
        /// otherwise it dumps the raw bytes in hex. The return is true once it meets an unknown tag
        /// or a record longer than the fields it names. The loop stops after finishing that record,
        /// and in non-debug mode the return is always false.
        /// </summary>
        public bool ExtractDeviceInfoToLogFile(byte[] deviceData)
        {
            bool retval = false;

            if (IsDebug)
            {
                int lenBufferToCheck = deviceData.Length;
                int byteCounter = 0;

                while (byteCounter < lenBufferToCheck && retval == false)
                {
                    // read Tag 
                    byte TagByte = deviceData[byteCounter++];
                    // read length of Data for current TAG
                    byte lengtByte = deviceData[byteCounter++];

                    switch (TagByte)
                    {
                        // Names the first four data bytes; a fifth or later byte sets the return
                        // flag.
                        case 0xB8: // TAG 0xB8 Slave Device protocol  
                            Logger.Info(" * TAG: 0xB8");
                            for (int i = 0; i < lengtByte; i++)
                            {
                                byte dataByte = deviceData[byteCounter++];
                                if (i == 0)
                                {
                                    Logger.Info("   - Slave Device Protocol  = 0x{0:X2} ", dataByte);
                                }
                                else if (i == 1)
                                {
                                    Logger.Info("   - Error Detection Code   = 0x{0:X2} ", dataByte);
                                }
                                else if (i == 2)
                                {
                                    Logger.Info("   - Frame waiting Interger = 0x{0:X2} ", dataByte);
                                }
                                else if (i == 3)
                                {
                                    Logger.Info("   - Communication Speed    = 0x{0:X2} ", dataByte);
                                }
                                else
                                {
                                    retval = true;
                                }


                            }
                            break;

                        // Tags 0xB9, 0xBB and 0xBC each name two data bytes; any further byte sets
                        // the return flag.
                        case 0xB9: // TAG 0xB9 PCD supported Protocol bindings                           
                            Logger.Info(" * TAG: 0xB9 ");
                            for (int i = 0; i < lengtByte; i++)
                            {
                                byte dataByte = deviceData[byteCounter++];
                                if (i == 0)
                                {
                                    Logger.Info("   - Supported Protocol Binding         = 0x{0:X2} ", dataByte);
                                }
                                else if (i == 1)
                                {
                                    Logger.Info("   - Default selected protocol binding: = 0x{0:X2} ", dataByte);
                                }
                                else
                                {
                                    retval = true;
                                }
                            }
                            break;

                        // Logs each byte in decimal, because appending a byte to a string uses its
                        // number text. No byte count sets the flag here.
                        case 0xBA: // TAG 0xBA Interface Byte for Contact less - ISO14443A
                            Logger.Info(" * TAG: 0xBA ");
                            for (int i = 0; i < lengtByte; i++)
                            {
                                var Byte_String = (string) null;

                                byte dataByte = deviceData[byteCounter++];
                                Byte_String += dataByte;
                                Logger.Info("   - '{0}' ", Byte_String);
                            }
                            break;

                        case 0xBB: // TAG 0xBB Interface Byte for Contact less - ISO14443B
                            Logger.Info(" * TAG: 0xBB ");
                            for (int i = 0; i < lengtByte; i++)
                            {
                                byte dataByte = deviceData[byteCounter++];

                                if (i == 0)
                                {
                                    Logger.Info("   - Supported Protocol Binding         = 0x{0:X2} ", dataByte);
                                }
                                else if (i == 1)
                                {
                                    Logger.Info("   - Default selected protocol binding: = 0x{0:X2} ", dataByte);
                                }
                                else
                                {
                                    retval = true;
                                }
                            }
                            break;

                        case 0xBC: // TAG 0xBC Interface Byte for Contact less - ISO14443 Layer 4
                            Logger.Info(" * TAG: 0xBC ");
                            for (int i = 0; i < lengtByte; i++)
                            {
                                byte dataByte = deviceData[byteCounter++];

                                if (i == 0)
                                {
                                    Logger.Info("   - Supported Protocol Binding         = 0x{0:X2} ", dataByte);
                                }
                                else if (i == 1)
                                {
                                    Logger.Info("   - Default selected protocol binding: = 0x{0:X2} ", dataByte);
                                }
                                else
                                {
                                    retval = true;
                                }
                            }
                            break;

                        // An unknown tag ends the walk after the current record, without consuming
                        // its data.
                        default:
                            retval = true;
                            break;
                    }

                }
            }
            else
            {
                WriteBufferToLogFile("Smart Card interface details ", deviceData);
            }
            return retval;
        }

        /// <summary>
        /// Low 8 bits of the value, for example 0x1234 gives 0x34.
        /// </summary>
        public byte LowByte(long value)
        {
            return (byte)(value & 0xFF);
        }

        /// <summary>
        /// Bits 8 to 15, for example 0x1234 gives 0x12.
        /// </summary>
        public byte SecondByte(long value)
        {
            return (byte)((value >> 8) & 0xFF);
        }

        /// <summary>
        /// Logs the text followed by each byte as two hex digits and a space. A null buffer logs
        /// only the text.
        /// </summary>
        public void WriteBufferToLogFile(string startText, byte[] buffer)
        {
            var logstring = new StringBuilder();
            logstring.Append(startText);
            if (buffer != null)
            {
                foreach (byte value in buffer)
                {
                    logstring.Append(string.Format("{0:X2} ", value));
                }
            }
            Logger.Info(logstring.ToString());
        }

        /// <summary>
        /// Polls status register 0x07 until the device is ready. A poll counts only when it
        /// succeeds with exactly two bytes and the low nibble of the second byte is 0111. Then a
        /// high nibble of 0 ends polling, 1 prints a dot and keeps waiting, and any other value
        /// forces the timeout path. Running out of polls throws with the last status seen.
        /// </summary>
        public void CheckStatus(uint timeoutCounter)
        {
            if (IsDebug)
            {
                Logger.Info(" --- Check Status ... ");
            }
            var keepPolling = true;
            byte status = 0;
            do
            {
                // The counter is decremented before each poll, so a limit of 1000 allows at most
                // 1000 reads. A limit of 0 wraps to uint.MaxValue.
                timeoutCounter--;
                var response = Api.ReadFifoData(0x07, 2, 0 , 10000);

                if (!response.Fail && response.ResponseData.Length == 2)
                {
                    status = response.ResponseData[1];

                    if ((status & 0x0f) == 0b_0111)
                    {
                        switch (status & 0xF0)
                        {
                            case 0b_0000:
                                keepPolling = false;
                                break;
                            case 0b_00010000:
                                Console.Write(".");
                                break;
                            default:
                                // Zeroing the counter ends the loop and turns a device fault into
                                // the same exception as a timeout.
                                timeoutCounter = 0;
                                break;
                        }
                    }
                }
                
            } while (keepPolling && timeoutCounter != 0);

            if (timeoutCounter == 0)
            {
                Logger.Info(string.Format(" --- Check Status Failed -  0x{0:X2} ", status));
                throw new ViperException(AlgoFoundation.ErrorCodes.AlgoFoundationError,
                    string.Format(" SmartCard-CheckStatus: Time out - Status: {0:X2} ", status));
            }

            if (IsDebug)
            {
                Logger.Info(string.Format(" --- Check Status Done: 0x{0:X2} ", status));
            }
        }

        /// <summary>
        /// Adds 0x10 and wraps 128 to 0, so the PCB cycles through 0x00 to 0x70 in steps of 0x10.
        /// Starting from 0x70, the next value is 0x80, which wraps to 0x00. The argument is not
        /// read.
        /// </summary>
        public byte GetSequenceCounter(bool increment = false)
        {
            _sequenceCounter += 0b_00010000;    
            if (_sequenceCounter == 128)
            {
                _sequenceCounter = 0;
            }
            return _sequenceCounter;
        }
        #endregion
    }
}
