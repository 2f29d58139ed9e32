/*
 * Unit tests for ObsariaA70SmartCard's I2C block framing and signature decoding, with no chip
 * attached. I2CRecorder stands in for the bus: it logs each write with its address and replays
 * queued reply frames. Writes must be chained into blocks of at most 255 bytes under addresses
 * 0x80, 0x90 and 0x20. Reads must join the payloads of several frames and take the status words
 * from the last one. A DER ECDSA signature must be decoded into fixed-length r followed by s, and
 * the A71CH decoder must agree.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AlgoI2CPhy;
using AlgoObsariaA7;
using Xunit;

namespace Security.Tests
{
    public class ObsariaA70SmartCardTests
    {
        /// <summary>
        /// Records the writes, answers status polls (0x07) with "ready" and serves queued S2M
        /// frames on 0x02.
        /// </summary>
        private class I2CRecorder : IAlgoI2CApi
        {
            /// <summary>
            /// Each entry is the bus address and the first length bytes of the buffer written to
            /// it.
            /// </summary>
            public readonly List<Tuple<uint, byte[]>> Writes = new List<Tuple<uint, byte[]>>();
            public readonly Queue<byte[]> Frames = new Queue<byte[]>();
            public int StatusPolls;

            public void SetReset(bool reset) { }
            public void VccPowerUp(float volts) { }
            public void VioPowerUp(float volts) { }
            public void VccPowerDown() { }
            public void VioPowerDown() { }
            public void ResetCommandInterface() { }
            public I2CClock ClockSpeed { get; set; }
            public int AddressCount { get; set; }
            public byte DeviceSelectAddress { get; set; }
            public int AddressIncrementSize { get; set; }
            public uint DeviceErrorRegister { get { return 0; } }

            public I2CApiResponseFifo ReadFifoData(uint address, uint length, uint delay = 0, uint timeout = 0)
            {
                if (address == 0x07)
                {
                    StatusPolls++;
                    return new I2CApiResponseFifo { ResponseData = new byte[] { 0x01, 0x07 } };
                }
                if (address == 0x02 && Frames.Count > 0)
                {
                    return new I2CApiResponseFifo { ResponseData = Frames.Dequeue() };
                }
                // Any other address, or 0x02 with no frame queued, returns a failed response.
                return new I2CApiResponseFifo { Fail = true };
            }

            public I2CApiResponseFifo WriteFifoData(uint address, byte[] data, uint length = 0, uint delay = 0, uint timeout = 0)
            {
                // Records only the bytes the length argument covers, so a call that uses the
                // default length of 0 is logged as an empty write.
                Writes.Add(Tuple.Create(address, data.Take((int)length).ToArray()));
                return new I2CApiResponseFifo();
            }
        }

        private static ObsariaA70SmartCard NewCard(I2CRecorder bus)
        {
            var card = new ObsariaA70SmartCard();
            card.InitA70(bus, 0);
            return card;
        }

        private static byte[] Bytes(int count, int seed)
        {
            // Byte i is i*7 + seed truncated to a byte: seed 3 gives 3, 10, 17, ..., and the
            // values wrap modulo 256.
            return Enumerable.Range(0, count).Select(i => (byte)(i * 7 + seed)).ToArray();
        }

        private static byte[] Frame(byte pcb, byte[] chunk, params byte[] sw)
        {
            // The leading length counts the PCB, the data and the status words but not itself: a
            // 252-byte chunk with no status gives 253.
            return new[] { (byte)(1 + chunk.Length + sw.Length), pcb }.Concat(chunk).Concat(sw).ToArray();
        }

        [Fact]
        public void BlockWriteMoreDataChainsALongCommandInBlocksOf255()
        {
            var bus = new I2CRecorder();
            var card = NewCard(bus);
            byte[] header = { 0x80, 0x05, 0x01, 0x00, 0x00, 0x02, 0x5F };
            byte[] data = Bytes(610, 3);

            // Only 600 of the 610 data bytes are to be sent, so header plus data is 607 bytes,
            // which is 255 + 255 + 97.
            card.BlockWriteMoreData(header, data, 600, 0);

            // The first block goes to 0x80, middle blocks to 0x90 and the last one to 0x20.
            Assert.Equal(new uint[] { 0x80, 0x90, 0x20 }, bus.Writes.Select(w => w.Item1));
            Assert.All(bus.Writes, w => Assert.Equal(w.Item2.Length - 1, w.Item2[0]));
            Assert.Equal(new[] { 255, 255, 97 }, bus.Writes.Select(w => (int)w.Item2[0]));
            // With each length byte dropped, the blocks together must equal the header followed by
            // the first 600 data bytes.
            Assert.Equal(header.Concat(data.Take(600)), bus.Writes.SelectMany(w => w.Item2.Skip(1)));
            // The card polls status once for each block it sends.
            Assert.Equal(3, bus.StatusPolls);
        }

        [Fact]
        public void A70BlockReadMoreDataJoinsFramesAndTakesTheStatusFromTheLast()
        {
            var bus = new I2CRecorder();
            var card = NewCard(bus);
            byte[] cert = Bytes(600, 11);
            // 252 + 252 + 96 bytes make the 600-byte certificate; only the 0x20 frame carries
            // status words.
            bus.Frames.Enqueue(Frame(0x80, cert.Take(252).ToArray()));
            bus.Frames.Enqueue(Frame(0x90, cert.Skip(252).Take(252).ToArray()));
            bus.Frames.Enqueue(Frame(0x20, cert.Skip(504).ToArray(), 0x90, 0x00));
            // A decoy frame that must stay queued, which proves reading stopped at the 0x20 frame.
            bus.Frames.Enqueue(Frame(0x00, new byte[0], 0x6F, 0x00));

            ScReturn ret = card.A70BlockReadMoreData(200);

            Assert.Equal(cert, ret.RetData);
            Assert.Equal(600u, ret.ExtLength);
            Assert.Equal(0x90, ret.Sw1);
            Assert.Equal(0x00, ret.Sw2);
            Assert.Single(bus.Frames);
        }

        [Fact]
        public void A70BlockReadOfOneFrameGivesStatusAndValue()
        {
            var bus = new I2CRecorder();
            var card = NewCard(bus);
            // 65 bytes: a 0x04 lead byte plus 64 key bytes.
            byte[] key = new byte[] { 0x04 }.Concat(Bytes(64, 5)).ToArray();
            bus.Frames.Enqueue(Frame(0x00, key, 0x90, 0x00));
            bus.Frames.Enqueue(Frame(0x00, new byte[0], 0x6A, 0x88));

            ScReturn ret = card.A70BlockRead(200, debug: true);
            // The second read gets a frame with no data, only the status 6A 88.
            ScReturn empty = card.A70BlockRead(200);

            Assert.Equal(key, ret.RetData);
            Assert.Equal(65, ret.Length);
            Assert.Equal(new byte[] { 0x90, 0x00 }, new[] { ret.Sw1, ret.Sw2 });
            Assert.Equal(new byte[] { 0x6A, 0x88 }, new[] { empty.Sw1, empty.Sw2 });
            // A reply with no data gives an extended length of 0.
            Assert.Equal(0u, empty.ExtLength);
        }

        /// <summary>
        /// DER integers: 31 stands for a value with a zero first byte (encoded on 31 bytes), 32 for
        /// a positive 32-byte value, 33 for one with the top bit set (a 0x00 is prepended).
        /// </summary>
        [Theory]
        [InlineData(32, 32, 70)]
        [InlineData(33, 32, 71)]
        [InlineData(33, 33, 72)]
        [InlineData(31, 33, 70)]
        [InlineData(31, 32, 69)]
        public void A70ExtractSignatureTurnsDerIntoRAndS(int rLength, int sLength, int derLength)
        {
            // Each integer is 32 bytes long whatever its encoded length, so the expected r || s is
            // always 64 bytes.
            byte[] r = Integer(rLength, 0x21);
            byte[] s = Integer(sLength, 0x45);
            byte[] body = Der(r).Concat(Der(s)).ToArray();
            // derLength is 2 + (2 + r content) + (2 + s content): the case 31, 32 gives 2 + 33 +
            // 34 = 69.
            byte[] der = new byte[] { 0x30, (byte)body.Length }.Concat(body).ToArray();
            var card = NewCard(new I2CRecorder());

            byte[] sig;
            card.A70ExtractSignature(out sig, der);

            Assert.Equal(derLength, der.Length);
            Assert.Equal(r.Concat(s), sig);
            // The A7102CH verify step's decoder takes the same signatures.
            Assert.True(new ObsariaA71chSmartCardP2().ExtractSignature(out sig, der, 0));
            Assert.Equal(r.Concat(s), sig);
        }

        private static byte[] Integer(int encodedLength, int seed)
        {
            byte[] value = Bytes(32, seed);
            // 0x00 is dropped by Der, 0xC1 gets a 0x00 prepended and 0x41 is kept as is.
            value[0] = encodedLength == 31 ? (byte)0x00 : encodedLength == 33 ? (byte)0xC1 : (byte)0x41;
            return value;
        }

        private static byte[] Der(byte[] value)
        {
            // SkipWhile removes every leading zero. With seeds 0x21 and 0x45 the second byte (7 +
            // seed) is never zero, so exactly one byte is stripped.
            byte[] content = value[0] >= 0x80 ? new byte[] { 0 }.Concat(value).ToArray() : value.SkipWhile(b => b == 0).ToArray();
            return new byte[] { 0x02, (byte)content.Length }.Concat(content).ToArray();
        }
    }
}
