/*
 * Verifies a data-object region one slice at a time. For each slice, BeginWrite reads back the
 * same offset and length from the device and compares it byte for byte with the expected slice
 * data. On a mismatch it logs both buffers and throws. EndWrite and the range callbacks are empty,
 * so every slice is checked on its own with no state carried between calls. The operation reports
 * itself as optional and as not modifying the device.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using AlgoFoundation;
using AlgoI2CPhy;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;
using AlgoObsariaA7;

namespace AlgoObsariaA70
{
	[Serializable]
	public class ObsariaA70DataObjectVerifyOperation : IConsumeDataV3
	{
		private A7000Parameters _parms;
		private IAlgoI2CApi _api;
		private ObsariaA70DataObjectOperation _dataObjNumber;
		private ObsariaA70Data _i2Ca70Data;
		private ObsariaA70SmartCard _obsariaSmartCard;
		protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
		/// <summary>
		/// Unlike the chip and ECC operations, Enabled here really stores what is assigned to it.
		/// </summary>
		private bool _enabled = true;

		public ObsariaA70DataObjectVerifyOperation(IAlgoI2CApi api, A7000Parameters parameters, ObsariaA70Data i2Ca70Data, ObsariaA70SmartCard obsariaSmartCard, 
			ObsariaA70DataObjectOperation dataObjNumber)
		{
			_parms = parameters;
			_api = api;
			_i2Ca70Data = i2Ca70Data;
			_obsariaSmartCard = obsariaSmartCard;
			_dataObjNumber = dataObjNumber;
		}

		/// <summary>
		/// With a slice size of 1, BeginWrite uses slice.SliceOffset and slice.Length directly as
		/// the offset and count placed in the read command.
		/// </summary>
		public long SliceSize
		{
			get { return 1L; }
		}

		public void BeginWrite(IMultiSlice slice)
		{
			Console.WriteLine(
				"   DUT{0} - Verify Operation at Obj {4} - BeginWrite: Size:0x{1:X4}, Offset:0x{2:X4} - BufferSize:0x{3:X4} ",
				_parms.DutId, slice.NumberOfSlices, slice.SliceOffset, slice.Data.Length, _dataObjNumber.DataObjNumber);

			// The zero placeholders at indices 9-10 receive the offset and those at 13-14 receive
			// the length. Each value is split into two bytes by SecondByte and LowByte.
			byte[] cmd = { 0x80, 0x0C, 0x01, 0x00, 0x00, 0x00, 0x08, 0x1C, 0x02, 0x00, 0x00, 0x1D, 0x02, 0x00, 0x00 };
			cmd[9] = _obsariaSmartCard.SecondByte(slice.SliceOffset);
			cmd[10] = _obsariaSmartCard.LowByte(slice.SliceOffset);
			cmd[13] = _obsariaSmartCard.SecondByte(slice.Length);
			cmd[14] = _obsariaSmartCard.LowByte(slice.Length);
			_obsariaSmartCard.BlockWrite(cmd, 200);
			var sc = _obsariaSmartCard.A70BlockReadMoreData(200);
			// A read that does not return 90 00 aborts before any comparison, under a readback
			// error code.
			if (sc.Sw1 != 0x90 || sc.Sw2 != 0x00)
				throw new ViperException(ErrorCodes.PRODUCT_PROG_READBACK_PROGRAM,
					string.Format(" Failed to Read EEPROM - Status: {0:X2}-{1:X2} ", sc.Sw1, sc.Sw2));

			if (_parms.IsDebug) _obsariaSmartCard.WriteBufferToLogFile("Read Data: ", sc.RetData);

			// Only slice.Length bytes are copied, because slice.Data can be larger than the slice,
			// as the separately logged BufferSize shows.
			byte[] data = new byte[slice.Length];
			Array.Copy(slice.Data, 0, data, 0, slice.Length);
			// SequenceEqual also requires the lengths to match, so a read that returns fewer or
			// more bytes fails here as well.
			if (!data.SequenceEqual(sc.RetData))
			{
				// The device and expected buffers are logged even when debug is off, so a mismatch
				// can be diagnosed.
				_obsariaSmartCard.WriteBufferToLogFile(string.Format(" **** Dut {0}: Device Data: ", _parms.DutId),
					sc.RetData);
				_obsariaSmartCard.WriteBufferToLogFile(string.Format(" **** Dut {0}: Exp.   Data: ", _parms.DutId), data);
				throw new ViperException(ErrorCodes.PRODUCT_CHID_L2_AUTH_FAILED,
					" Data in EEPROM does not match the expected value. ");
			}
			Logger.Info(" **** Dut {0}: EEPROM at offset 0x{1:X} of size 0x{2:X}- Comparison passed ", _parms.DutId, slice.SliceOffset, slice.Length);
		}

		/// <summary>
		/// The empty callbacks mean nothing is buffered or finalized around the per-slice checks.
		/// </summary>
		public void EndWrite(IMultiSlice slice)
		{ 
		}

		public void BeginRange(IMemoryRegion region, long startSliceIndex)
		{
		}

		public void EndRange(int [] rangeCrc)
		{
		}

		public void EndRange()
		{
		}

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
			set { _enabled = value; }
		}

		public string Name
		{
			get { return "Verify"; }
		}

		public bool ModifiesDevice
		{
			get { return false; }
		}

		/// <summary>
		/// Test is virtual but returns false here, like Validate.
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
			return null;
		}
	}
}
