/*
 * Reads a range of device memory over the smart-card block link and copies it into the caller's
 * slice buffer. Read builds a fixed command and writes the slice offset and slice count into it.
 * It sends the command with BlockWrite and collects the reply through A70BlockReadMoreData. A
 * status other than 144 then 0 raises a ViperException; otherwise the returned bytes are copied
 * into the slice. The range hooks do nothing, so all the work happens per call to Read.
 */
using AlgoFoundation;
using AlgoObsariaA7;
using System;
using System.Collections.ObjectModel;
using ViperExceptions;
using AlgoI2CPhy;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;

namespace AlgoObsariaA70G2
{
	[Serializable]
	public class ObsariaA70DataObjectReadOperation : IProduceData, ISliceOperation, IOperation, ISliceOperationV3, IProduceDataV3
	{
		private A7000Parameters _parms;
		private IAlgoI2CApi _api;
		private ObsariaA70DataObjectOperationG2 _dataObjNumber;
		private ObsariaA70Data _i2Ca70Data;
		private ObsariaA70SmartCard _obsariaSmartCard;
		public void EndRange()
		{
			throw new NotImplementedException();
		}
		/// <summary>
		/// With a slice size of 1, NumberOfSlices serves directly as the length field of the
		/// command and as the element count of the copy into the slice.
		/// </summary>
		public long SliceSize
		{
			get
			{
				return 1L;
			}
		}
		public void Read(IMultiSlice dataSlice)
		{
			Console.WriteLine("   DUT{0} - Read Operation - Size:0x{1:X}, Offset:0x{2:X} - BufferSize:0x{3:X} ", this._parms.DutId, dataSlice.NumberOfSlices, dataSlice.SliceOffset, dataSlice.Data.Length);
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
			// Indexes 9–10 take the offset and indexes 13–14 take the count, each split into two
			// bytes by the smart-card helper. The other bytes of the command are the same on every
			// call.
			readCommand[9] = this._obsariaSmartCard.SecondByte(dataSlice.SliceOffset);
			readCommand[10] = this._obsariaSmartCard.LowByte(dataSlice.SliceOffset);
			readCommand[13] = this._obsariaSmartCard.SecondByte(dataSlice.NumberOfSlices);
			readCommand[14] = this._obsariaSmartCard.LowByte(dataSlice.NumberOfSlices);
			this._obsariaSmartCard.WriteBufferToLogFile(string.Format(" **** Dut {0}: Read GP CMD: ", this._parms.DutId), readCommand);
			this._obsariaSmartCard.BlockWrite(readCommand, 200u);
			// The reply is collected only after BlockWrite returns. RetData of this ScReturn is
			// the data copied into the slice below.
			ScReturn scReturn = this._obsariaSmartCard.A70BlockReadMoreData(200u);
			ObsariaA70DataObjectReadOperation.Logger.Info(" **** Dut {0}: Read EEPROM Data - Tag:0x{1:X2}, Length:0x{2:X2} - SW1:0x{3:X2} - SW2:0x{4:X2}", new object[]
			{
				this._parms.DutId,
				scReturn.Tag,
				scReturn.Length,
				scReturn.Sw1,
				scReturn.Sw2
			});
			// A bad status aborts before anything is copied, so on failure the slice buffer keeps
			// whatever it held before.
			if (scReturn.Sw1 != 144 || scReturn.Sw2 != 0)
			{
				throw new ViperException(ErrorCodes.DataReadFailed, string.Format(" Failed to Read EEPROM - Status: {0:X2}-{1:X2} ", scReturn.Sw1, scReturn.Sw2));
			}
			if (this._parms.IsDebug)
			{
				this._obsariaSmartCard.WriteBufferToLogFile("Read Data: ", scReturn.RetData);
			}
			// Copies NumberOfSlices bytes from the start of RetData to the start of
			// dataSlice.Data. If either array is shorter than that count, Array.Copy throws an
			// ArgumentException instead of copying part of the data.
			Array.Copy(scReturn.RetData, 0L, dataSlice.Data, 0L, dataSlice.NumberOfSlices);
			ObsariaA70DataObjectReadOperation.Logger.Info(" **** EEPROM read done at offset 0x{0:X} of size 0x{1:X} ", new object[]
			{
				dataSlice.SliceOffset,
				dataSlice.Data.Length
			});
		}
		public void BeginRange(IMemoryRegion region, long startSliceIndex)
		{
		}
		public void EndRange(int[] rangeCrc)
		{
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
				return "Read";
			}
		}
		public bool ModifiesDevice
		{
			get
			{
				return false;
			}
		}
		public bool Validate(Collection<DriverValidationError> errors)
		{
			return false;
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
		/// The collaborators are stored without checks. A null parameters or smart-card object
		/// shows up only as a NullReferenceException once Read runs.
		/// </summary>
		public ObsariaA70DataObjectReadOperation(IAlgoI2CApi api, A7000Parameters parameters, ObsariaA70Data i2Ca70Data, ObsariaA70SmartCard obsariaSmartCard, ObsariaA70DataObjectOperationG2 dataObjNumber)
		{
			this._api = api;
			this._parms = parameters;
			this._i2Ca70Data = i2Ca70Data;
			this._obsariaSmartCard = obsariaSmartCard;
			this._dataObjNumber = dataObjNumber;
		}
	}
}
