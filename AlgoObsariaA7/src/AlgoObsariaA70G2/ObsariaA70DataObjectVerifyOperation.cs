/*
 * Checks that device memory already holds the data a caller supplies, without writing anything.
 * BeginWrite sends the same read command the read operation uses, for the slice's offset and
 * length. It then compares the reply byte for byte with the start of the slice buffer. A bad
 * status or a mismatch raises a ViperException; on a mismatch both buffers are logged first.
 * EndWrite and the range hooks are empty, so each slice is checked entirely inside BeginWrite.
 */
using AlgoFoundation;
using AlgoObsariaA7;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using ViperExceptions;
using AlgoI2CPhy;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
namespace AlgoObsariaA70G2
{
	[Serializable]
	public class ObsariaA70DataObjectVerifyOperation : IConsumeData, ISliceOperation, IOperation, ISliceOperationV3, IConsumeDataV3
	{
		private A7000Parameters _parms;
		private IAlgoI2CApi _api;
		private ObsariaA70DataObjectOperationG2 _dataObjNumber;
		private ObsariaA70Data _i2Ca70Data;
		private ObsariaA70SmartCard _obsariaSmartCard;
		public long SliceSize
		{
			get
			{
				return 1L;
			}
		}
		public void BeginWrite(IMultiSlice slice)
		{

            // The data object number from the shared operation object appears only in this console
            // line.
            Console.WriteLine("   DUT{0} - Verify Operation at Obj {4} - BeginWrite: Size:0x{1:X4}, Offset:0x{2:X4} - BufferSize:0x{3:X4} "
                , this._parms.DutId, slice.NumberOfSlices, slice.SliceOffset, slice.Data.Length, this._dataObjNumber.DataObjNumber);
			byte[] readCommand = new byte[]
			{
				128,
				12,
				1,
				0,
				0,
				0,
				8,
				28,
				2,
				0,
				0,
				29,
				2,
				0,
				0
			};
			readCommand[9] = this._obsariaSmartCard.SecondByte(slice.SliceOffset);
			readCommand[10] = this._obsariaSmartCard.LowByte(slice.SliceOffset);
			// The length field comes from slice.Length. The same value sizes the expected buffer
			// below, so the request and the comparison cover the same count.
			readCommand[13] = this._obsariaSmartCard.SecondByte(slice.Length);
			readCommand[14] = this._obsariaSmartCard.LowByte(slice.Length);
			this._obsariaSmartCard.BlockWrite(readCommand, 200u);
			ScReturn scReturn = this._obsariaSmartCard.A70BlockReadMoreData(200u);
			// A bad status aborts before any comparison, so a device that cannot be read never
			// reaches the mismatch branch.
			if (scReturn.Sw1 != 144 || scReturn.Sw2 != 0)
			{
				throw new ViperException(ErrorCodes.DataWriteFailed, string.Format(" Failed to Read EEPROM - Status: {0:X2}-{1:X2} ", scReturn.Sw1, scReturn.Sw2));
			}
			if (this._parms.IsDebug)
			{
				this._obsariaSmartCard.WriteBufferToLogFile("Read Data: ", scReturn.RetData);
			}
			// Only the first slice.Length bytes of slice.Data are compared, so extra room in a
			// larger buffer does not affect the check.
			byte[] expectedData = new byte[slice.Length];
			Array.Copy(slice.Data, 0L, expectedData, 0L, slice.Length);
			// SequenceEqual also compares lengths. A reply longer or shorter than slice.Length
			// fails even when the shared bytes agree; for example, 4 expected bytes against a
			// 5-byte reply throws DataVerifyFailed.
			if (!expectedData.SequenceEqual(scReturn.RetData))
			{
				// Both buffers are written to the log before the throw, because the exception
				// message carries no data.
				this._obsariaSmartCard.WriteBufferToLogFile(string.Format(" **** Dut {0}: Device Data: ", this._parms.DutId), scReturn.RetData);
				this._obsariaSmartCard.WriteBufferToLogFile(string.Format(" **** Dut {0}: Exp.   Data: ", this._parms.DutId), expectedData);
				throw new ViperException(ErrorCodes.DataVerifyFailed, " Data in EEPROM does not match the expected value. ");
			}
			ObsariaA70DataObjectVerifyOperation.Logger.Info(" **** Dut {0}: EEPROM at offset 0x{0:X} of size 0x{1:X}- Comparison passed ", new object[]
			{
				slice.SliceOffset,
				slice.Length
			});
		}
		public void EndWrite(IMultiSlice slice)
		{
		}
		public void BeginRange(IMemoryRegion region, long startSliceIndex)
		{
		}
		public void EndRange(int[] rangeCrc)
		{
		}
		public void EndRange()
		{
			throw new NotImplementedException();
		}
		public bool Validate(Collection<DriverValidationError> errors)
		{
			return false;
		}
		public bool Optional
		{
			get
			{
				return true;
			}
		}
		public bool Enabled
		{
			get
			{
				return this._enabled;
			}
			set
			{
				this._enabled = value;
			}
		}
		public string Name
		{
			get
			{
				return "Verify";
			}
		}
		public bool ModifiesDevice
		{
			get
			{
				return false;
			}
		}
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
			return null;
		}

        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        private bool _enabled = true;

		/// <summary>
		/// The constructor only stores its arguments. dataObjNumber must be non-null because
		/// BeginWrite reads its DataObjNumber on every call.
		/// </summary>
		public ObsariaA70DataObjectVerifyOperation(IAlgoI2CApi api, A7000Parameters parameters, ObsariaA70Data i2Ca70Data, ObsariaA70SmartCard obsariaSmartCard, ObsariaA70DataObjectOperationG2 dataObjNumber)
		{
			this._parms = parameters;
			this._api = api;
			this._i2Ca70Data = i2Ca70Data;
			this._obsariaSmartCard = obsariaSmartCard;
			this._dataObjNumber = dataObjNumber;
		}
	}
}
