using System;
using System.Collections.Generic;
using AlgoFoundation;
using AlgoI2CPhy;
using DataIO.Logger;
using ViperExceptions;

namespace AlgoObsariaA7
{
    /// <summary>
    /// A70 block framing on top of the OBSARIA smart card base: single and chained responses,
    /// chained commands longer than one block, and the DER signature conversion.
    ///
    /// Conventions (the emulated chip must follow them byte for byte):
    /// <list type="bullet">
    /// <item><description>Payload convention "Option R": a response carries the raw value bytes,
    /// with no tag or length in front, so RetData is exactly the value (a 65-byte public key
    /// 04||X||Y, a certificate exactly as written, N bytes of GP data). Tag is left at its
    /// default 0xFF.</description></item>
    /// <item><description>Command chaining (master to slave): header ++ data is cut into blocks of
    /// at most MsTransferLength (255) bytes. Each block goes out as PCB, then [n][n bytes], with
    /// PCB = N(S) | 0x80 for every block but the last and PCB = N(S) for the last one. N(S) is the
    /// inherited sequence counter (0x00, 0x10, ... 0x70, 0x00, ...), taken once per block as in
    /// BlockWrite, so consecutive blocks carry consecutive sequence numbers. The status register
    /// is polled (CheckStatus) after every block. A command of at most 255 bytes is one block
    /// without the 0x80 bit, which is exactly what BlockWrite sends.</description></item>
    /// <item><description>Response chaining (slave to master): each read of register 0x02 with
    /// length 0xFFFF returns one frame [LEN][PCB][...], LEN counting the bytes after it. When bit 7
    /// of PCB is set, more frames follow and the frame is [LEN][PCB][chunk of LEN-1 bytes] (at
    /// least one byte). The final frame (bit 7 clear) is [LEN][PCB][chunk of LEN-3 bytes][SW1][SW2];
    /// only it carries the status word. The other PCB bits are not checked. A single-frame
    /// response is therefore framed exactly like an A71CH response.</description></item>
    /// </list>
    /// </summary>
    [Serializable]
    public class ObsariaA70SmartCard : ObsariaSmartCard
    {
        /// <summary>
        /// PCB bit 7, in either direction: more blocks or frames of the same message follow.
        /// </summary>
        public const byte MoreDataBit = 0x80;

        /// <summary>
        /// Largest response the host accepts; A70 commands encode lengths and offsets on two bytes.
        /// </summary>
        public const int MaxResponseLength = 0xFFFF;

        private const uint StatusPollCount = 1000;

        protected new static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        /// <summary>
        /// The A71CH card holds the DER decoder; it keeps no state, so one instance serves all.
        /// </summary>
        private static readonly ObsariaA71chSmartCard SignatureDecoder = new ObsariaA71chSmartCard();

        #region InitA70

        /// <summary>
        /// Binds the card to the I2C API and resets the transport layer, as Init does.
        /// </summary>
        /// <param name="api">I2C API of the socket</param>
        /// <param name="certSize">Certificate size of the job (not used by the transport)</param>
        public void InitA70(IAlgoI2CApi api, int certSize)
        {
            Init(api, certSize);
            Logger.Info(" #####  InitA70(): block size M2S = {0}, S2M = {1}", MsTransferLength, SmTransferLength);
        }

        #endregion

        #region A70BlockRead

        /// <summary>
        /// Reads one response. A single frame [LEN][PCB][data][SW1][SW2] gives Sw1, Sw2, and
        /// RetData = data with Length = its size; a frame without data (LEN 3) leaves RetData at
        /// the ScReturn default and sets Length to 2, as the A71CH read does. A chained response
        /// is read to its final frame, so no frame is left behind in the device.
        /// </summary>
        /// <param name="delay">Delay passed to each FIFO read</param>
        /// <param name="debug">Logs every frame even when IsDebug is off</param>
        /// <returns>Status word, data and lengths of the response</returns>
        public ScReturn A70BlockRead(uint delay, bool debug = false)
        {
            ScReturn ret = ReadResponse(delay, debug, "A70BlockRead");
            if (ret.ExtLength == 0)
            {
                // Status word only; RetData keeps the default of the A71CH read.
                ret.RetData = new ScReturn().RetData;
                ret.Length = 2;
            }
            return ret;
        }

        #endregion

        #region A70BlockReadMoreData

        /// <summary>
        /// Reads a response that may span several frames (certificates, GP data) and joins their
        /// chunks. RetData holds exactly the value bytes (empty when there are none), ExtLength
        /// their count, and Sw1/Sw2 come from the final frame.
        /// </summary>
        /// <param name="delay">Delay passed to each FIFO read</param>
        /// <returns>Status word, joined data and total length of the response</returns>
        public ScReturn A70BlockReadMoreData(uint delay)
        {
            return ReadResponse(delay, false, "A70BlockReadMoreData");
        }

        #endregion

        #region BlockWriteMoreData

