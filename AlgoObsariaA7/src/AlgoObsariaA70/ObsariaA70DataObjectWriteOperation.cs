/*
 * Programs a data-object region one slice at a time. For each slice, BeginWrite builds a write
 * command holding the slice's offset and length, and sends it together with the slice data through
 * BlockWriteMoreData. It then reads the response and throws on any status other than 90 00.
 * Nothing is read back here, because comparing against the device is left to
 * ObsariaA70DataObjectVerifyOperation. EndWrite and the range callbacks are empty, so each slice
 * is written independently.
 */
using System;
using System.Collections.ObjectModel;
using AlgoFoundation;
using AlgoI2CPhy;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;
using AlgoObsariaA7;

namespace AlgoObsariaA70
{
	[Serializable]
	public class ObsariaA70DataObjectWriteOperation : IConsumeDataV3
	{
		private A7000Parameters _parms;
		private IAlgoI2CApi _api;
		private readonly ObsariaA70Data _i2Ca70Data;
		private ObsariaA70SmartCard _obsariaSmartCard;
		private readonly ObsariaA70DataObjectOperation _dataObjNumber;
		protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
		private bool _enabled = true;

		public ObsariaA70DataObjectWriteOperation(IAlgoI2CApi api, A7000Parameters parameters, ObsariaA70Data i2Ca70Data,
			ObsariaA70SmartCard obsariaSmartCard, ObsariaA70DataObjectOperation dataObjNumber)
		{
			_parms = parameters;
			_api = api;
			_i2Ca70Data = i2Ca70Data;
			_obsariaSmartCard = obsariaSmartCard;
			_dataObjNumber = dataObjNumber;
		}

		public long SliceSize
		{
			get { return 1L; }
		}

		public void BeginWrite(IMultiSlice slice)
		{
			Console.WriteLine(
				"   DUT{0} - WriteOperation at Obj {5} - BeginWrite: Data-Slices{1}, Data-Length::0x{2:X} - Offset:0x{3:X} - BufferSize:0x{4:X} ",
				_parms.DutId, slice.NumberOfSlices, slice.Length, slice.SliceOffset, slice.Data.Length,
				_dataObjNumber.DataObjNumber);
			// Bytes 5-6 hold slice.Length + 8, where the 8 counts the fields from index 7 to 14
			// that come before the data. For example, 0x40 data bytes give 0x0048.
			byte[] cmd = { 0x80, 0x07, 0x01, 0x00, 0x00, 0x00, 0x00, 0x1C, 0x02, 0x00, 0x00, 0x11, 0x82, 0x00, 0x00 };
			cmd[5] = _obsariaSmartCard.SecondByte(slice.Length + 8);
			cmd[6] = _obsariaSmartCard.LowByte(slice.Length + 8);
			// Bytes 9-10 carry the offset and bytes 13-14 the data length, each split into two
			// bytes by SecondByte and LowByte.
			cmd[9] = _obsariaSmartCard.SecondByte(slice.SliceOffset);
			cmd[10] = _obsariaSmartCard.LowByte(slice.SliceOffset);
			cmd[13] = _obsariaSmartCard.SecondByte(slice.Length);
			cmd[14] = _obsariaSmartCard.LowByte(slice.Length);
			if (_parms.IsDebug) _obsariaSmartCard.WriteBufferToLogFile(string.Format(" **** Dut {0}: Write GP - CMD: ", _parms.DutId), cmd);
			// This logs the whole slice.Data buffer, which can be longer than the slice itself.
			if (_parms.IsDebug) _obsariaSmartCard.WriteBufferToLogFile(string.Format(" **** Dut {0}: Write GP - DAT: ", _parms.DutId), slice.Data);
			// slice.Length is passed separately from slice.Data because the buffer can hold more
			// than this slice.
			_obsariaSmartCard.BlockWriteMoreData(cmd, slice.Data, (int)slice.Length, 200);

			ScReturn sc = _obsariaSmartCard.A70BlockRead(200);
			if (_parms.IsDebug) Logger.Info(" **** Dut {0}: Get Ecc Public Key - Tag:0x{1:X2}, Length:0x{2:X2} - SW1:0x{3:X2} - SW2:0x{4:X2}", _parms.DutId, sc.Tag, sc.Length, sc.Sw1, sc.Sw2);
			// A failed status aborts the job, and any later slices are not written.
			if (sc.Sw1 != 0x90 || sc.Sw2 != 0x00)
				throw new ViperException(ErrorCodes.PRODUCT_PROG_READBACK_PROGRAM,
					string.Format(" Failed to Write EEPROM - Status: {0:X2}-{1:X2} ", sc.Sw1, sc.Sw2));
		}
		
		public void EndWrite(IMultiSlice slice)
		{ 
		}

		public void BeginRange(IMemoryRegion region, long startSliceIndex)
		{}

		public void EndRange(int [] rangeCrc)
		{}

		public void EndRange()
		{
		}

		/// <summary>
		/// Validate and Test return false, and Get and Put return null.
		/// </summary>
		public bool Validate(Collection<DriverValidationError> errors)
		{
			return false;
		}

		//IOperation Members 
		public bool Optional
		{
			get { return true; }
		}

		public bool Enabled
		{
			get { return _enabled; }
			set { _enabled = value;  }
		}

		public string Name
		{
			get { return "Program"; }
		}

		public bool ModifiesDevice
		{
			get { return true; }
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
	}
}
