using System;

namespace AlgoObsariaA7
{
    [Serializable]
    public class ObsariaA71chSmartCardP2 : ObsariaSmartCard
    {
        /// <summary>
        /// Sends a single byte to the secure element via the I2C bus
        /// </summary>
        /// <param name="pcb">PCB Command Code to be sent to the secure element</param>
        /// <param name="delay">Delay in milliseconds to be used when sending the command</param>
        /// <returns>Response of the I2C FIFO write</returns>
        public virtual AlgoI2CPhy.I2CApiResponseFifo ObsariaA71ChSendByte(byte pcb, uint delay)
        {
            // Only the PCB byte is sent; the array holds it but the write is given a data length
            // of 0, so nothing beyond the PCB goes on the bus.
            byte[] command = new byte[1];
            command[0] = pcb;
            return Api.WriteFifoData(pcb, command, 0, delay);
        }

        /// <summary>
        /// Sends a command to the secure element via the I2C bus
        /// </summary>
        /// <param name="command">Array of bytes containing the command to be sent</param>
        /// <returns>Response of the I2C FIFO write</returns>
        public virtual AlgoI2CPhy.I2CApiResponseFifo ObsariaA71ChBlockWrite(byte[] command)
        {
            return BlockWrite(command);
        }

        /// <summary>
        /// Reads a response from the secure element via the I2C bus
        /// </summary>
        /// <param name="delay">Delay in milliseconds to be used when reading the response</param>
        /// <param name="extendedLength">True if the extended length is used. False if not.
        /// Extended length allows for up to a packet of size 0x0FFF.  Default
        /// length is 0xFF and has been set to false.</param>
        /// <returns>Smart card return structure that contains the return command if right
        /// command or the expected SW-1 and Sw-2 if Error status word are set</returns>
        public virtual ScReturn ObsariaA71ChBlockRead(uint delay, bool extendedLength = false)
        {
            // Always reads a 200-byte buffer whatever delay or extendedLength is passed; neither
            // parameter affects this read.
            byte[] originalRead = BlockRead(200);
            // The first byte counts the bytes that follow it, so the status words sit at
            // [length-1] and [length]. Example: length 5 gives Sw1 at [4], Sw2 at [5] and data at
            // [2..3].
            byte length = originalRead[0];
            ScReturn scReturn = new ScReturn()
            {
                //Get the Sw1 and Sw2
                Sw1 = originalRead[length - 1],
                Sw2 = originalRead[length],
            };

            //Set the SC_Return Data Array
            if (length > 3)
            {
                // Length 0x05 less the leading byte at [1] and the two status words gives 2 data
                // bytes, copied from offset 2.
                scReturn.Length = Convert.ToByte(length - 3);

                // Always true here, since length is at least 4 in this branch.
                if (scReturn.Length != 0)
                {
                    scReturn.RetData = new byte[scReturn.Length];
                    Array.Copy(originalRead, 2, scReturn.RetData, 0, scReturn.Length);
                }

            }
            else
            {
                //Data only includes the length and the Sw1 and Sw2
                scReturn.Length = 2;
            }

            return scReturn;
        }


        /// <summary>
        /// Sends a soft reset command to the smart card via the I2C bus
        /// </summary>
        /// <returns>Response of the I2C FIFO write</returns>
        public virtual AlgoI2CPhy.I2CApiResponseFifo ObsariaA71ChSoftReset()
        {
            return SoftReset();
        }

        /// <summary>
        /// Extract the signature from the smart card read buffer
        /// </summary>
        /// <param name="extractedData">Variable to contain the extracted signature</param>
        /// <param name="dataBuf">Variable containing the smart card read buffer containing the signature</param>
        /// <param name="dutId">DUT integer identifier</param>
        /// <returns>True if successful, false if failure occurred</returns>
        public virtual bool ExtractSignature(out byte[] extractedData, byte[] dataBuf, int dutId)
        {
            var success = true;
            byte padZeroCount = 0;
            // Output is a fixed 64 bytes, r in [0..31] and s in [32..63], each right-aligned and
            // zero-padded on the left.
            byte[] extractSignature = new byte[64];

            //r, s where r and s are 32 bytes so total length should be 70 or 71

            if (dataBuf.Length < 8 || dataBuf.Length > 72)
            {
                // Lengths up to 72 are accepted, shorter ones for an r or s of fewer than 32
                // bytes (two one-byte values give 8); on failure the returned array is still 64
                // bytes of zeros, so callers must check the return value.
                Logger.Error(
                    " DUT{0}:  ExtractSignature Error, unexpected length ( 0x08 < x < 0x48 ) length = 0x{1:X2} ",
                    dutId, dataBuf.Length);
                success = false;
            }
            else
            {
                // Index 3 is the length byte of the r INTEGER, after the SEQUENCE tag, the
                // SEQUENCE length and the INTEGER tag at [2].
                uint index = 3;

                //re-format the signature since it is BER TLV formatted and remove the leading
                //zeroes for the r signature component
                if (dataBuf[index] == 0x20) //0x20, 32 bytes, DER encoded
                {
                    index += 1;
                }
                else if (dataBuf[index] == 0x21) //0x21 33 BER TLV encoded, may have left zero-pad
                {
                    // A 33-byte r carries a leading 0x00 sign byte, so the length byte and that
                    // pad byte are both skipped.
                    index += 2;
                }
                else if (dataBuf[index] < 32) //less than 32 bytes, need to pad result
                {
                    // A short r is right-aligned. Example: length 0x1F gives one leading zero and
                    // 31 copied bytes.
                    padZeroCount = (byte)(0x20 - dataBuf[index]);
                    for (byte ii = 0; ii < padZeroCount; ii++)
                    {
                        extractSignature[ii] = 0x00;
                    }

                    index += 1;
                }
                else
                {//unexpected size
                    Logger.Error(
                        " DUT{0}: ExtractSignature Error, unexpected Size for 'r' = 0x{1:X2} ",
                        dutId, dataBuf[index]);

                    success = false;
                    goto outch;
                }

                // Always copies 32 - padZeroCount bytes, whether the length was 0x20 or 0x21.
                Array.Copy(dataBuf, index, extractSignature, padZeroCount, (32 - padZeroCount));

                // Steps past r's value and the s INTEGER tag onto the s length byte. With no pad
                // that is 32 + 1 = 0x21; with pad p it is 32 - p + 1.
                index += (uint)(0x21 - padZeroCount);

                // Reset so the s padding is counted on its own and does not reuse r's.
                padZeroCount = 0;

                //s initial
                if (dataBuf[index] == 0x20)
                {
                    index += 1;
                }
                else if (dataBuf[index] == 0x21)
                {
                    index += 2;
                }
                else if (dataBuf[index] < 32)
                {
                    padZeroCount = (byte)(0x20 - dataBuf[index]);
                    for (byte ii = 0; ii < padZeroCount; ii++)
                    {
                        extractSignature[32 + ii] = 0x00;
                    }

                    index += 1;

                }
                else
                {
                    //unexpected size
                    Logger.Error(
                        " DUT{0}: ExtractSignature Error, unexpected Size for 's' = 0x{1:X2} ",
                        dutId, dataBuf[index]);

                    success = false;
                    goto outch;
                }

                // s lands at offset 32 plus its own padding, so r and s stay fixed-width even when
                // only one of them is short.
                Array.Copy(dataBuf, index, extractSignature, 32 + padZeroCount, (32 - padZeroCount));
            }

            outch:
            extractedData = extractSignature;
            return success;
        }

    }
}
