/*
 * Moves one data object's bytes between host slice buffers and the chip through the shared
 * ObsariaA70SmartCard, with one class each to write, verify and read. Each slice is a single
 * exchange. A 15-byte header is built from fixed bytes, with the slice offset and length patched
 * in. It is sent with BlockWrite or BlockWriteMoreData, and the response status words are checked
 * before anything else. Write sends the slice data after the header. Verify and read send the same
 * read header, then compare the returned bytes with the slice or copy them into it. EndWrite and
 * the range hooks do nothing, so all work happens per slice.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using AlgoFoundation;
using AlgoI2CPhy;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;

namespace AlgoObsariaA7
{
    /// <summary>
    /// Writes each slice at its own offset in the chip and fails the run unless the chip answers
    /// with status 90 00.
    /// </summary>
    [Serializable]
    public class ObsariaA70DataObjectWriteOperation : IOperation, ISliceOperation, IConsumeData, ISliceOperationV3, IConsumeDataV3
    {
        private A7000Parameters _parms;
        private IAlgoI2CApi _api;
        private readonly ObsariaA7Data _i2Ca70Data;
        private ObsariaA70SmartCard _obsariaSmartCard;
        /// <summary>
        /// Only its DataObjNumber is read here, and only for the console trace.
        /// </summary>
        private readonly ObsariaA70DataObjectOperation _dataObjNumber;

        public ObsariaA70DataObjectWriteOperation(IAlgoI2CApi api,
                                              A7000Parameters parameters,
                                              ObsariaA7Data i2Ca70Data,
                                              ObsariaA70SmartCard obsariaSmartCard,
                                              ObsariaA70DataObjectOperation dataObjNumber)
        {
            _parms = parameters;
            _api = api;
            _i2Ca70Data = i2Ca70Data;
            _obsariaSmartCard = obsariaSmartCard;
            _dataObjNumber = dataObjNumber;
        }

        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        /// <summary>
        /// The code below takes slice.Length and NumberOfSlices directly as the byte counts it
        /// sends and requests.
        /// </summary>
        public long SliceSize
        {
            get { return 1; }
        }

        /// <summary>
        /// Sends the patched header together with the slice data as one command, then reads the
        /// chip's response at once. That response read must come before any other command goes
        /// through the shared smart-card object.
        /// </summary>
        public void BeginWrite(IMultiSlice slice)
        {
            System.Console.WriteLine("   DUT{0} - WriteOperation at Obj {5} - BeginWrite: Data-Slices{1}, Data-Length::0x{2:X} - Offset:0x{3:X} - BufferSize:0x{4:X} ",
                                     _parms.DutId, slice.NumberOfSlices, slice.Length, slice.SliceOffset, slice.Data.Length, _dataObjNumber.DataObjNumber);

            // Chunk Header with variable Data Size
            byte[] GpChunkHeader = { 0x80, 0x07, 0x01, 0x00, 0x00, 0x00, 0x00, 0x1C, 0x02, 0x00, 0x00, 0x11, 0x82, 0x00, 0x00 };
            // Bytes 5 and 6 carry a length that counts the 8 header bytes after index 6 plus the
            // data. Those 8 bytes are 0x1C, 0x02, two offset bytes, 0x11, 0x82 and two length
            // bytes. For a 0x40-byte slice, the value passed here is 0x48.
            GpChunkHeader[5] = _obsariaSmartCard.SecondByte(slice.Length + 8);
            GpChunkHeader[6] = _obsariaSmartCard.LowByte(slice.Length + 8);

            // Data Header with variable Start Offset and Data Size
            GpChunkHeader[9] = _obsariaSmartCard.SecondByte(slice.SliceOffset);
            GpChunkHeader[10] = _obsariaSmartCard.LowByte(slice.SliceOffset);
            // The bare data length goes into bytes 13 and 14. Bytes 5 and 6 carry the same length
            // with the 8 header bytes added.
            GpChunkHeader[13] = _obsariaSmartCard.SecondByte(slice.Length);
            GpChunkHeader[14] = _obsariaSmartCard.LowByte(slice.Length);

            if (_parms.IsDebug)
                _obsariaSmartCard.WriteBufferToLogFile(String.Format(" **** Dut {0}: Write GP - CMD: ", _parms.DutId), GpChunkHeader);
            if (_parms.IsDebug)
                _obsariaSmartCard.WriteBufferToLogFile(String.Format(" **** Dut {0}: Write GP - DAT: ", _parms.DutId), slice.Data);

            // Here the data count passed is slice.Length cast to int, not slice.Data.Length. The
            // trace above prints both.
            _obsariaSmartCard.BlockWriteMoreData(GpChunkHeader, slice.Data, (int)slice.Length, 200);

            ScReturn sw = _obsariaSmartCard.A70BlockRead(200, false);
            if (_parms.IsDebug)
            {
                Logger.Info(" **** Dut {0}: Get Ecc Public Key - Tag:0x{1:X2}, Length:0x{2:X2} - SW1:0x{3:X2} - SW2:0x{4:X2}", _parms.DutId,
                                                                                                              sw.Tag, sw.Length, sw.Sw1, sw.Sw2);
            }

            // Any status other than 90 00, the ISO 7816 success word, throws InvalidArg. No later
            // slice is written after that.
            if (sw.Sw1 != 0x90 || sw.Sw2 != 0x00)
                throw new ViperException(ErrorCodes.InvalidArg,
                                         String.Format(" Failed to Write EEPROM - Status: {0:X2}-{1:X2} ", sw.Sw1, sw.Sw2));

        }

        /// <summary>
        /// No per-slice or per-range cleanup exists, because BeginWrite completes each write before
        /// it returns.
        /// </summary>
        public void EndWrite(IMultiSlice dataSlice)
        {
        }

        public void BeginRange(IMemoryRegion region, long startSliceIndex)
        { }

        public void EndRange(int[] rangeCrc)
        { }


        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }
        #region IConsumeData

        public bool Optional
        {
            get { return true; }
        }

        public string Name
        {
            get { return "Program"; }
        }

        public bool ModifiesDevice
        {
            get { return true; }
        }

        /// <summary>
        /// Starts enabled, and the setter lets the framework switch this operation off.
        /// </summary>
        private bool _enabled = true;
        public bool Enabled
        {
            get { return _enabled; }
            set { _enabled = value; }
        }

        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public String Get(String msg)
        {
            return null;
        }

        public String Put(String cmd)
        {
            return null;
        }

        #endregion
    }

    /// <summary>
    /// Reads back each slice just written and compares it byte for byte with the expected slice
    /// data.
    /// </summary>
    [Serializable]
    public class ObsariaA70DataObjectVerifyOperation : IOperation, ISliceOperation, IConsumeData, ISliceOperationV3, IConsumeDataV3
    {
        private A7000Parameters _parms;
        private IAlgoI2CApi _api;
        private ObsariaA70DataObjectOperation _dataObjNumber;
        private ObsariaA7Data _i2Ca70Data;
        private ObsariaA70SmartCard _obsariaSmartCard;

        public ObsariaA70DataObjectVerifyOperation(IAlgoI2CApi api,
                                               A7000Parameters parameters,
                                               ObsariaA7Data i2Ca70Data,
                                               ObsariaA70SmartCard obsariaSmartCard,
                                               ObsariaA70DataObjectOperation dataObjNumber)
        {
            _parms = parameters;
            _api = api;
            _i2Ca70Data = i2Ca70Data;
            _obsariaSmartCard = obsariaSmartCard;
            _dataObjNumber = dataObjNumber;
        }

        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        public long SliceSize
        {
            get { return 1; }
        }

        /// <summary>
        /// Despite its name, this method only reads. It requests slice.Length bytes at
        /// slice.SliceOffset and throws VerifyFail if they differ from the first slice.Length bytes
        /// of slice.Data.
        /// </summary>
        public void BeginWrite(IMultiSlice slice)
        {
            System.Console.WriteLine("   DUT{0} - Verify Operation at Obj {4} - BeginWrite: Size:0x{1:X4}, Offset:0x{2:X4} - BufferSize:0x{3:X4} ",
                                     _parms.DutId, slice.NumberOfSlices, slice.SliceOffset, slice.Data.Length, _dataObjNumber.DataObjNumber);

            // Chunk Header with variable Data Size
            byte[] GpChunkHeader = { 0x80, 0x0C, 0x01, 0x00, 0x00, 0x00, 0x08, 0x1C, 0x02, 0x00, 0x00, 0x1D, 0x02, 0x00, 0x00 };

            // Data Header with variable Start Offset and Data Size
            GpChunkHeader[9] = _obsariaSmartCard.SecondByte(slice.SliceOffset);
            GpChunkHeader[10] = _obsariaSmartCard.LowByte(slice.SliceOffset);
            GpChunkHeader[13] = _obsariaSmartCard.SecondByte(slice.Length);
            GpChunkHeader[14] = _obsariaSmartCard.LowByte(slice.Length);

            // Bytes 5 and 6 stay fixed at 0x00 0x08, which counts the 8 header bytes after index
            // 6, because no data follows this command.
            _obsariaSmartCard.BlockWrite(GpChunkHeader, 200);

            ScReturn sw = _obsariaSmartCard.A70BlockReadMoreData(200);
            // A failed read stops the check before any comparison is made.
            if (sw.Sw1 != 0x90 || sw.Sw2 != 0x00)
                throw new ViperException(ErrorCodes.InvalidArg,
                                         String.Format(" Failed to Read EEPROM - Status: {0:X2}-{1:X2} ", sw.Sw1, sw.Sw2));

            if (_parms.IsDebug)
                _obsariaSmartCard.WriteBufferToLogFile("Read Data: ", sw.RetData);

            // SequenceEqual needs equal length as well as equal content. A response that is longer
            // or shorter than slice.Length fails even if its leading bytes match. On a mismatch,
            // both buffers are logged before VerifyFail is thrown.
            byte[] tempVerifyBuf = new byte[slice.Length];
            Array.Copy(slice.Data, 0, tempVerifyBuf, 0, slice.Length);
            if (!(Enumerable.SequenceEqual(tempVerifyBuf, sw.RetData)))
            {
                _obsariaSmartCard.WriteBufferToLogFile(String.Format(" **** Dut {0}: Device Data: ", _parms.DutId), sw.RetData);
                _obsariaSmartCard.WriteBufferToLogFile(String.Format(" **** Dut {0}: Exp.   Data: ", _parms.DutId), tempVerifyBuf);
                throw new ViperException(ErrorCodes.VerifyFail, " Data in EEPROM does not match the expected value. ");
            }

            Logger.Info(" **** Dut {0}: EEPROM at offset 0x{1:X} of size 0x{2:X}- Comparison passed ", _parms.DutId, slice.SliceOffset, slice.Length);
        }

        public void EndWrite(IMultiSlice dataSlice)
        { }

        public void BeginRange(IMemoryRegion region, long startSliceIndex)
        {
            return;
        }

        public void EndRange(int[] rangeCrc)
        { }

        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }
        #region IConsumeData

        public bool Optional
        {
            get { return true; }
        }

        public string Name
        {
            get { return "Verify"; }
        }

        public bool ModifiesDevice
        {
            // Reports no device change because it sends only the read command.
            get { return false; }
        }

        private bool _enabled = true;
        public bool Enabled
        {
            get { return _enabled; }
            set { _enabled = value; }
        }

        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public String Get(String msg)
        {
            return null;
        }

        public String Put(String cmd)
        {
            return null;
        }

        #endregion
    }

    /// <summary>
    /// Fills each slice buffer with bytes read from the chip at the slice's offset.
    /// </summary>
    [Serializable]
    public class ObsariaA70DataObjectReadOperation : IOperation, ISliceOperation, IProduceData, ISliceOperationV3, IProduceDataV3
    {
        private A7000Parameters _parms;
        private IAlgoI2CApi _api;
        private ObsariaA70DataObjectOperation _dataObjNumber;
        private ObsariaA7Data _i2Ca70Data;
        private ObsariaA70SmartCard _obsariaSmartCard;

        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        public long SliceSize
        {
            get { return 1; }
        }

        public ObsariaA70DataObjectReadOperation(IAlgoI2CApi api,
                                             A7000Parameters parameters,
                                             ObsariaA7Data i2Ca70Data,
                                             ObsariaA70SmartCard obsariaSmartCard,
                                             ObsariaA70DataObjectOperation dataObjNumber)
        {
            _api = api;
            _parms = parameters;
            _i2Ca70Data = i2Ca70Data;
            _obsariaSmartCard = obsariaSmartCard;
            _dataObjNumber = dataObjNumber;
        }

        /// <summary>
        /// Builds the same header as the verify operation. The requested length here comes from
        /// NumberOfSlices, which is also the number of bytes copied into dataSlice.Data.
        /// </summary>
        public void Read(IMultiSlice dataSlice)
        {
            System.Console.WriteLine("   DUT{0} - Read Operation - Size:0x{1:X}, Offset:0x{2:X} - BufferSize:0x{3:X} ",
                                     _parms.DutId, dataSlice.NumberOfSlices, dataSlice.SliceOffset, dataSlice.Data.Length);

            // Header is always 15 Bytes
            byte[] GpChunkHeader = { 0x80, 0x0C, 0x01, 0x00, 0x00, 0x00, 0x08, 0x1C, 0x02, 0x00, 0x00, 0x1D, 0x02, 0x00, 0x00 };

            // Start Offset will be configured
            GpChunkHeader[9] = _obsariaSmartCard.SecondByte(dataSlice.SliceOffset);
            GpChunkHeader[10] = _obsariaSmartCard.LowByte(dataSlice.SliceOffset);
            GpChunkHeader[13] = _obsariaSmartCard.SecondByte(dataSlice.NumberOfSlices);
            GpChunkHeader[14] = _obsariaSmartCard.LowByte(dataSlice.NumberOfSlices);
            // The command is logged on every read, not just in debug mode.
            _obsariaSmartCard.WriteBufferToLogFile(String.Format(" **** Dut {0}: Read GP CMD: ", _parms.DutId), GpChunkHeader);

            _obsariaSmartCard.BlockWrite(GpChunkHeader, 200);

            ScReturn sw = _obsariaSmartCard.A70BlockReadMoreData(200);
            Logger.Info(" **** Dut {0}: Read EEPROM Data - Tag:0x{1:X2}, Length:0x{2:X2} - SW1:0x{3:X2} - SW2:0x{4:X2}", _parms.DutId,
                                                                                                              sw.Tag, sw.Length, sw.Sw1, sw.Sw2);
            // A failing status throws InvalidInteger, and dataSlice.Data is left untouched.
            if (sw.Sw1 != 0x90 || sw.Sw2 != 0x00)
                throw new ViperException(ErrorCodes.InvalidInteger,
                                         String.Format(" Failed to Read EEPROM - Status: {0:X2}-{1:X2} ", sw.Sw1, sw.Sw2));

            if (_parms.IsDebug)
                _obsariaSmartCard.WriteBufferToLogFile("Read Data: ", sw.RetData);

            // Array.Copy throws if RetData holds fewer than NumberOfSlices bytes, or if
            // dataSlice.Data is too small to take them.
            Array.Copy(sw.RetData, 0, dataSlice.Data, 0, dataSlice.NumberOfSlices);
            Logger.Info(" **** EEPROM read done at offset 0x{0:X} of size 0x{1:X} ", dataSlice.SliceOffset, dataSlice.Data.Length);
        }

        public void BeginRange(IMemoryRegion region, long startSliceIndex)
        { return; }

        public void EndRange(int[] rangeCrc)
        { return; }

        #region IDriverOperation Members

        public bool Optional
        {
            get { return true; }
        }

        private bool _enabled = true;
        public bool Enabled
        {
            get { return _enabled; }
            set { _enabled = value; }
        }

        public string Name
        {
            get { return "Read"; }
        }

        public bool ModifiesDevice
        {
            get { return false; }
        }

        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

        #endregion

        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public String Get(String msg)
        {
            return null;
        }

        public String Put(String cmd)
        {
            return null;
        }
    }
}
