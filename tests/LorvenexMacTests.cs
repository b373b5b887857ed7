/*
 * Exercises LorvenexMac through scripted command replies in the same way as the Automatchic3
 * tests, here also covering camera, texture and combined-spectrum commands. Several tests check
 * how the driver lays out multi-value replies, splitting flat value lists into rows per geometry
 * and writing tab-separated text exports. The last test round-trips the texture value types
 * through BinaryFormatter.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Windows.Forms;
using BRAMENEX.LANTALIA.InstrumentDriver;
using BRAMENEX.LANTALIA.Standards;
using Xunit;

namespace Tests
{
	public class LorvenexMacTests
	{
		private static LorvenexMac Open(params string[] replies)
		{
			// The reply script is static state shared with the other test classes, which is why
			// the assembly turns off test parallelization.
			Replies.Use(new[] { Replies.List }.Concat(replies).ToArray());
			var mac = new LorvenexMac();
			mac.OpenPort();
			Assert.True(mac.Connected);
			return mac;
		}

		[Fact]
		public void ListsOnlyLorvenexMacAndOpensAndClosesIt()
		{
			var mac = Open(@"0000 ""LORVENEX-mac""\t2045001\t""6835""\t5\t1\t""1.02""\t""3.05""\t""2.11""\t""A""\t""1.4""\t""2.0""");
			var list = LorvenexMac.ListInstruments();
			Assert.Single(list);
			Assert.Equal(2, list[0].UsbPort);
			mac.Close();
			Assert.False(mac.Connected);

			// After Close the same instance reopens by serial number against the device list that
			// Open scripted.
			mac.Open(2045001);
			Assert.True(mac.Connected);
			Assert.Equal(2045001, mac.SerialNR);
			mac.Dispose();
			Assert.False(mac.Connected);

			// A list holding only an AM 3 gives OpenPort no LorvenexMac, so the reused instance
			// stays disconnected.
			Replies.Use(@"list 1\t""AM 3""\t2\t0\t1035400\t1.20");
			mac.OpenPort();
			Assert.False(mac.Connected);
		}

		[Fact]
		public void ReadsInstrumentState()
		{
			var mac = Open(
				@"0000 ""LORVENEX-mac""\t2045001\t""6835""\t5\t1\t""1.02""\t""3.05""\t""2.11""\t""A""\t""1.4""\t""2.0""",
				@"1a00 ""13.12.26 14:35:22""",
				"0100 3.05",
				@"0c00 1\t0\t0",
				"2500 0",
				@"0300 1\t1\t0\t1",
				@"f700 34\t53\t20\t7\t19\t18\t38",
				@"7600 0\t0\t0\t7\t1\t2\t38",
				"0701 41.5",
				"0d00 30.25",
				"0001 12",
				"d600 " + Replies.Values(208, 0, 1),
				"e900 " + Replies.Values(26, 0.5, 1),
				@"6d00 1\t0");
			var info = mac.GetInstrumentInfo();
			Assert.Equal("6835", info.CatalogNr);
			Assert.Equal("2.0", info.OpticsVersion);
			Assert.Equal(new DateTime(2026, 12, 13, 14, 35, 22), mac.GetCurrentDateTime());
			Assert.Equal("3.05", mac.VersionInfo());
			Assert.Equal(new byte[] { 1, 0, 0 }, mac.UnitFlags());
			Assert.False(mac.PinCheck());
			Assert.True(mac.GetCalibrationStatusBlack());
			Assert.False(mac.GetCalibrationStatusWhite());
			Assert.True(mac.GetCalibrationStatusPins());
			// GetCalibrationStatusAll returns the four fields of the 0300 reply as booleans, in
			// reply order.
			Assert.Equal(new[] { true, true, false, true }, mac.GetCalibrationStatusAll());
			Assert.Equal(new DateTime(2026, 12, 13, 14, 35, 22), mac.GetColorCalibrationDate());
			Assert.Equal(new DateTime(2026, 2, 1), mac.GetCameraCalibrationDate());
			Assert.Equal(41.5, mac.GetTemperatureSurface());
			Assert.Equal(30.25, mac.GetTemperatureInstrument());
			Assert.Equal(12, mac.GetDaysCyanCheck());
			// The 208 values of d600 form eight rows of 26, so row 7, index 25 holds value 7 × 26
			// + 25 = 207.
			Assert.Equal(207, mac.GetVoltages()[7][25]);
			// The e900 series starts at 0.5 and rises by 1, so index 25 holds 25.5.
			Assert.Equal(25.5, mac.GetAnodeVoltages()[25]);
			Assert.Equal(new[] { 1.0, 0.0 }, mac.GetCameraFlags());
		}

		[Fact]
		public void Camera()
		{
			string file = Path.Combine(Path.GetTempPath(), "lorvenexmac-last.png");
			var mac = Open(
				"39010200 ", "3f0102f711 ",
				"39010001 ", "3f0100f801 ",
				"39010101 ", "3f0101f711 ",
				"39010301 ", "3f01032c01 ",
				"680001 250", "660000 3.5",
				"640002 ", "6a00 ", "7c00 0",
				"690003 " + Replies.Values(1024, 0, 1),
				"6f00 ABC", "6500 z",
				"670001 ",
				"8700 " + Replies.Values(20, 0, 0.5));
			mac.FixedExposure(LorvenexMac.CameraGeometry.A75, 5000);
			mac.ShortExposure(LorvenexMac.CameraGeometry.A15);
			mac.LongExposure(LorvenexMac.CameraGeometry.A45);
			mac.LimitExposure(LorvenexMac.CameraGeometry.Dif, 300);
			Assert.Equal(250, mac.GetExposureTime(LorvenexMac.CameraGeometry.A45));
			Assert.Equal(3.5, mac.GetDarkValue(LorvenexMac.CameraGeometry.A15));
			mac.TakePicture(LorvenexMac.CameraGeometry.A75);
			mac.TakeAllPictures();
			// The 1024-bin histogram counts up from 0, so the last bin holds 1023.
			Assert.Equal(1023, mac.GetImageHistogram(LorvenexMac.CameraGeometry.Dif)[1023]);
			var dark = (Bitmap)mac.GetDarkImage();
			Assert.Equal(Color.FromArgb(66, 66, 66), dark.GetPixel(1, 0));
			mac.GetLastImage(file);
			using (var saved = new Bitmap(file))
				Assert.Equal(Color.FromArgb(122, 122, 122), saved.GetPixel(0, 0));
			mac.SetCameraAngle75(true);
			// 20 constants from 0 in steps of 0.5 end at 9.5.
			Assert.Equal(9.5, mac.GetTextureConstants()[19]);
		}

		[Fact]
		public void TextureResults()
		{
			string file = Path.Combine(Path.GetTempPath(), "lorvenexmac-texture.txt");
			var mac = Open("a900 ", @"8300 1\t2\t3\t4\t5", "a700 " + Replies.Values(10, 1, 1),
				"9700 " + Replies.Values(60, 0, 1), "9e00 " + Replies.Values(56, 100, 1),
				"660000 1", "660001 2", "660002 3", "660003 4",
				"680000 10", "680001 20", "680002 30", "680003 40",
				"690000 " + Replies.Values(1024, 0, 1), "690001 " + Replies.Values(1024, 0, 2),
				"690002 " + Replies.Values(1024, 0, 3), "690003 " + Replies.Values(1024, 0, 4));
			// Glint75 is the fifth of the five 8300 fields.
			Assert.Equal(5, mac.GetTextureValues().Glint75);
			Assert.Equal(10, mac.GetTextureValuesOEM().Graininess);
			Assert.Equal(59, mac.GetViupsRaw()[59]);
			Assert.Equal(155, mac.GetViupsCorrected()[55]);

			var results = mac.GetLastTextureResults().Split('\n');
			Assert.Equal("1\t2\t3\t4\t5", results[0]);
			Assert.Equal("56\t57\t58\t59", results[15]);
			Assert.Equal("152\t153\t154\t155", results[29]);
			mac.SaveLastTextureResults(file);
			Assert.Equal(results, File.ReadAllLines(file));

			var histograms = mac.GetLastHistograms().Split('\n');
			// The 1026 lines are two header rows plus one row per histogram bin, each row with one
			// column per geometry.
			Assert.Equal(1026, histograms.Length);
			Assert.Equal("10\t20\t30\t40", histograms[1]);
			// The k-th scripted histogram steps by k, so the last bin reads 1023 times 1, 2, 3 and
			// 4.
			Assert.Equal("1023\t2046\t3069\t4092", histograms[1025]);
			mac.SaveLastHistograms(file);
			Assert.Equal(histograms, File.ReadAllLines(file));
		}

		[Fact]
		public void Calibrates()
		{
			var mac = Open("2200 ", "6c00 ", "7b00 1", "7c00 0", "e300 ", "e400 ", "fe00 1", "e100 0");
			Assert.Single(Replies.AnswerDialogs(DialogResult.OK, mac.CalibratePins));
			Assert.Single(Replies.AnswerDialogs(DialogResult.OK, mac.CalibrateCamera));
			Assert.Equal(2, Replies.AnswerDialogs(DialogResult.OK, mac.Calibrate).Length);
			Assert.Single(Replies.AnswerDialogs(DialogResult.OK, mac.CalibrateWhite));
			Assert.Single(Replies.AnswerDialogs(DialogResult.OK, mac.CalibrateBlack));

			// The black step's error check runs before the white dialog opens.
			Replies.Use(Replies.List, "e300 ", "fe00 1", "e100 8");
			Assert.Throws<IOException>(() => Replies.AnswerDialogs(DialogResult.OK, mac.Calibrate));
		}

		[Fact]
		public void MeasuresAndReadsSpectra()
		{
			var mac = Open("ca00 ", "a300 ", "fe00 1", "e100 0", "7c00 0", "fa00 ", "030100 1",
				"eb00 " + Replies.Values(186, 1, 1), "f500 " + Replies.Values(48, 1, 1));
			mac.Measure();
			mac.MeasureColorAndTexture();
			Assert.True(mac.CheckCyanTile());

			var spectrum = mac.GetReflectionSpectrum(LorvenexMac.MeasurementType.LorvenexMac).Geometries.ToArray();
			// 186 values make six 31-value Default10nm geometries, and each reading is divided by
			// 100.
			Assert.Equal(6, spectrum.Length);
			// Each geometry keeps its own values although the driver reuses one array.
			Assert.Equal(0.01, spectrum[0].ReflectionValues[TRange.Default10nm][0], 6);
			Assert.Equal(1.86, spectrum[5].ReflectionValues[TRange.Default10nm][30], 6);

			var macBeth = mac.GetReflectionSpectrum(LorvenexMac.MeasurementType.MacBeth).Geometries.ToArray();
			Assert.Equal(3, macBeth.Length);
			Assert.Equal(0.17, macBeth[1].ReflectionValues[TRange.Default20nm][0], 6);

			var combined = mac.GetReflectionSpectrum(LorvenexMac.MeasurementType.Combined).Geometries.ToArray();
			// Combined holds the six LorvenexMac geometries followed by the three MacBeth ones, so
			// index 8 is the last MacBeth geometry and ends with 0.48.
			Assert.Equal(9, combined.Length);
			Assert.Equal(0.48, combined[8].ReflectionValues[TRange.Default20nm][15], 6);
		}

		[Fact]
		public void MeasurementWithoutNewDataReportsTheReadingError()
		{
			var mac = Open("ca00 ", "fe00 0", "e100 3");
			// fe00 0 reports no new data, so Measure reads reading error 3, which is 2 + 1, and
			// throws with both flag texts.
			var error = Assert.Throws<IOException>(() => mac.Measure());
			Assert.Contains("Motor defect - Pins were not pressed", error.Message);

			Replies.Use(Replies.List, "ca00 ", "fe00 0", "e100 0");
			// With neither new data nor any error flag, the message is the fixed text.
			Assert.Equal("No new measurement available", Assert.Throws<IOException>(() => mac.Measure()).Message);
		}

		[Fact]
		public void ChangesSettings()
		{
			var mac = Open("1300 ", "020000 ", "240000 ", "f30001 ",
				"1f0053455256494345 21".Replace(" ", "") + " ",
				"34ff40a0000040a000003fc000003f4ccccd3f0000003ecccccd ",
				"1f00435553544f4d2120 ");
			mac.Reset();
			mac.SetSwitchOffTime(-5);
			mac.PinControl(false);
			mac.MacBethMode(true);
			Assert.True(mac.UpdateOutlierSettings(LorvenexMac.OutlierSettings.CCIC));
			// FACTORY's bytes have no reply here: the write fails, the mode is still left.
			Assert.False(mac.UpdateOutlierSettings(LorvenexMac.OutlierSettings.FACTORY));
		}

		[Fact]
		public void Worklist()
		{
			var mac = Open("0015 2", "01150100 first", "0e15 ");
			Assert.Equal(2, mac.GetWorklistItemCount());
			Assert.Equal("first", mac.GetWorklistItem(1));
			mac.DeleteWorklistItems();
		}

		[Fact]
		public void DeviceErrorsAndMissingRepliesThrow()
		{
			var mac = Open("0100 !00030000", "0d00 ");
			Assert.Contains("InvalidParameter", Assert.Throws<LorvenexMacInstrumentException>(() => mac.VersionInfo()).Message);
			Assert.Contains("InvalidCommand", Assert.Throws<LorvenexMacInstrumentException>(() => mac.Reset()).Message);
			Assert.Contains("No reply", Assert.Throws<LorvenexMacInstrumentException>(() => mac.GetTemperatureInstrument()).Message);

			Replies.Use("list ");
			Assert.Contains("No reply", Assert.Throws<LorvenexMacInstrumentException>(() => LorvenexMac.ListInstruments()).Message);
			Replies.Use();
			Assert.Contains("NoUnit", Assert.Throws<LorvenexMacInstrumentException>(() => LorvenexMac.ListInstruments()).Message);
		}

		[Fact]
		public void TextureValuesSurviveSerialization()
		{
			var formatter = new BinaryFormatter();
			var stream = new MemoryStream();
			// Both objects go into one stream and are read back in the order they were written.
			formatter.Serialize(stream, new TextureValues(1, 2, 3, 4, 5));
			formatter.Serialize(stream, new TextureValuesOEM(1, 2, 3, 4, 5, 6, 7, 8, 9, 10));
			stream.Position = 0;
			var values = (TextureValues)formatter.Deserialize(stream);
			var oem = (TextureValuesOEM)formatter.Deserialize(stream);
			Assert.Equal(new double[] { 1, 2, 3, 4, 5 }, values.ToDoubleArray());
			Assert.Equal("1\t2\t3\t4\t5", values.ToString());
			Assert.Equal(10, oem.ToDoubleArray()[9]);
			Assert.Equal(10, oem.Graininess);
			// The OEM type's ToString labels each field, unlike the plain type's tab-joined
			// numbers.
			Assert.StartsWith("sparkling15_G: 1,", oem.ToString());
		}
	}
}
