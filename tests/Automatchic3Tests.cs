/*
 * Drives Automatchic3 against scripted replies, each headed by the hex command it answers. Open
 * puts the device list first, opens the port and asserts the connection; each test then calls
 * driver methods and checks the decoded results, and a call that sends other bytes finds no reply
 * and fails. Replies.Use replaces the script mid-test to start a second scenario.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using BRAMENEX.LANTALIA.InstrumentDriver;
using BRAMENEX.LANTALIA.Standards;
using Xunit;

namespace Tests
{
	public class Automatchic3Tests
	{
		private static Automatchic3 Open(params string[] replies)
		{
			// The device list comes first so that OpenPort finds the instrument before the test's
			// own commands are answered.
			Replies.Use(new[] { Replies.List }.Concat(replies).ToArray());
			var am3 = new Automatchic3();
			am3.OpenPort();
			Assert.True(am3.Connected);
			return am3;
		}

		[Fact]
		public void ListsOnlyAm3AndOpensAndClosesTheFirst()
		{
			var am3 = Open();
			var list = Automatchic3.ListInstruments();
			Assert.Single(list);
			Assert.Equal(1035400, list[0].SerialNR);
			Assert.Equal("1.20", list[0].FirmwareVersion);
			Assert.Equal(1035400, am3.SerialNR);
			am3.Dispose();
			Assert.False(am3.Connected);

			// 999 matches no listed serial, so Open leaves this instance unconnected rather than
			// throwing.
			var other = new Automatchic3();
			other.Open(999);
			Assert.False(other.Connected);
		}

		[Fact]
		public void ReadsInstrumentState()
		{
			var am3 = Open(
				@"0000 ""AM 3""\t1035400\t""Automatchic 3""\t2\t0\t""1.20""",
				@"1101 34\t53\t20\t7\t19\t18\t38",
				@"1a00 ""13.12.26 14:35:22""",
				"0100 1.20 2.01",
				@"0c00 1\t0\t1",
				"2500 1",
				@"0300 1\t0",
				@"f700 0\t0\t0\t0\t1\t0\t0",
				"ff28 049",
				"0701 23.5",
				"d600 " + Replies.Values(48, 1, 1));
			Assert.Equal("1.20", am3.GetInstrumentInfo().FirmwareVersion);
			// The reply's day.month.year text with a two-digit year reads as 13 December 2026.
			Assert.Equal(new DateTime(2026, 12, 13, 14, 35, 22), am3.GetCurrentDateTime());
			Assert.Equal("13.12.26 14:35:22", am3.GetCurrentDateTimeString());
			Assert.Equal("1.20 2.01", am3.VersionInfo());
			Assert.Equal(new byte[] { 1, 0, 1 }, am3.UnitFlags());
			Assert.True(am3.PinCheck());
			Assert.True(am3.GetCalibrationStatusBlack());
			Assert.False(am3.GetCalibrationStatusWhite());
			// An uncalibrated unit's zero fields are raised to the smallest valid date.
			Assert.Equal(new DateTime(2000, 1, 1), am3.GetColorCalibrationDate());
			Assert.Equal("049", am3.GetCurrentLNGCodeString());
			Assert.Equal(23.5, am3.GetTemperatureSurface());
			var voltages = am3.GetVoltages();
			// The 48 values of d600 split into three rows of 16, so row 1 starts with the 17th
			// value and row 2 ends with the 48th.
			Assert.Equal(17, voltages[1][0]);
			Assert.Equal(48, voltages[2][15]);
		}

		[Fact]
		public void ChangesSettings()
		{
			// Only the exact command bytes have replies, so a wrong byte throws InvalidCommand.
			var am3 = Open("1300 ", "02000a ", "240001 ", @"ff27010000 OK", "31 ");
			am3.Reset();
			am3.SetSwitchOffTime(99);
			am3.PinControl(true);
			Assert.Equal("OK", am3.SetCurrentLNGCodeString());
			am3.MeasureTemperatureSurface();
		}

		[Fact]
		public void CalibratesBlackThenWhiteAfterTheDialogs()
		{
			var am3 = Open("e300 ", "e400 ");
			var captions = Replies.AnswerDialogs(DialogResult.OK, am3.Calibrate);
			Assert.Equal(2, captions.Length);

			Replies.Use(Replies.List, "e300 ");
			// Cancel at the first dialog sends nothing.
			Assert.Single(Replies.AnswerDialogs(DialogResult.Cancel, am3.Calibrate));
		}

		[Fact]
		public void MeasuresAndReadsSpectrumOf16Or31Values()
		{
			var am3 = Open("ca00 ", "e100 0", "f500 " + Replies.Values(48, 1, 1));
			am3.Measure();
			var spectrum = am3.GetReflectionSpectrum();
			var geometries = spectrum.Geometries.ToArray();
			// The 48 values divide into three geometries of 16, the Default20nm count, and each
			// reading is scaled by one hundredth, so 17 becomes 0.17.
			Assert.Equal(3, geometries.Length);
			Assert.Equal(0.17, geometries[1].ReflectionValues[TRange.Default20nm][0], 6);
			Assert.Equal(0.48, geometries[2].ReflectionValues[TRange.Default20nm][15], 6);

			Replies.Use(Replies.List, "f500 " + Replies.Values(93, 1, 1));
			// 93 values make three 31-value Default10nm geometries, so the last one begins with
			// the 63rd value, 0.63.
			var fine = am3.GetReflectionSpectrum().Geometries.Last().ReflectionValues[TRange.Default10nm];
			Assert.Equal(31, fine.Length);
			Assert.Equal(0.63, fine[0], 6);
		}

		[Fact]
		public void MeasurementErrorIsDecoded()
		{
			var am3 = Open("ca00 ", "e100 34");
			var error = Assert.Throws<IOException>(() => am3.Measure());
			// Reading error 34 is 32 + 2: flag 2 gives the motor defect and flag 32 the low unit
			// temperature, joined by " - ".
			Assert.Equal("Error: Motor defect - Unit temperature too low", error.Message);
		}

		[Fact]
		public void Worklist()
		{
			var am3 = Open("0015 3", "01150201 item 258", "0e15 ");
			Assert.Equal(3, am3.GetWorklistItemCount());
			// Only the item index encoded in the scripted command bytes has a reply, so any other
			// index would throw.
			Assert.Equal("item 258", am3.GetWorklistItem(258));
			am3.DeleteWorklistItems();
		}

		[Fact]
		public void DeviceErrorsAndMissingRepliesThrow()
		{
			// A reply starting with ! carries a device error code whose high word 3 decodes as
			// InvalidParameter, as ErrorDescriptionTests also shows.
			var am3 = Open("0100 !00030000", "ff28 ");
			Assert.Contains("InvalidParameter", Assert.Throws<LorvenexMacInstrumentException>(() => am3.VersionInfo()).Message);
			// Reset has no scripted reply at all, which gives InvalidCommand, while the empty ff28
			// reply gives No reply.
			Assert.Contains("InvalidCommand", Assert.Throws<LorvenexMacInstrumentException>(() => am3.Reset()).Message);
			Assert.Contains("No reply", Assert.Throws<LorvenexMacInstrumentException>(() => am3.GetCurrentLNGCodeString()).Message);

			Replies.Use("list ");
			Assert.Contains("No reply", Assert.Throws<LorvenexMacInstrumentException>(() => Automatchic3.ListInstruments()).Message);
			// With an empty script even the device list is missing, and ListInstruments reports
			// that as NoUnit rather than No reply.
			Replies.Use();
			Assert.Contains("NoUnit", Assert.Throws<LorvenexMacInstrumentException>(() => Automatchic3.ListInstruments()).Message);
		}
	}
}