        /// <summary>
        /// Sends header ++ data[0..length) as one command, chained over as many blocks as needed
        /// (see the class comment), then waits for the card after each block.
        /// </summary>
        /// <param name="header">APDU header and leading TLV bytes</param>
        /// <param name="data">Buffer whose first length bytes follow the header</param>
        /// <param name="length">Number of data bytes to send</param>
        /// <param name="delay">Delay passed to each FIFO write</param>
        public void BlockWriteMoreData(byte[] header, byte[] data, int length, uint delay)
        {
            CheckInitialised("BlockWriteMoreData");
            if (header == null || length < 0 || length > (data == null ? 0 : data.Length))
            {
                throw new ViperException(ErrorCodes.InvalidArg, string.Format(
                    " BlockWriteMoreData: {0} data bytes asked from a buffer of {1} (header {2})",
                    length, data == null ? 0 : data.Length, header == null ? "missing" : header.Length.ToString()));
            }

            var message = new byte[header.Length + length];
            Array.Copy(header, 0, message, 0, header.Length);
            if (length > 0)
            {
                Array.Copy(data, 0, message, header.Length, length);
            }
            if (message.Length == 0)
            {
                throw new ViperException(ErrorCodes.InvalidArg, " BlockWriteMoreData: empty command");
            }

            int offset = 0;
            while (offset < message.Length)
            {
                int blockLength = Math.Min(MsTransferLength, message.Length - offset);
                bool last = offset + blockLength == message.Length;

                var block = new byte[blockLength + 1];
                block[0] = (byte)blockLength;
                Array.Copy(message, offset, block, 1, blockLength);

                byte pcb = GetSequenceCounter();
                if (!last)
                {
                    pcb |= MoreDataBit;
                }
                if (IsDebug)
                {
                    WriteBufferToLogFile(string.Format("BlockWriteMoreData - FifoWrite: PCB=0x{0:X2} ", pcb), block);
                }

                var response = Api.WriteFifoData(pcb, block, (uint)block.Length, delay);
                if (response.Fail)
                {
                    Logger.Error(" BlockWriteMoreData: write failed at byte {0} of {1}", offset, message.Length);
                    throw new ViperException(ErrorCodes.SendCommandFailed, string.Format(
                        " BlockWriteMoreData: device error at byte {0} of {1} - {2}",
                        offset, message.Length, response.ResponseString));
                }
                CheckStatus(StatusPollCount);
                offset += blockLength;
            }
        }

        #endregion

        #region A70ExtractSignature

        /// <summary>
        /// Turns a DER ECDSA signature 30 L 02 Lr r 02 Ls s (up to 72 bytes) into r||s, 32 bytes
        /// each, with the A71CH decoder (ExtractSignature): a 33-byte integer loses its leading
        /// zero, a shorter one is left-padded with zeros.
        /// </summary>
        /// <param name="sig">r||s, 64 bytes</param>
        /// <param name="derSig">DER signature as returned by the chip</param>
        /// <returns>true; a malformed signature throws</returns>
        public bool A70ExtractSignature(out byte[] sig, byte[] derSig)
        {
            // A status word or other bytes around the DER would be read as r or s, so the outer
            // SEQUENCE must cover the buffer exactly.
            if (derSig == null || derSig.Length < 2 || derSig[0] != 0x30 || derSig[1] != derSig.Length - 2)
            {
                throw new ViperException(ErrorCodes.InvalidResult, string.Format(
                    " A70ExtractSignature: not a DER signature - {0}",
                    derSig == null ? "null" : BitConverter.ToString(derSig)));
            }
            SignatureDecoder.ExtractSignature(out sig, derSig);
            return true;
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Reads frames from register 0x02 until one without the more bit, joining their chunks.
        /// Sets Sw1, Sw2, RetData (exact value bytes), ExtLength and Length (the size when it fits
        /// a byte, else 0).
        /// </summary>
        private ScReturn ReadResponse(uint delay, bool debug, string caller)
        {
            CheckInitialised(caller);
            var value = new List<byte>();
            var ret = new ScReturn();
            int frames = 0;
            bool more;
            do
            {
                byte[] frame = BlockRead(delay);
                frames++;
                if (debug && !IsDebug)
                {
                    WriteBufferToLogFile(string.Format("{0} - frame {1}: ", caller, frames), frame);
                }

                int len = frame[0];
                if (frame.Length < len + 1)
                {
                    throw new ViperException(ErrorCodes.ScReadFailed, string.Format(
                        " {0}: frame {1} announces {2} bytes, {3} received", caller, frames, len, frame.Length - 1));
                }

                more = (frame[1] & MoreDataBit) != 0;
                int chunkLength = more ? len - 1 : len - 3;
                if (chunkLength < (more ? 1 : 0))
                {
                    throw new ViperException(ErrorCodes.ScReadFailed, string.Format(
                        " {0}: frame {1} too short (LEN 0x{2:X2}, PCB 0x{3:X2})", caller, frames, len, frame[1]));
                }
                if (value.Count + chunkLength > MaxResponseLength)
                {
                    throw new ViperException(ErrorCodes.ScReadFailed, string.Format(
                        " {0}: response longer than {1} bytes after {2} frames", caller, MaxResponseLength, frames));
                }

                for (int i = 0; i < chunkLength; i++)
                {
                    value.Add(frame[2 + i]);
                }
                if (!more)
                {
                    ret.Sw1 = frame[len - 1];
                    ret.Sw2 = frame[len];
                }
            } while (more);

            ret.RetData = value.ToArray();
            ret.ExtLength = (uint)value.Count;
            ret.Length = value.Count <= 0xFF ? (byte)value.Count : (byte)0;
            if (frames > 1 || IsDebug)
            {
                Logger.Info(" {0}: {1} bytes in {2} frame(s), SW {3:X2}{4:X2}", caller, value.Count, frames, ret.Sw1, ret.Sw2);
            }
            return ret;
        }

        private void CheckInitialised(string caller)
        {
            if (Api == null || MsTransferLength == 0)
            {
                throw new ViperException(ErrorCodes.SMARTCARD_INITIALIZATION_FAILED,
                    string.Format(" {0}: InitA70 was not called", caller));
            }
        }

        #endregion
    }
}
