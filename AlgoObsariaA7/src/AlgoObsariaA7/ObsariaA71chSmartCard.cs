using System;
using AlgoFoundation;
using AlgoI2CPhy;
using ViperExceptions;

namespace AlgoObsariaA7
{
    /// <summary>
    /// Adds A71CH block framing and signature handling on top of the OBSARIA smart card base.
    /// </summary>
    [Serializable]
    public class ObsariaA71chSmartCard : ObsariaSmartCard
    {

        #region ObsariaA71chSendByte

        /// <summary>
        /// ObsariaA71chSendByte.
        /// Send the PCB.
        /// </summary>
        /// <param name="pcb">The A1 PCB byte to be sent to the A71CH</param>
        public I2CApiResponseFifo ObsariaA71ChSendByte(Byte pcb, uint delay)
        {
            Byte[] byteToWrite = { pcb };
            return (Api.WriteFifoData(pcb, byteToWrite, 0, delay, 0));
        }

        #endregion

        #region ObsariaA71ChBlockWrite

        /// <summary>
        /// A71ChBlockWrite.
        /// Send the APDU header.
        /// </summary>
        /// <param name="command">The A1 APDU header</param>
        public I2CApiResponseFifo ObsariaA71ChBlockWrite(Byte[] command)
        {
            return (BlockWrite(command, 0));
        }

        #endregion

        #region ObsariaA71ChBlockRead

        /// <summary>
        /// Obsaria A71ch Block read.
        /// Used with the A71CH nad delay is not used in block reads
        /// </summary>
        /// <param name="delay">Unused for A71CH.</param>
        /// <param name="extendedLength">Unused for A71CH.</param>
        ///
        /// <returns> in ScReturn struct: PCB . LEN (optional) . APDU . SW1 . SW2</returns>
        public ScReturn ObsariaA71ChBlockRead(uint delay, bool extendedLength = false)
        {
            // Byte 0 of the read is the length; status words are the last two bytes it counts,
            // e.g. length 7 puts SW1 at 6 and SW2 at 7, with 4 data bytes from index 2.
            Byte[] retBytes = BlockRead(200);
            byte retBytesLength = retBytes[0];
            ScReturn ret = new ScReturn();
            ret.Sw1 = retBytes[retBytesLength - 1];
            ret.Sw2 = retBytes[retBytesLength];

            if (retBytesLength > 3)
            {
                ret.Length = Convert.ToByte(retBytesLength - 3);
                if (ret.Length != 0)
                {
                    ret.RetData = new byte[ret.Length];
                    Array.Copy(retBytes, 2, ret.RetData, 0, ret.Length);
                }
            }
            else
            {
                // No payload when length is 3 or less; RetData stays unset.
                ret.Length = 2; ////Length bytes + PCB (no APDU)
            }
            return (ret);
        }
        #endregion

        #region ExtractSignature
        /// <summary>
        /// ExtractSignature. 
        /// this function extracts the r and s fields from the signature returned by the A71
        /// the length of these fields is on 32 bytes, fields can be coded onto 33 bytes instead of 32 by the A71
        /// when the 'r' field is coded on 33 bytes ( equal sign ), these field are shifted onto the right
        /// (one insignificant zero byte) . So we remove the first byte of this field to reorganize the field.
        /// </summary>
        /// <param name="extractedData">formatted signature in two compact fields of 32bytes  that are concatenated in one buffer</param>
        /// <param name="dataBuf">signature as provided by the A71, format = <r><s></param>
        /// <returns>always false</returns>
        public Boolean ExtractSignature(out byte[] extractedData, byte[] dataBuf)
        {
            // Converts the chip's encoded r and s into 64 bytes, each value 32 bytes wide and
            // left-padded with zeros when shorter.
            byte shift = 0;
            UInt32 i;
            // Input of up to 0x48 bytes is accepted, one extra byte for each value carrying a
            // leading zero and one byte less for each byte a short value lacks; the shortest
            // encoding holds two one-byte values (0x08 bytes).
            if ((dataBuf.Length < 0x08) || (dataBuf.Length > 0x48))
            {
                throw new ViperException(ErrorCodes.InvalidResult, string.Format(" ExtractSignature Error, unexpected length ( 0x08 < x < 0x48 ) length = 0x{0:X2} ", dataBuf.Length));
            }
            Byte[] signature = new byte[64];

            // The r length byte sits at index 3 after the fixed header bytes.
            i = 3;

            if (dataBuf[i] == 32) // The size = 0x20, we skip the size byte.
            {
                i++;
            }
            else if (dataBuf[i] == 33) // The size = 0x21 field has still the inserted extra zero byte, we skip 2 bytes.
            {
                i += 2;
            }
            else if (dataBuf[i] < 32)
            {
                // A short value is right-aligned, e.g. length 31 gives shift 1 and bytes copied
                // into 1 to 31.
                shift = (byte)(32 - dataBuf[i]);
                for (byte k = 0; k < shift; k++)
                {
                    signature[k] = 0;
                }
                i++;
             }
            else // Anormal size.
            {
                throw new ViperException(ErrorCodes.InvalidResult, string.Format(" ExtractSignature Error, unexpected Size for 'r' = 0x{0:X2} ", dataBuf[i]));
            }

            Array.Copy(dataBuf, i, signature, shift, 32 - shift);
            // Moves past the length byte and the value, e.g. shift 0 moves 33 bytes; for length 33
            // the index already skipped the leading zero.
            i += (UInt32)(33 - shift); // Go just after 'r'.

            shift = 0;
            // Now the 's'.
            if (dataBuf[i] == 32)   // The size=0x20, we skip the size byte.
            {
                i++;
            }
            else if (dataBuf[i] == 33)     // The size=0x21 field has still the inserted extra zero byte, we skip 2 bytes.
            {
                i += 2;
            }
            else if (dataBuf[i] < 32)
            {
                shift = (byte)(32 - dataBuf[i]);
                for (byte k = 0; k < shift; k++)
                {
                    signature[32 + k] = 0;
                }
                i++;

            }
            else // Anormal size.
            {
                throw new ViperException(ErrorCodes.InvalidResult, string.Format(" ExtractSignature Error, unexpected Size for 's' = 0x{0:X2} ", dataBuf[i]));
            }

            // s goes in the second half with the same right alignment as r.
            Array.Copy(dataBuf, i, signature, (32 + shift), (32 - shift));

            extractedData = signature;

            // The return value is always false; the result is only in extractedData.
            return false;
        }

        #endregion


    }
}
