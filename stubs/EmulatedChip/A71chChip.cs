// Stand-in for the A71CH secure element on the programmer's socket: it plays the chip behind the
// host's I2C bus API, at the register level (power, PCB blocks, status polling, resets) and, through
// its applet, at the APDU level, with its persistent state in a file.
using System;
using AlgoI2CPhy;

namespace EmulatedChip
{
    /// <summary>
    /// An emulated A71CH on the socket's I2C bus. Every transfer starts with one address byte, the
    /// PCB: 0x0F wake-up/ack (write), PCBs with low nibble 0 carry a command block [LEN][APDU]
    /// (write), 0x07 status poll, 0x1F soft reset, 0x2F answer to reset, 0xFF parameter exchange
    /// and 0x02 response block (reads). Reads give length-prefixed frames.
    /// </summary>
    public class A71chChip : IAlgoI2CApi
    {
        private const byte PcbAck = 0x0F;
        private const byte PcbStatus = 0x07;
        private const byte PcbSoftReset = 0x1F;
        private const byte PcbAnswerToReset = 0x2F;
        private const byte PcbParameterExchange = 0xFF;
        private const byte PcbResponse = 0x02;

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

        private readonly A71chApplet _applet;
        private bool _vcc;
        private bool _vio;
        private byte[] _response;
        private byte _status;
        private int _busyPolls;
        private byte _sequence;

        /// <summary>
        /// A chip whose persistent state lives in stateFile; a missing file is a blank chip as it
        /// leaves the factory. The chip starts powered off.
        /// </summary>
        public A71chChip(string stateFile)
        {
            _applet = new A71chApplet(stateFile);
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
                    frame = _response ?? Frame(new byte[0], SwNoResponse);
                    _response = null;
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
        /// a command block [LEN][APDU], whose sequence number (bits 4-6) is not enforced. The
        /// command runs at once and its response waits for the next response read.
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
                _status = StatusProtocolError;
                return new I2CApiResponseFifo();
            }

            var apdu = new byte[length - 1];
            Array.Copy(data, 1, apdu, 0, apdu.Length);
            ApduReply reply = _applet.Process(apdu);
            _response = Frame(reply.Data, reply.Sw);
            _status = StatusReady;
            _busyPolls = BusyPolls;
            return new I2CApiResponseFifo();
        }

        /// <summary>
        /// [LEN][PCB][data][SW1][SW2], LEN counting the bytes after it; the PCB echoes the sequence
        /// number of the last command block.
        /// </summary>
        private byte[] Frame(byte[] data, ushort sw)
        {
            var frame = new byte[data.Length + 4];
            frame[0] = (byte)(data.Length + 3);
            frame[1] = _sequence;
            Array.Copy(data, 0, frame, 2, data.Length);
            frame[frame.Length - 2] = (byte)(sw >> 8);
            frame[frame.Length - 1] = (byte)sw;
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
        /// Drops the pending response and the status; used at power-up and soft reset.
        /// </summary>
        private void ResetTransport()
        {
            _response = null;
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
