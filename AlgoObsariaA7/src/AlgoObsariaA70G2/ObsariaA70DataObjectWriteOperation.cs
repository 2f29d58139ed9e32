/*
 * Consumer that programs the data-object region. For each slice passed to BeginWrite it builds one
 * write command carrying the slice's offset and length, and sends the command and data in one
 * transfer. It fails with WriteFailed unless the device answers 90 00. The region object is read
 * only for the data object number printed on the console. The range and end hooks do nothing,
 * except the parameterless EndRange, which throws.
 */
using System;
using System.Collections.ObjectModel;
using AlgoFoundation;
using AlgoI2CPhy;
using AlgoObsariaA7;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;

namespace AlgoObsariaA70G2
{
    [Serializable]
    public class ObsariaA70DataObjectWriteOperation : IConsumeDataV3
    {
        #region Member Variables

        #region Private
        private A7000Parameters _parms;
        private IAlgoI2CApi _api;
        private readonly ObsariaA70Data _i2Ca70Data;
        private ObsariaA70SmartCard _obsariaSmartCard;
        private bool _enabled = true;
        /// <summary>
        /// Holds the region object; its DataObjNumber is read for the console message.
        /// </summary>
        private readonly ObsariaA70DataObjectOperationG2 _dataObjNumber;
        #endregion

        #region Protected
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        #endregion

        #endregion

        public ObsariaA70DataObjectWriteOperation(IAlgoI2CApi api, A7000Parameters parameters, ObsariaA70Data i2Ca70Data, ObsariaA70SmartCard obsariaSmartCard, ObsariaA70DataObjectOperationG2 dataObjNumber)
        {
            _parms = parameters;
            _api = api;
            _i2Ca70Data = i2Ca70Data;
            _obsariaSmartCard = obsariaSmartCard;
            _dataObjNumber = dataObjNumber;
        }

        /// <summary>
        /// One byte per slice, matching the slice size the driver gives the region.
        /// </summary>
        public long SliceSize
        {
            get { return 1; }
        }

        public void BeginWrite(IMultiSlice slice)
        {
            Console.WriteLine(
                "   DUT{0} - WriteOperation at Obj {5} - BeginWrite: Data-Slices{1}, Data-Length::0x{2:X} - Offset:0x{3:X} - BufferSize:0x{4:X} ",
                _parms.DutId, slice.NumberOfSlices, slice.Length, slice.SliceOffset, slice.Data.Length, _dataObjNumber.DataObjNumber);

            // Template with three two-byte fields patched below: the overall length in bytes 5-6,
            // the write offset in 9-10 and the data length in 13-14. The overall length adds 8 for
            // the eight bytes from 0x1C through the data-length pair, so a 256-byte slice puts 264
            // there and 256 in the data-length field.
            var apduGpWrite =
                new byte[]
                {
                    0x80, 0x07, 01, 00, 00,
                    0, 0, // Length MSB and LSB 
                    0x1C, 02,
                    00, 00,
                    0x11, 130,
                    00, 00
                };
            // Need to modify the length and the offset
            apduGpWrite[5] = _obsariaSmartCard.SecondByte(slice.Length + 8);
            apduGpWrite[6] = _obsariaSmartCard.LowByte(slice.Length + 8);
            apduGpWrite[9] = _obsariaSmartCard.SecondByte(slice.SliceOffset);
            apduGpWrite[10] = _obsariaSmartCard.LowByte(slice.SliceOffset);
            apduGpWrite[13] = _obsariaSmartCard.SecondByte(slice.Length);
            apduGpWrite[14] = _obsariaSmartCard.LowByte(slice.Length);

            if (_parms.IsDebug)
            {
                _obsariaSmartCard.WriteBufferToLogFile(string.Format(" **** Dut {0}: Write GP - CMD: ", _parms.DutId),
                    apduGpWrite);
            }
            if (_parms.IsDebug)
            {
                _obsariaSmartCard.WriteBufferToLogFile(string.Format(" **** Dut {0}: Write GP - DAT: ", _parms.DutId),
                    slice.Data);
            }
            // Only the first slice.Length bytes of slice.Data are sent, so a larger buffer is not
            // sent in full.
            _obsariaSmartCard.BlockWriteMoreData(apduGpWrite, slice.Data, (int)slice.Length, 200);
            var retValue = _obsariaSmartCard.A70BlockRead(200, false);
            // The status is checked below whether or not debug logging is on.
            if (_parms.IsDebug)
            {
                Logger.Info(
                    " **** Dut {0}: Get Ecc Public Key - Tag:0x{1:X2}, Length:0x{2:X2} - SW1:0x{3:X2} - SW2:0x{4:X2}",
                    _parms.DutId, retValue.Tag, retValue.Length, retValue.Sw1, retValue.Sw2);
            }
            // Any status other than 90 00 stops the write with WriteFailed and shows both status
            // bytes in hex.
            if (retValue.Sw1 != 0x90 || retValue.Sw2 != 0x00)
            {
                throw new ViperExceptions.ViperException(ErrorCodes.WriteFailed, (string.Format(" Failed to Write EEPROM - Status: {0:X2}-{1:X2} ", retValue.Sw1, retValue.Sw2)));
            }
        }

        /// <summary>
        /// No per-slice or per-range work is left here, since each BeginWrite sends its data and
        /// checks the status itself.
        /// </summary>
        public void EndWrite(IMultiSlice slice)
        {

        }

        public void BeginRange(IMemoryRegion region, long startSliceIndex)
        {

        }

        public void EndRange(int[] rangeCrc)
        {

        }

        /// <summary>
        /// Only the int[] overload is implemented; this one always throws.
        /// </summary>
        public void EndRange()
        {
            throw new NotSupportedException();
        }

        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

        /// <summary>
        /// Optional, and unlike the post-region steps it can be turned off through Enabled.
        /// </summary>
        public bool Optional
        {
            get { return true; }
        }

        public bool Enabled
        {
            get { return _enabled; }
            set { _enabled = value; }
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
        /// Test adds no errors and returns false; Get and Put return null.
        /// </summary>
        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public string Get(string msg)
        {
            return null;
        }

        public string Put(string cmd)
        {
            // in case a communication with the operations is needed
            return null;
        }
    }
}
