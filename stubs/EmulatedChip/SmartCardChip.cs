// Stand-in for a secure element on the programmer's socket: it plays the chip behind the host's I2C
// bus API at the register level (power, PCB blocks, status polling, resets) and hands each command
// APDU to the chip's applet, which keeps the persistent state in a file.
using System;
using System.Collections.Generic;
using System.Linq;
using AlgoI2CPhy;

namespace EmulatedChip
{
    /// <summary>
    /// An emulated secure element on the socket's I2C bus. Every transfer starts with one address
    /// byte, the PCB: 0x0F wake-up/ack (write), PCBs with low nibble 0 carry a command block
    /// [LEN][APDU] (write), 0x07 status poll, 0x1F soft reset, 0x2F answer to reset, 0xFF
    /// parameter exchange and 0x02 response block (reads). Reads give length-prefixed frames.
    /// Bit 7 of a PCB chains: a command block with it is followed by more blocks of the same
    /// command, and a response frame with it by more frames of the same response.
    /// </summary>
    public abstract class SmartCardChip : IAlgoI2CApi
    {
        private const byte PcbAck = 0x0F;
        private const byte PcbStatus = 0x07;
        private const byte PcbSoftReset = 0x1F;
        private const byte PcbAnswerToReset = 0x2F;
        private const byte PcbParameterExchange = 0xFF;
        private const byte PcbResponse = 0x02;

        /// <summary>PCB bit 7: more blocks or frames of the same message follow.</summary>
        private const byte PcbMore = 0x80;

        /// <summary>Most data bytes in one response frame: LEN = PCB + data + SW1 SW2 ≤ 255.</summary>
        private const int MaxFrameData = 252;

        private const byte StatusReady = 0x07;
        private const byte StatusBusy = 0x17;
        private const byte StatusProtocolError = 0xF7;

        /// <summary>Answer to the parameter exchange.</summary>
        private const byte ParameterAnswer = 0xCC;

        /// <summary>Read count that asks for a length-prefixed frame of any size.</summary>
        private const uint LengthPrefixed = 0xFFFF;

        /// <summary>Status polls answered "busy" after each command, to exercise the host's polling.</summary>
        private const int BusyPolls = 1;

        /// <summary>Status word of a response read with no response pending.</summary>
        private const ushort SwNoResponse = 0x6F00;

        // Interface bytes of the answer to reset: protocol, error detection code, frame waiting
        // integer, communication speed; supported and default protocol binding.
        private const byte AtrProtocol = 0x01;
        private const byte AtrErrorDetection = 0x00;
        private const byte AtrFrameWaiting = 0x0A;
        private const byte AtrSpeed = 0x04;
        private const byte AtrBinding = 0x01;

        private readonly Func<byte[], ApduReply> _applet;
        private readonly List<byte> _command = new List<byte>();
        private readonly Queue<byte[]> _response = new Queue<byte[]>();
        private bool _vcc;
        private bool _vio;
        private byte _status;
        private int _busyPolls;
        private byte _sequence;

        /// <summary>
        /// A chip whose applet runs each command APDU. The chip starts powered off.
        /// </summary>
        internal SmartCardChip(Func<byte[], ApduReply> applet)
        {
            _applet = applet;
            ResetTransport();
        }

        /// <summary>Bus clock; only stored.</summary>
        public I2CClock ClockSpeed { get; set; }

        /// <summary>Address bytes per transfer; only stored (the drivers use 1, the PCB).</summary>
        public int AddressCount { get; set; }

        /// <summary>I2C device address; only stored.</summary>
        public byte DeviceSelectAddress { get; set; }

        /// <summary>Address increment; only stored.</summary>
        public int AddressIncrementSize { get; set; }

        /// <summary>Always 0: no bus or power fault.</summary>
        public uint DeviceErrorRegister
        {
            get { return 0; }
        }

        private bool Powered
        {
            get { return _vcc && _vio; }
        }

        /// <summary>Reset line; the chip ignores it.</summary>
        public void SetReset(bool reset)
        {
        }

        /// <summary>Powers VCC; with VIO up too, the chip starts with its volatile state cleared.</summary>
        public void VccPowerUp(float volts)
        {
            SetPower(true, _vio);
        }

        /// <summary>Powers VIO; with VCC up too, the chip starts with its volatile state cleared.</summary>
        public void VioPowerUp(float volts)
        {
            SetPower(_vcc, true);
        }

        /// <summary>Cuts VCC; transfers fail until power is back.</summary>
        public void VccPowerDown()
        {
            SetPower(false, _vio);
        }

        /// <summary>Cuts VIO; transfers fail until power is back.</summary>
        public void VioPowerDown()
        {
            SetPower(_vcc, false);
        }

        /// <summary>Resets the host side of the bus; nothing to do on the chip.</summary>
        public void ResetCommandInterface()
        {
        }

