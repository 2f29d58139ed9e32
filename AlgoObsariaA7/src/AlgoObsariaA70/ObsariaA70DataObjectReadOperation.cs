using System;
using System.Collections.ObjectModel;
using System.Xml.Serialization;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using AlgoI2CPhy;
using AlgoFoundation;
using AlgoObsariaA7;
using ViperExceptions;

namespace AlgoObsariaA70
{
    /// <summary>
    /// Read operation for a range of the chip's memory. One slice is one byte, so the slice count
    /// is the byte count.
    /// </summary>
    [Serializable]
    public class ObsariaA70DataObjectReadOperation : IProduceDataV3
    {
        private A7000Parameters _parms;
        private IAlgoI2CApi _api;
        private ObsariaA70DataObjectOperation _dataObjNumber;
        private ObsariaA70Data _i2Ca70Data;
        private ObsariaA70SmartCard _obsariaSmartCard;

        /// <summary>
        /// Returns smallest slice size available.
        /// </summary>
        public long SliceSize { get { return 1; } }


        public ObsariaA70DataObjectReadOperation(IAlgoI2CApi api, A7000Parameters parameters, ObsariaA70Data i2Ca70Data, ObsariaA70SmartCard obsariaSmartCard, ObsariaA70DataObjectOperation dataObjNumber)
        {
            _api = api;
            _parms = parameters;
            _i2Ca70Data = i2Ca70Data;
            _obsariaSmartCard = obsariaSmartCard;
            _dataObjNumber = dataObjNumber;
        }

        public void Read(IMultiSlice dataSlice)
        {
            Console.WriteLine("   DUT{0} - Read Operation - Size:0x{1:X}, Offset:0x{2:X} - BufferSize:0x{3:X} ",
                _parms.DutId, dataSlice.NumberOfSlices, dataSlice.SliceOffset, dataSlice.Data.Length);

            // Command template sent to the chip. Bytes 9-10 carry the start offset and bytes 13-14
            // carry the length, each in high-then-low order. The other bytes are sent unchanged.
            byte[] cmsdAPDU =
            {
                0x80, 0x0C, 0x01, 0x00, 0x00, 0x00, 0x08, 0x1C, 0x02, 0x00, 0x00, 0x1D, 0x02, 0x00, 0x00
            };
            // Only the low two bytes of the offset and of the slice count are sent. A range that
            // reaches past 0xFFFF would be cut short with no error. For example, an offset of
            // 0x0123 puts 0x01 in byte 9 and 0x23 in byte 10.
            cmsdAPDU[9] = _obsariaSmartCard.SecondByte(dataSlice.SliceOffset);
            cmsdAPDU[10] = _obsariaSmartCard.LowByte(dataSlice.SliceOffset);
            cmsdAPDU[13] = _obsariaSmartCard.SecondByte(dataSlice.NumberOfSlices);
            cmsdAPDU[14] = _obsariaSmartCard.LowByte(dataSlice.NumberOfSlices);
            _obsariaSmartCard.WriteBufferToLogFile(string.Format(" **** Dut {0}: Read GP CMD: ", _parms.DutId), cmsdAPDU);
            // The command has to be written before the response is read. The same 200 value is
            // passed to both calls.
            _obsariaSmartCard.BlockWrite(cmsdAPDU, 200);

            // Read
            ScReturn scR = _obsariaSmartCard.A70BlockReadMoreData(200);
            Logger.Info(" **** Dut {0}: Read EEPROM Data - Tag:0x{1:X2}, Length:0x{2:X2} - SW1:0x{3:X2} - SW2:0x{4:X2}",
                _parms.DutId, scR.Tag, scR.Length, scR.Sw1, scR.Sw2);
            // Only status 90-00 counts as success. Any other status word throws before any data is
            // copied into the slice.
            if (scR.Sw1 != 0x90 || scR.Sw2 != 0x00)
            {
                // failed to read block
                throw new ViperException(ErrorCodes.A7000AlgoReadFailed,
                    string.Format(" Failed to Read EEPROM - Status: {0:X2}-{1:X2} ", scR.Sw1, scR.Sw2));
            }

            if (_parms.IsDebug)
                _obsariaSmartCard.WriteBufferToLogFile("Read Data: ", scR.RetData);
            // Copies NumberOfSlices bytes. This needs RetData and dataSlice.Data each to hold at
            // least that many bytes, otherwise Array.Copy throws.
            Array.Copy(scR.RetData, 0, dataSlice.Data, 0, dataSlice.NumberOfSlices);
            Logger.Info(" **** EEPROM read done at offset 0x{0:X} of size 0x{1:X} ", dataSlice.SliceOffset,
                dataSlice.Data.Length);
        }

        ///<summary>
        /// Called before a data slice is read. This tells the plant where to start reading.
        /// </summary>
        /// <param name="region">the current memory region</param>
        /// <param name="startSliceIndex">the smallest slice (typically one page) index for when the set/get should be done</param>
        public void BeginRange(IMemoryRegion region, long startSliceIndex)
        {
        }

        /// <summary>
        /// Called after all data has been read.
        /// </summary>
        /// <param name="rangeCrc">if the plant fills in rangeCrc, then this CRC will be stored in the configurations memory footer.</param>
        public void EndRange(Int32[] rangeCrc)
        {
        }

        /// <summary>
        /// Gets a flag indicating whether or not an operation should be included in an ExecutionPlan.
        /// </summary>
        public bool Optional { get { return true; } }

        /// <summary>
        /// Kept in a field so an execution plan can switch this optional operation off.
        /// </summary>
        private bool _enabled = true;

        /// <summary>
        /// Gets/Sets a flag indicating whether or not an operation is enabled; meaning it will be included in an ExecutionPlan.
        /// </summary>
        public bool Enabled
        {
            get { return _enabled; }
            set { _enabled = value; }
        }

        /// <summary>
        /// Get the name of the operation.
        /// </summary>
        public string Name { get { return "Read"; } }

        /// <summary>
        /// Indicates if the operation modifies the device.
        /// </summary>
        public bool ModifiesDevice { get { return false; } }

        /// <summary>
        /// Provides access to errors.
        /// </summary>
        /// <returns>true on error; otherwise false</returns>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            // Always reports that there are no validation errors.
            return false;
        }

        /// <summary>
        /// Provides self test for operation.
        /// </summary>
        /// <param name="errors">Provides access to errors</param>
        /// <returns>true if test passed; otherwise false.</returns>
        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            // Always reports that the self test failed.
            return false;
        }

        /// <summary>
        /// Communication method. Used for debug.
        /// </summary>
        /// <param name="msg">Message to request a device side operation.</param>
        /// <returns>Responding message</returns>
        public string Get(String msg)
        {
            return null;
        }

        /// <summary>
        /// Communication method. Used for debug.
        /// </summary>
        /// <param name="cmd">Debugger command to send to device.</param>
        /// <returns>Data from the device in text format.</returns>
        public string Put(string cmd)
        {
            return null;
        }

        /// <summary>
        /// Gets The class logger.
        /// </summary>
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
    }
}