        /// <summary>
        /// Reads from register (PCB) address: the status, soft-reset, answer-to-reset, parameter
        /// and response frames. A count of 0xFFFF gives the whole frame, any other count that many
        /// bytes of it.
        /// </summary>
        public I2CApiResponseFifo ReadFifoData(uint address, uint length, uint delay = 0, uint timeout = 0)
        {
            if (!Powered)
            {
                return Failed("no answer: socket not powered");
            }

            byte[] frame;
            switch (address)
            {
                case PcbStatus:
                    frame = new byte[] { 1, _busyPolls > 0 ? StatusBusy : _status };
                    _busyPolls = Math.Max(0, _busyPolls - 1);
                    break;
                case PcbSoftReset:
                    ResetTransport();
                    frame = new byte[] { 1, 0 };
                    break;
                case PcbAnswerToReset:
                    frame = new byte[] { 0, 0, 0xB8, 4, AtrProtocol, AtrErrorDetection, AtrFrameWaiting, AtrSpeed, 0xB9, 2, AtrBinding, AtrBinding };
                    frame[0] = (byte)(frame.Length - 1);
                    break;
                case PcbParameterExchange:
                    frame = new byte[] { 1, ParameterAnswer };
                    break;
                case PcbResponse:
                    frame = _response.Count > 0 ? _response.Dequeue() : Frame(new byte[0], 0, 0, SwNoResponse);
                    break;
                default:
                    return Failed(string.Format("no answer: unknown read PCB 0x{0:X2}", address));
            }

            if (length != LengthPrefixed)
            {
                Array.Resize(ref frame, (int)length);
            }

            return new I2CApiResponseFifo { ResponseData = frame };
        }

        /// <summary>
        /// Writes to register (PCB) address: 0x0F is a wake-up/ack; a PCB with low nibble 0 carries
        /// a command block [LEN][APDU], whose sequence number (bits 4-6) is not enforced. A block
        /// with bit 7 set is kept until the last block of the command; the command then runs at
        /// once and its response frames wait for the next response reads.
        /// </summary>
        public I2CApiResponseFifo WriteFifoData(uint address, byte[] data, uint length = 0, uint delay = 0, uint timeout = 0)
        {
            if (!Powered)
            {
                return Failed("no answer: socket not powered");
            }

            if (address == PcbAck)
            {
                return new I2CApiResponseFifo();
            }

            if (address > 0xFF || (address & 0x0F) != 0)
            {
                return Failed(string.Format("no answer: unknown write PCB 0x{0:X2}", address));
            }

            _sequence = (byte)(address & 0x70);
            if (length < 2 || data == null || data.Length < length || data[0] != length - 1)
            {
                _command.Clear();
                _status = StatusProtocolError;
                return new I2CApiResponseFifo();
            }

            _command.AddRange(data.Skip(1).Take((int)length - 1));
            _status = StatusReady;
            if ((address & PcbMore) != 0)
            {
                return new I2CApiResponseFifo();
            }

            ApduReply reply = _applet(_command.ToArray());
            _command.Clear();
            _response.Clear();
            int offset = 0;
            for (; reply.Data.Length - offset > MaxFrameData; offset += MaxFrameData)
            {
                _response.Enqueue(Frame(reply.Data, offset, MaxFrameData, null));
            }

            _response.Enqueue(Frame(reply.Data, offset, reply.Data.Length - offset, reply.Sw));
            _busyPolls = BusyPolls;
            return new I2CApiResponseFifo();
        }

        /// <summary>
        /// [LEN][PCB][data][SW1][SW2] for the last frame of a response, [LEN][PCB | 0x80][data] for
        /// the others (sw null); LEN counts the bytes after it, and the PCB echoes the sequence
        /// number of the last command block.
        /// </summary>
        private byte[] Frame(byte[] data, int offset, int count, ushort? sw)
        {
            var frame = new byte[count + (sw.HasValue ? 4 : 2)];
            frame[0] = (byte)(frame.Length - 1);
            frame[1] = sw.HasValue ? _sequence : (byte)(_sequence | PcbMore);
            Array.Copy(data, offset, frame, 2, count);
            if (sw.HasValue)
            {
                frame[frame.Length - 2] = (byte)(sw.Value >> 8);
                frame[frame.Length - 1] = (byte)sw.Value;
            }

            return frame;
        }

        private void SetPower(bool vcc, bool vio)
        {
            bool wasPowered = Powered;
            _vcc = vcc;
            _vio = vio;
            if (Powered && !wasPowered)
            {
                ResetTransport();
            }
        }

        /// <summary>
        /// Drops the command blocks received, the pending response and the status; used at
        /// power-up and soft reset.
        /// </summary>
        private void ResetTransport()
        {
            _command.Clear();
            _response.Clear();
            _status = StatusReady;
            _busyPolls = 0;
            _sequence = 0;
        }

        /// <summary>
        /// A failed transfer; ResponseData still holds two bytes, as the drivers log them first.
        /// </summary>
        private static I2CApiResponseFifo Failed(string reason)
        {
            return new I2CApiResponseFifo { Fail = true, ResponseData = new byte[2], ResponseString = reason };
        }
    }
}
