using System;
using System.Reflection;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.Runtime.InteropServices;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Collections;
using System.Threading;
using BRAMENEX.LANTALIA.Standards;
using BRAMENEX.LANTALIA.Standards.BaseBEOL;
using BRAMENEX.LANTALIA.Standards.ColorDescriptors;

namespace BRAMENEX.LANTALIA.InstrumentDriver {
	/// <summary>
	/// Represents a connection to a LORVENEX instrument
	/// </summary>
	public sealed partial class LorvenexMac : IDisposable {

		private enum LorvenexMacCommands : ushort {
			INSTRUMENT_INFO = 0,
			VERSIONS = 0x1,
			SWITCHOFF_TIME = 0x2,
			CALIBRATION_STATUS = 0x3,
			UNIT_FLAGS = 0xC,
			TEMPERATURE_UNIT = 0xD,
			RESET = 0x13,
			CURRENT_DATETIME = 0x1A,
			PIN_CALIBRATION = 0x22,
			PIN_CONTROL = 0x24,
			PIN_CHECK = 0x25,
			TAKE_IMAGE = 0x64,
			GET_IMAGE_HIST = 0x69,
			GET_IMAGE_8BIT = 0x65,
			DARK_VALUE = 0x66,
			CAMERA_ANGLE_75 = 0x67,
			EXPOSURE_TIME = 0x68,
			GET_DARK_IMAGE = 0x6F,
			TAKE_ALL_IMAGES = 0x6A,
			GET_HISTOVALUES = 0x6B,
			GET_CAMERA_FLAGS = 0x6D,
			GET_CAMERA_CALIBRATION_DATE = 0x76,
			CAMERA_MEASUREMENT_STATUS = 0x7B,
			CHECK_CAMERA_ERROR = 0x7C,
			GET_TEXTURE_VALUES_AKZO = 0x83,
			TEXTURE_CONSTANTS = 0x87,
			VIUPS_RAW = 0x97,
			VIUPS_COR = 0x9E,
			MEASURE_COLOR_TEXTURE = 0xA3,
			GET_TEXTURE_VALUES_OEM = 0xA7,
			CALC_TEXTURE = 0xA9,
			MEASURE = 0xCA,
			CHECK_SPECTRO_ERROR = 0xE1,
			GET_SPECTRUM = 0xEB,
			GET_MACBETH_SPECTRUM = 0xF5,
			GET_COLOR_CALIBRATION_DATE = 0xF7,
			CAMERA_WHITE_CALIBRATION = 0x6C,
			COLOR_WHITE_CALIBRATION = 0xE4,
			COLOR_BLACK_CALIBRATION = 0xE3,
			GET_VOLTAGES = 0xD6,
			MACBETH_MODE = 0xF3,
			MEASURE_CYAN_TILE = 0xFA,
			COLOR_STATE = 0xFE,
			DAYSCYANCHECK = 0x100,
			CHECK_CYAN_TILE = 0x103,
			TEMPERATURE_SURFACE = 0x107,
			SET_EXPOSURE = 0x13F,
		}

		/// <summary>
		/// LorvenexMac's device error description
		/// </summary>
		private enum DeviceError : ushort {
			/// <summary>
			/// 1 Given command not defined or too long
			/// </summary>
			InvalidCommand = 0x1,
			/// <summary>
			/// 2 Command not defined for current unit (bad type or subtype)
			/// </summary>
			CommandNotavailable = 0x2,
			/// <summary>
			/// 3 Wrong parameter for the given command
			/// </summary>
			InvalidParameter = 0x3,
			/// <summary>
			/// 4 Bad checksum value in the command
			/// </summary>
			ChecksumError = 0x4,
			/// <summary>
			/// 5 The black calibration is nor available
			/// </summary>
			BlackCalibrationInvalid = 0x5,
			/// <summary>
			/// 6 The device is full. (calibration values or worklist size).
			/// </summary>
			MemoryFull = 0x6,
			/// <summary>
			/// 7 Out of range value used.
			/// </summary>
			Overflow = 0x7
		}
		/// <summary>
		/// LorvenexMac's protocol error description
		/// </summary>
		private enum ProtocolError : ushort {
			/// <summary>
			/// 1 Protocol buffer too small
			/// </summary>
			NotEnoughtMemory = 0x1,
			/// <summary>
			/// 2 Illegal Argument
			/// </summary>
			IllegalArgument = 0x2,
			/// <summary>
			/// 3 Output buffer too small
			/// </summary>
			MoreOutputSpaceRequired = 0x3,
			/// <summary>
			/// 0x101 Unit cannot be opened
			/// </summary>
			CannotOpenUSB = 0x101,
			/// <summary>
			/// 0x102 No unit found on port
			/// </summary>
			NoUnit = 0x102,
			/// <summary>
			/// 0x201 Data writing failure
			/// </summary>
			CannotWriteToUnit = 0x201,
			/// <summary>
			/// 0x204 Data reading or checking failure
			/// </summary>
			ResponseNotValid = 0x204
		}

		/// <summary>
		/// Bit field. An error can contain multiple values.
		/// </summary>
		[Flags]
		private enum MeasurementError : ulong {
			NoError = 0x00000000,
			/// <summary>
			/// The sample was not pressed hard enough - the foot was not flush with the measurement tile
			/// </summary>
			PinsNotPressed = 0x00000001,
			/// <summary>
			/// Something is wrong with the motor on our instrument. 
			/// We advise you to return the instrument to us for repair
			/// </summary>
			MotorDefect = 0x00000002,
			/// <summary>
			/// Something is wrong with one of the LEDs on our instrument. 
			/// We advise you to return the instrument to us for repair
			/// </summary>
			LEDDefect = 0x00000004,
			/// <summary>
			/// The instrument's last calibration was inaccurate. 
			/// Potential cause is the presence of dirt inside the instrument - contact LORVENEX support
			/// </summary>
			ErrorCalibSpectroLightTrap = 0x00000008,
			/// <summary>
			/// The instrument's last calibration was inaccurate. 
			/// Potential cause is a faulty or dirty white tile. Do the calibration over. 
			/// If the problem reoccurs, contact LORVENEX support
			/// </summary>
			ErrorCalibSpectroWhiteTile = 0x00000010,
			/// <summary>
			/// Recalibrate your instrument. 
			/// If the instrument has been in a warm environment, let it cool down overnight
			/// </summary>
			UnitTempTooLowOrHigh = 0x00000020,
			/// <summary>
			/// Batteries are empty
			/// </summary>
			BatteryEmpty = 0x00000040,
			/// <summary>
			/// The instrument was exposed to strong amounts of ambient light 
			/// (for example bright lab lighting or direct sunlight) while using it. 
			/// Shading the measurement head from ambient light should fix the problem
			/// </summary>
			AmbientLightDetection = 0x00000080,
			/// <summary>
			/// LED defect
			/// </summary>
			LEDReadingTooLow = 0x00000100,
			/// <summary>
			/// The color calibration on the instrument is too old
			/// </summary>
			CalibrationIntervalExpired = 0x00000200,
			/// <summary>
			/// The instrument's last calibration was inaccurate. 
			/// Potential cause is a faulty or dirty white tile. 
			/// Switch camera off at least 5 min and clean camera separately. 
			/// Then do the camera calibration of the instrument (first color and then camera). 
			/// If the problem reoccurs, contact LORVENEX support
			/// </summary>
			ErrorCameraWhiteClibration = 0x00000400,
			/// <summary>
			/// Conduct a Cyan check
			/// </summary>
			CyanCheckIntervalExpired = 0x00000800,
			/// <summary>
			/// FPGA defect
			/// </summary>
			FGPADeffect = 0x00001000,
			/// <summary>
			/// Motor defect
			/// </summary>
			MotorPositionNotFound = 0x00002000,
			/// <summary>
			/// Motor defect
			/// </summary>
			MotorEncoderDefect = 0x00004000,
			/// <summary>
			/// Motor defect
			/// </summary>
			MotorLightBarrier = 0x00008000,
			/// <summary>
			/// The result of the cyan check was not within the target tolerance
			/// </summary>
			SpectroErrorCyanTile = 0x00010000,
			/// <summary>
			/// LED defect
			/// </summary>
			AnodeShifted = 0x00020000,
			/// <summary>
			/// The instrument cannot be used before the unit is calibrated.
			/// </summary>
			UnitNotCalibrated = 0x00040000,
			/// <summary>
			/// Environment is too humid for correct functioning, dried desiccator needed.
			/// </summary>
			HumidityTooHigh = 0x00080000,
			/// <summary>
			/// Temperature of the measured sample is too low. Measurement should be conducted
			/// at a temperature of more than 12°C and less than 100°C (80°C continous of the
			/// optimum accuracy should be given at 35°C .. 65°C). The instrument temperature
			/// sensor will only detect a wrong surface temperature when the instrument is
			/// exchanged thermally with the object. If in doubt use an infrared pyrometer to
			/// check the surface temperature for proper functioning of the instrument.
			/// </summary>
			SurfaceTemperatureTooHighLow = 0x00100000,
			/// <summary>
			/// Battery is now low
			/// </summary>
			BatteryLow = 0x00200000,
			/// <summary>
			/// Something is wrong with the camera on our instrument. 
			/// We advise you to return the instrument to us for repair
			/// </summary>
			CameraDefect = 0x00400000
		}

		/// <summary>
		/// Capacity of the reply buffer in characters; each native call is told this same limit.
		/// </summary>
		private const int USB_MAXRES = 10000;

		/// <summary>
		/// Trace output is controlled by this switch from the application configuration; with it
		/// off, the commands still run but nothing is logged.
		/// </summary>
		private static System.Diagnostics.BooleanSwitch dataSwitch = new System.Diagnostics.BooleanSwitch("LorvenexMac driver", "LANTALIA - LorvenexMac driver");
		private bool instConnected;
		private int instHandle;
		private LorvenexMacData instrumentInfo;



		/// <summary>
		/// Saves latest measured camera histograms (4 per instrument) to a tab-delimited file.
		/// </summary>
		/// <param name="fileName">The file to which current data will be saved</param>
		public void SaveLastHistograms(string fileName) {
			// Rows 0 and 1 hold the dark value and exposure time; rows 2 to 1025 hold the 1024
			// histogram bins, with one column per camera geometry.
			string[,] values = new string[1026, 4];
			int j;
			for (j = 0; j < 4; j++) {

				// The cast covers 0..3, which matches the four CameraGeometry values A15, A45, A75
				// and Dif.
				double darkValue = this.GetDarkValue((CameraGeometry)j);
				double exposureTime = this.GetExposureTime((CameraGeometry)j);
				long[] histValues = this.GetImageHistogram((CameraGeometry)j);
				values[0, j] = darkValue.ToString(CultureInfo.InvariantCulture.NumberFormat);
				values[1, j] = exposureTime.ToString(CultureInfo.InvariantCulture.NumberFormat);

				int i;
				for (i = 0; i < 1024; i++)
					values[i + 2, j] = histValues[i].ToString(CultureInfo.InvariantCulture.NumberFormat);
			}
			// The writer is closed only on success; an exception while writing leaves the file
			// handle open until it is collected.
			TextWriter writer = new StreamWriter(fileName, false);
			for (int i = 0; i < 1026; i++)
				writer.WriteLine(String.Format("{0}\t{1}\t{2}\t{3}", values[i, 0], values[i, 1]
					, values[i, 2], values[i, 3]));
			writer.Close();
		}

		/// <summary>
		/// Saves latest computes texture values and VIUPs to a tab-delimited file.
		/// </summary>
		/// <param name="fileName">The file to which current data will be saved</param>
		public void SaveLastTextureResults(string fileName) {
			TextureValues texValues = this.GetTextureValues();
			double[] viupsRaw = this.GetViupsRaw();
			double[] viupsCorrected = this.GetViupsCorrected();

			using (TextWriter writer = new StreamWriter(fileName, false)) {
				writer.WriteLine(texValues.ToString());

				int i, j;
				// The index is advanced three more times inside the format call, so each row consumes
				// four values. The loop covers indices 0..59, which means the reply must hold at least
				// 60 raw values.
				for (i = 0; i < 60; i++) {
					writer.WriteLine(String.Format("{0}\t{1}\t{2}\t{3}", viupsRaw[i],
						viupsRaw[++i], viupsRaw[++i], viupsRaw[++i]));
				}

				// Same four-per-row pattern as above, covering indices 0..55, so at least 56 corrected
				// values are needed.
				for (j = 0; j < 56; j++) {
					writer.WriteLine(String.Format("{0}\t{1}\t{2}\t{3}", viupsCorrected[j],
						viupsCorrected[++j], viupsCorrected[++j], viupsCorrected[++j]));
				}
			}
		}
		/// <summary>
		/// Returns the latest measurement camera histograms (4 per instrument).
		/// </summary>
		public string GetLastHistograms() {
			string[,] values = new string[1026, 4];
			int j;
			for (j = 0; j < 4; j++) {

				double darkValue = this.GetDarkValue((CameraGeometry)j);
				double exposureTime = this.GetExposureTime((CameraGeometry)j);
				long[] histValues = this.GetImageHistogram((CameraGeometry)j);
				values[0, j] = darkValue.ToString(CultureInfo.InvariantCulture.NumberFormat);
				values[1, j] = exposureTime.ToString(CultureInfo.InvariantCulture.NumberFormat);

				int i;
				for (i = 0; i < 1024; i++)
					values[i + 2, j] = histValues[i].ToString(CultureInfo.InvariantCulture.NumberFormat);
			}

			StringBuilder sb = new StringBuilder(values.Length);

			for (int i = 0; i < 1026; i++)
				sb.Append(String.Format("\n{0}\t{1}\t{2}\t{3}", values[i, 0], values[i, 1],
					values[i, 2], values[i, 3]));
			// Removes the newline in front of the first row, so the result has no leading blank
			// line.
			sb.Remove(0, 1);
			return sb.ToString();
		}

		/// <summary>
		/// Returns the latest computes texture values and VIUPs
		/// </summary>
		public string GetLastTextureResults() {
			TextureValues texValues = this.GetTextureValues();
			double[] viupsRaw = this.GetViupsRaw();
			double[] viupsCorrected = this.GetViupsCorrected();

			StringBuilder sb = new StringBuilder();
			sb.Append(texValues.ToString());

			int i, j;
			for (i = 0; i < 60; i++) {
				sb.Append(String.Format("\n{0}\t{1}\t{2}\t{3}", viupsRaw[i],
					viupsRaw[++i], viupsRaw[++i], viupsRaw[++i]));
			}

			for (j = 0; j < 56; j++) {
				sb.Append(String.Format("\n{0}\t{1}\t{2}\t{3}", viupsCorrected[j],
					viupsCorrected[++j], viupsCorrected[++j], viupsCorrected[++j]));
			}

			return sb.ToString();
		}

		#region Instrument connection management

		/// <summary>
		/// ID of available instrument
		/// </summary>
		public string Id {
			get { return instrumentInfo.Id; }
		}

		/// <summary>
		/// USB Port of available instrument (used in USBOpen method)
		/// </summary>
		public byte UsbPort {
			get { return instrumentInfo.UsbPort; }
		}

		/// <summary>
		/// Type of available instrument
		/// </summary>
		public byte Type {
			get { return instrumentInfo.Type; }
		}

		/// <summary>
		/// Subtype of available instrument
		/// </summary>
		public byte Subtype {
			get { return instrumentInfo.Subtype; }
		}

		/// <summary>
		/// Serial number of the instrument
		/// </summary>
		public int SerialNR {
			get { return instrumentInfo.SerialNR; }
		}

		/// <summary>
		/// Indicates if a connection to the instrument is open or not
		/// </summary>
		public bool Connected {
			get { return instConnected; }
		}

		public LorvenexMac() {
		}

		/// <summary>
		/// Only the disposing path closes the connection; the class has no finalizer, so an
		/// instance that is not disposed never closes its USB handle.
		/// </summary>
		public void Dispose(bool disposing) {
			if (disposing) {
				Close();
			}
		}

		/// <summary>
		/// Close the connection with the instrument
		/// </summary>
		public void Dispose() {
			Dispose(true);
		}

		/// <summary>
		/// Validates LorvenexMac commands for issues
		/// </summary>
		/// <param name="result">The result code of the fmt command method</param>
		/// <param name="length">The output string's length of the fmt command method</param>
		/// <returns>Indicates if the command output is valid</returns>
		private static bool ValidateCmdOutput(uint result, int length) {
			// A command counts as successful only with result 0 and a non-empty reply.
			return result == 0x0000 && length > 0;
		}



		/// <summary>
		/// Opens the connection with the instrument
		/// </summary>
		public void OpenPort() {
			LorvenexMacData[] instData = LorvenexMac.ListInstruments();
			if (instData.Length == 0) {
				// No exception when no instrument is found; callers must check Connected.
				instConnected = false;
				return;
			}
			// Connects to the first LORVENEX-mac found; with several instruments attached, which one
			// opens depends on the order the list returns.
			instrumentInfo = instData[0];

			uint result;
			result = NativeMethods.sicUSBOpen(instrumentInfo.SerialNR, ref instHandle);
			instConnected = (result == 0);
		}

		/// <summary>
		/// Opens the connection with the instrument given its serial number
		/// </summary>
		/// <param name="serialNumber">The instrument serial number</param>
		public void Open(int serialNumber) {
			uint result = 1;
			try {
				// The open result is not checked before the info query; if the open fails,
				// GetInstrumentInfo throws and the catch leaves the connection marked as closed.
				result = NativeMethods.sicUSBOpen(serialNumber, ref instHandle);

				string logInfo = " -- New connection with instrument: " + serialNumber +
					" by " + Environment.UserName + " on " + Environment.MachineName;

				System.Diagnostics.Trace.WriteLineIf(dataSwitch.Enabled, DateTime.Now.ToString() + logInfo + "\n");
				System.Diagnostics.Trace.Flush();

				LorvenexMacDetailData instInfo = GetInstrumentInfo();
				// The USB port is not part of the info reply, so it is stored as 0 on this path.
				instrumentInfo = new LorvenexMacData(instInfo.Id, instInfo.Type, instInfo.Subtype, instInfo.SerialNR, instInfo.UsbPort);
				instConnected = (result == 0);
			} catch (LorvenexMacInstrumentException) {
				// A handle that opened is closed again when the info query fails.
				if (result == 0)
					NativeMethods.sicUSBClose(instHandle);
				instConnected = false;
			}
		}

		/// <summary>
		/// Closes the connection with the instrument
		/// </summary>
		public void Close() {
			try {
				if (instConnected) {
					uint result = NativeMethods.sicUSBClose(instHandle);

					string logInfo = " -- Closing connection with instrument: " + this.SerialNR;

					System.Diagnostics.Trace.WriteLineIf(dataSwitch.Enabled, DateTime.Now.ToString() + logInfo + "\n");
					System.Diagnostics.Trace.Flush();

					// On a successful close (result 0) this sets instConnected to false; a nonzero
					// result leaves the connection marked as open.
					instConnected = (result != 0);
				}
			} catch (LorvenexMacInstrumentException) {
				instConnected = false;
			}
		}

		/// <summary>
		/// Lists existing LorvenexMac instruments (connected to USB)
		/// </summary>
		/// <returns>A list with LorvenexMac instruments available</returns>
		public static LorvenexMacData[] ListInstruments() {
			int length = 0;
			uint result;
			StringBuilder sb = new StringBuilder(USB_MAXRES);

			int execTimes = 0;

			do {
				execTimes++;
				// Retried up to 50 times; each failed attempt builds an error description and then
				// discards it.
				result = NativeMethods.sicUSBListDevices(sb, USB_MAXRES, ref length);

				if (result == 0)
					break;
				LorvenexMac.GetDLLErrorDescription(result, length);
			}
			while (execTimes < 50);

			//Logging for protocol reliability debugging
			System.Diagnostics.Trace.WriteLineIf(LorvenexMac.dataSwitch.Enabled, DateTime.Now.ToString() + " -- Command ListInstruments was executed " + execTimes + " times");
			System.Diagnostics.Trace.Flush();

			// A successful call with an empty list fails the length check and ends up in the
			// exception below, not in an empty array; only a zero-length array from filtering,
			// checked by OpenPort, means no instrument.
			if (ValidateCmdOutput(result, length)) {
				string deviceList;
				deviceList = sb.ToString().Substring(0, length);
				// CRLF is reduced to a single CR so each record boundary becomes one
				// separator for the split below.
				deviceList = deviceList.Replace("\r\n", "\r");
				string[] deviceFields = deviceList.Split(new char[] { '\t', '\r' });
				ArrayList instruments = new ArrayList(deviceFields.Length / 6);

				// Each record uses 7 fields after the split: port, id, type, subtype, serial and
				// two ignored fields, plus the boundary that i += 2 skips. A trailing separator
				// makes the last field empty, and Convert.ToByte then throws.
				for (int i = 0; i < deviceFields.Length; ) {
					// The port field can start with a stray LF left from the record before, so it
					// is trimmed off.
					byte usbPortNumber = Convert.ToByte(deviceFields[i].Trim('\n'));
					string id = Convert.ToString(deviceFields[++i]).Replace("\"", "").Trim();
					byte type = Convert.ToByte(deviceFields[++i]);
					byte subtype = Convert.ToByte(deviceFields[++i]);
					int serialNr = Convert.ToInt32(deviceFields[++i]);
					i += 2;
					// Only devices that report this id are kept; other instruments on the bus are
					// skipped.
					if (id == "LORVENEX-mac")
						instruments.Add(new LorvenexMacData(id, type, subtype, serialNr, usbPortNumber));
				}

				return (LorvenexMacData[])instruments.ToArray(typeof(LorvenexMacData));
			}

			string description = GetDLLErrorDescription(result, length);
			throw new LorvenexMacInstrumentException("Error during connection: " + description);
		}

		#endregion Instrument connection management

		#region Sends Fmt commands to instrument



		/// <summary>
		/// Get instrument status values
		/// </summary>
		/// <returns>Instrument status values</returns>
		public LorvenexMacDetailData GetInstrumentInfo() {
			int instrumentHandle = instHandle;
			string instInfo;
			byte[] buffer = new byte[2];
			instInfo = ExecuteFmtCommand(instrumentHandle, buffer);

			string[] instInfoData = instInfo.Split('\t');
			int cnt = 0;
			string id = Convert.ToString(instInfoData[cnt]).Replace("\"", "").Trim();
			int serialNr = Convert.ToInt32(instInfoData[++cnt].Replace("\"", "").Trim());
			string catalogNr = Convert.ToString(instInfoData[++cnt].Replace("\"", "").Trim());
			byte type = Convert.ToByte(instInfoData[++cnt].Replace("\"", "").Trim());
			byte subtype = Convert.ToByte(instInfoData[++cnt].Replace("\"", "").Trim());

			LorvenexMacDetailData instr = new LorvenexMacDetailData(id, type, subtype, serialNr, 0) {
				CatalogNr = catalogNr,
				BootVersion = Convert.ToString(instInfoData[++cnt].Replace("\"", "").Trim()),
				FirmwareVersion = Convert.ToString(instInfoData[++cnt].Replace("\"", "").Trim()),
				FPGAVersion = Convert.ToString(instInfoData[++cnt].Replace("\"", "").Trim()),
				ActiveFirmware = Convert.ToString(instInfoData[++cnt].Replace("\"", "").Trim()),
				CameraVersion = Convert.ToString(instInfoData[++cnt].Replace("\"", "").Trim()),
				OpticsVersion = Convert.ToString(instInfoData[++cnt].Replace("\"", "").Trim())
			};

			return instr;
		}

		/// <summary>
		/// Returns the actual instrument date and time
		/// </summary>
		public DateTime GetCurrentDateTime() {
			int instrumentHandle = instHandle;
			string dateValue;
			byte[] buffer = new byte[2];
			buffer[0] = (byte)LorvenexMacCommands.CURRENT_DATETIME;
			dateValue = ExecuteFmtCommand(instrumentHandle, buffer);

			//Year
			int year = Convert.ToInt32("20" + dateValue.Substring(7, 2));
			//Month
			int month = Convert.ToInt32(dateValue.Substring(4, 2));
			//Day
			int day = Convert.ToInt32(dateValue.Substring(1, 2));
			//Hours
			int hours = Convert.ToInt32(dateValue.Substring(10, 2));
			//Minutes
			int minutes = Convert.ToInt32(dateValue.Substring(13, 2));
			//Seconds
			int seconds = Convert.ToInt32(dateValue.Substring(16, 2));

			return new DateTime(year, month, day, hours, minutes, seconds);
		}

		/// <summary>
		/// Returns exposure time for given camera geometry.
		/// </summary>
		/// <param name="geometry">The camera geometry</param>
		public int GetExposureTime(CameraGeometry geometry) {
			int instrumentHandle = instHandle;
			string exposureTime;
			byte[] buffer = new byte[3];
			buffer[0] = (byte)LorvenexMacCommands.EXPOSURE_TIME;
			buffer[2] = (byte)geometry;
			exposureTime = ExecuteFmtCommand(instrumentHandle, buffer);

			return Convert.ToInt32(exposureTime);
		}

		/// <summary>
		/// Returns days left for the next Cyan Check
		/// </summary>
		public int GetDaysCyanCheck() {
			int instrumentHandle = instHandle;
			string days;
			byte[] buffer = new byte[2];
			buffer[1] = 1;
			days = ExecuteFmtCommand(instrumentHandle, buffer);

			return Convert.ToInt32(days);
		}

		/// <summary>
		/// Returns the dark value for given camera geometry.
		/// </summary>
		/// <param name="geometry">The camera geometry</param>
		public double GetDarkValue(CameraGeometry geometry) {
			int instrumentHandle = instHandle;
			string darkValue;
			byte[] buffer = new byte[3];
			buffer[0] = (byte)LorvenexMacCommands.DARK_VALUE;
			buffer[2] = (byte)geometry;
			darkValue = ExecuteFmtCommand(instrumentHandle, buffer);

			// because the Conversion to double uses local-setting decimal precision
			return Convert.ToDouble(darkValue, CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Sets a fixed exposure value in a given camera
		/// </summary>
		public void FixedExposure(CameraGeometry geo, int exposureTime) {
			// this is a protection from values that could mess up the instrument
			// this value is based on our tests
			if (exposureTime > 4599)
				exposureTime = 4599;

			int instrumentHandle = instHandle;
			byte[] buffer = new byte[4];
			buffer[0] = 57;
			buffer[1] = 1;
			buffer[2] = (byte)geo;
			// The first command is sent with a trailing zero byte here but with 1 in the other
			// exposure methods; the exposure value is written only after it.
			ExecuteSimpleFmtCommand(instrumentHandle, buffer);

			byte[] buffer2 = new byte[5];
			buffer2[0] = 63;
			buffer2[1] = 1;
			buffer2[2] = (byte)geo;
			// Exposure time is sent as a 16-bit little-endian value. Example: 4599 gives low byte
			// 247 and high byte 17. Negative values make Convert.ToByte throw OverflowException.
			buffer2[3] = Convert.ToByte(exposureTime % 256);
			buffer2[4] = Convert.ToByte(exposureTime / 256);
			ExecuteSimpleFmtCommand(instrumentHandle, buffer2);
		}

		/// <summary>
		/// 25 ms exposure mode
		/// </summary>
		public void ShortExposure(CameraGeometry geo) {

			int instrumentHandle = instHandle;
			byte[] buffer = new byte[] { 57, 1, 0, 1 };
			buffer[2] = (byte)geo;
			ExecuteSimpleFmtCommand(instrumentHandle, buffer);

			byte[] buffer2 = new byte[5];
			buffer2[0] = 63;
			buffer2[1] = 1;
			buffer2[2] = (byte)geo;
			// Low byte 248 and high byte 1 give an exposure value of 504 (1*256 + 248).
			buffer2[3] = 248;
			buffer2[4] = 1;
			ExecuteSimpleFmtCommand(instrumentHandle, buffer2);
		}

		/// <summary>
		/// 5 seconds exposure mode
		/// </summary>
		public void LongExposure(CameraGeometry geo) {

			int instrumentHandle = instHandle;
			byte[] buffer = new byte[] { 57, 1, 0, 1 };
			buffer[2] = (byte)geo;
			ExecuteSimpleFmtCommand(instrumentHandle, buffer);

			byte[] buffer2 = new byte[5];
			buffer2[0] = 63;
			buffer2[1] = 1;
			buffer2[2] = (byte)geo;
			// Low byte 247 and high byte 17 give 4599, the same limit that FixedExposure clamps
			// to.
			buffer2[3] = 247;
			buffer2[4] = 17;
			ExecuteSimpleFmtCommand(instrumentHandle, buffer2);
		}

		/// <summary>
		/// Sets a dynamic exposure value in a given camera
		/// </summary>
		public void LimitExposure(CameraGeometry geo, int exposureTime) {
			int instrumentHandle = instHandle;
			byte[] buffer = new byte[] { 57, 1, 0, 1 };
			buffer[2] = (byte)geo;
			ExecuteSimpleFmtCommand(instrumentHandle, buffer);

			byte[] buffer2 = new byte[5];
			buffer2[0] = 63;
			buffer2[1] = 1;
			buffer2[2] = (byte)geo;
			// Values of 65536 or more make the high byte overflow, and Convert.ToByte throws
			// OverflowException.
			buffer2[3] = Convert.ToByte(exposureTime % 256);
			buffer2[4] = Convert.ToByte(exposureTime / 256);
			ExecuteSimpleFmtCommand(instrumentHandle, buffer2);
		}

		/// <summary>
		/// Returns the instrument's firmware version
		/// </summary>
		public string VersionInfo() {
			int instrumentHandle = instHandle;
			byte[] buffer = new byte[2];
			buffer[0] = (byte)LorvenexMacCommands.VERSIONS;
			return ExecuteFmtCommand(instrumentHandle, buffer);
		}

		/// <summary>
		/// Resets the instrument and closes the connection. Will need a reconnect to work again.
		/// </summary>
		public void Reset() {
			int instrumentHandle = instHandle;
			byte[] buffer = new byte[2];
			buffer[0] = (byte)LorvenexMacCommands.RESET;
			ExecuteSimpleFmtCommand(instrumentHandle, buffer);
		}

		/// <summary>
		/// Sets the inactivity time in minutes before the instrument switches off
		/// </summary>
		/// <param name="time">Time in minutes</param>
		/// <remarks>0 means the power save mode is disabled</remarks>
		public void SetSwitchOffTime(int time) {
			// Clamped to 0..10 minutes so the value fits the single parameter byte.
			if (time > 10)
				time = 10;
			else if (time < 0)
				time = 0;

			int instrumentHandle = instHandle;
			byte[] buffer = new byte[3];
			buffer[0] = (byte)LorvenexMacCommands.SWITCHOFF_TIME;
			buffer[2] = Convert.ToByte(time);
			ExecuteSimpleFmtCommand(instrumentHandle, buffer);
		}

		/// <summary>
		/// Returns the image histogram (containing 1024 bins) for given camera geometry.  
		/// A takepicture must be done before, otherwise the dark image will returned.
		/// </summary>
		/// <param name="geo">The camera geometry</param>
		/// <returns></returns>
		public long[] GetImageHistogram(CameraGeometry geo) {
			int instrumentHandle = instHandle;
			string imgHist;
			byte[] buffer = new byte[3];
			buffer[0] = (byte)LorvenexMacCommands.GET_IMAGE_HIST;
			buffer[2] = (byte)geo;
			imgHist = ExecuteFmtCommand(instrumentHandle, buffer);
			// Always 1024 bins; a reply with fewer fields throws IndexOutOfRangeException, and
			// extra fields are ignored.
			long[] imgHistComputed = new long[1024];
			string[] imgHistValues = imgHist.Split('\t');

			for (int i = 0; i < imgHistComputed.Length; i++)
				imgHistComputed[i] = Convert.ToInt64(imgHistValues[i]);

			return imgHistComputed;
		}

		/// <summary>
		/// Returns the current texture constants from the instrument
		/// </summary>
		public double[] GetTextureConstants() {
			int instrumentHandle = instHandle;
			string textureConstants;
			byte[] buffer = new byte[2];
			buffer[0] = (byte)LorvenexMacCommands.TEXTURE_CONSTANTS;
			textureConstants = ExecuteFmtCommand(instrumentHandle, buffer);
			// Exactly the first 20 constants are parsed.
			double[] textureConstantsComputed = new double[20];
			string[] textureConstantValues = textureConstants.Split('\t');

			for (int i = 0; i < textureConstantsComputed.Length; i++)
				textureConstantsComputed[i] = Convert.ToDouble(textureConstantValues[i], CultureInfo.InvariantCulture);

			return textureConstantsComputed;
		}

		/// <summary>
		/// Returns the last measurement camera image and saves it as PNG to the given file.
		/// </summary>
		/// <param name="fileName">The file to which the image will be saved</param>
		/// <returns>Image from the camera</returns>
		public Image GetLastImage(string fileName) {
			Image image = GetLastImage();
			if (image != null) {
				image.Save(fileName, ImageFormat.Png);
			}
			return image;
		}

		/// <summary>
		/// Gets 8-bit grey -scale dark image that can be displayed with any library
		/// </summary>
		/// <returns>Dark Image</returns>
		public Image GetDarkImage() {
			return GetRawImage(LorvenexMacCommands.GET_DARK_IMAGE);
		}

		/// <summary>
		/// Gets the last measured 8-bit grey-scale camera image
		/// </summary>
		/// <returns>Camera image</returns>
		public Image GetLastImage() {
			return GetRawImage(LorvenexMacCommands.GET_IMAGE_8BIT);
		}

		private Image GetRawImage(LorvenexMacCommands command) {
			int length = 0;
			// Sized for one 640x480 image with 8 bits per pixel; a longer reply is cut off at the
			// buffer size passed to the native call.
			byte[] blobBuffer = new byte[640 * 480];
			int execTimes = 0;
			uint result = 0;
			byte[] buffer = new byte[2];
			buffer[0] = (byte)command;
			unsafe {
				fixed (byte* fmtStrPtr = buffer) {
					fixed (byte* lpBuffer = blobBuffer) {
						do {
							execTimes++;
							result = NativeMethods.sicUSBRawCommand(instHandle, fmtStrPtr, 2, lpBuffer, blobBuffer.Length, ref length);
						}
						while (!ValidateCmdOutput(result, length) && execTimes < 50);
					}
				}
			}

			//Logging for protocol reliability debugging
			System.Diagnostics.Trace.WriteLineIf(LorvenexMac.dataSwitch.Enabled, DateTime.Now.ToString() + " -- Command " + command + " was executed " + execTimes + " times");
			System.Diagnostics.Trace.Flush();

			if (!ValidateCmdOutput(result, length))
				throw new LorvenexMacInstrumentException("Error during measurement: " + GetDLLErrorDescription(result, length));

			return LorvenexMac.MakeImage(blobBuffer);
		}

		/// <summary>
		/// Creates an displayable image from a RAW LORVENEX data byte array
		/// </summary>
		/// <param name="byteArray"></param>
		/// <returns></returns>
		private unsafe static Image MakeImage(byte[] byteArray) {
			// The 8-bit grey values are copied into all three channels, because GDI+ cannot lock
			// an 8-bit image without a palette.
			Bitmap bitmap = new Bitmap(640, 480, PixelFormat.Format24bppRgb);

			BitmapData pixData = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height),
				ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);

			byte* pixel = (byte*)(void*)pixData.Scan0;
			int ix;
			// Writes pixels one after another and ignores Stride; this is correct only because
			// 640*3 bytes per row is a multiple of 4, so there is no row padding.
			for (ix = 0; ix < byteArray.Length; ix++) {
				*(pixel++) = byteArray[ix];  // R
				*(pixel++) = byteArray[ix];  // G
				*(pixel++) = byteArray[ix];  // B
			}
			bitmap.UnlockBits(pixData);
			return bitmap;
		}

		/// <summary>
		/// Takes an image for given camera geometry.
		/// </summary>
		/// <param name="geometry">The camera geometry</param>
		public void TakePicture(CameraGeometry geometry) {
			byte[] taskBuffer = new byte[3];
			taskBuffer[0] = (byte)LorvenexMacCommands.TAKE_IMAGE;
			taskBuffer[2] = (byte)geometry;
			ExecuteSimpleFmtCommand(instHandle, taskBuffer);
			// Action commands report failures only through the error query, so the error is read
			// right after the command is sent.
			this.CheckLastCameraMeasurementError();
		}

		/// <summary>
		/// Takes one image for each camera geometry.
		/// </summary>
		public void TakeAllPictures() {
			byte[] taskBuffer = new byte[2];
			taskBuffer[0] = (byte)LorvenexMacCommands.TAKE_ALL_IMAGES;
			ExecuteSimpleFmtCommand(instHandle, taskBuffer);
			this.CheckLastCameraMeasurementError();
		}

		/// <summary>
		/// Returns all texture values for the instruments two cameras.
		/// </summary>
		public TextureValues GetTextureValues() {
			int instrumentHandle = instHandle;
			string textureValues;
			byte[] buffer2 = new byte[2];
			buffer2[0] = (byte)LorvenexMacCommands.CALC_TEXTURE;

			// The texture calculation must run before the values are read, or the read returns
			// results from an earlier calculation.
			ExecuteSimpleFmtCommand(instrumentHandle, buffer2);

			byte[] buffer = new byte[2];
			buffer[0] = (byte)LorvenexMacCommands.GET_TEXTURE_VALUES_AKZO;
			textureValues = ExecuteFmtCommand(instrumentHandle, buffer);
			string[] textureValuesSplitted = textureValues.Split('\t');
			double[] textureValuesComputed = new double[textureValuesSplitted.Length];

			for (int i = 0; i < textureValuesSplitted.Length; i++)
				textureValuesComputed[i] = Convert.ToDouble(textureValuesSplitted[i], CultureInfo.InvariantCulture);

			// Only the first five values are used; a reply with fewer than 5 fields (or 10 for
			// OEM) throws IndexOutOfRangeException.
			return new TextureValues(textureValuesComputed[0], textureValuesComputed[1], textureValuesComputed[2],
				textureValuesComputed[3], textureValuesComputed[4]);
		}



		/// <summary>
		/// Returns all texture values for the instruments two cameras for the OEM protocol.
		/// </summary>
		public TextureValuesOEM GetTextureValuesOEM() {
			int instrumentHandle = instHandle;
			string textureValues;
			byte[] buffer2 = new byte[2];
			buffer2[0] = (byte)LorvenexMacCommands.CALC_TEXTURE;

			ExecuteSimpleFmtCommand(instrumentHandle, buffer2);

			byte[] buffer = new byte[2];
			buffer[0] = (byte)LorvenexMacCommands.GET_TEXTURE_VALUES_OEM;
			textureValues = ExecuteFmtCommand(instrumentHandle, buffer);
			string[] textureValuesSplitted = textureValues.Split('\t');
			double[] textureValuesComputed = new double[textureValuesSplitted.Length];

			for (int i = 0; i < textureValuesSplitted.Length; i++)
				textureValuesComputed[i] = Convert.ToDouble(textureValuesSplitted[i], CultureInfo.InvariantCulture);

			return new TextureValuesOEM(textureValuesComputed[0], textureValuesComputed[1], textureValuesComputed[2],
				textureValuesComputed[3], textureValuesComputed[4], textureValuesComputed[5], textureValuesComputed[6],
				textureValuesComputed[7], textureValuesComputed[8], textureValuesComputed[9]);
		}

		/// <summary>
		/// Gets the camera flags.
		/// </summary>
		public double[] GetCameraFlags() {
			int instrumentHandle = instHandle;
			string cameraFlags;
			byte[] buffer2 = new byte[2];
			buffer2[0] = (byte)LorvenexMacCommands.GET_CAMERA_FLAGS;

			cameraFlags = ExecuteFmtCommand(instrumentHandle, buffer2);
			string[] cameraFlagsSplitted = cameraFlags.Split('\t');
			double[] cameraFlagsComputed = new double[cameraFlagsSplitted.Length];

			for (int i = 0; i < cameraFlagsSplitted.Length; i++)
				cameraFlagsComputed[i] = Convert.ToDouble(cameraFlagsSplitted[i], CultureInfo.InvariantCulture);

			return cameraFlagsComputed;
		}

		/// <summary>
		/// Move camera at the 75 degrees position
		/// </summary>
		public void SetCameraAngle75(bool enabled) {
			int instrumentHandle = instHandle;
			byte[] buffer = new byte[3];
			buffer[0] = (byte)LorvenexMacCommands.CAMERA_ANGLE_75;
			buffer[2] = Convert.ToByte(enabled);
			ExecuteSimpleFmtCommand(instrumentHandle, buffer);
		}

		public double[] GetViupsRaw() {
			int instrumentHandle = instHandle;
			string viupsRaw;
			byte[] buffer = new byte[2];
			buffer[0] = (byte)LorvenexMacCommands.VIUPS_RAW;
			viupsRaw = ExecuteFmtCommand(instrumentHandle, buffer);
			string[] viupsRawValues = viupsRaw.Split('\t');
			double[] viupsRawValuesComputed = new double[viupsRawValues.Length];

			for (int i = 0; i < viupsRawValues.Length; i++)
				viupsRawValuesComputed[i] = Convert.ToDouble(viupsRawValues[i], CultureInfo.InvariantCulture);

			return viupsRawValuesComputed;
		}
		public double[] GetViupsCorrected() {
			int instrumentHandle = instHandle;
			string viupsCorrected;
			byte[] buffer = new byte[2];
			buffer[0] = (byte)LorvenexMacCommands.VIUPS_COR;
			viupsCorrected = ExecuteFmtCommand(instrumentHandle, buffer);
			string[] viupsCorrectedValues = viupsCorrected.Split('\t');
			double[] viupsCorrectedValuesComputed = new double[viupsCorrectedValues.Length];

			for (int i = 0; i < viupsCorrectedValues.Length; i++)
				viupsCorrectedValuesComputed[i] = Convert.ToDouble(viupsCorrectedValues[i], CultureInfo.InvariantCulture);

			return viupsCorrectedValuesComputed;
		}

		public void MacBethMode(bool enabled) {
			int instrumentHandle = instHandle;
			byte[] buffer = new byte[3];
			buffer[0] = (byte)LorvenexMacCommands.MACBETH_MODE;
			buffer[2] = Convert.ToByte(enabled);
			ExecuteSimpleFmtCommand(instrumentHandle, buffer);
		}

		/// <summary>
		/// Turns on/off the pin control. If on the instrument will not measure if the pins are not pressed
		/// </summary>
		/// <param name="enabled">Boolean parameter to control the action</param>
		public void PinControl(bool enabled) {
			int instrumentHandle = instHandle;
			byte[] buffer = new byte[3];
			buffer[0] = (byte)LorvenexMacCommands.PIN_CONTROL;
			buffer[2] = Convert.ToByte(enabled);
			ExecuteSimpleFmtCommand(instrumentHandle, buffer);
		}

		/// <summary>
		/// Reads the calibration flags of the instrument in a boolean array
		/// (pinControl, mode (Spectro=0/Macbeth=1), instrumentType(Normal=0/HolidProof=1))
		/// </summary>
		public byte[] UnitFlags() {
			int instrumentHandle = instHandle;
			string unitFlagsValue;
			byte[] taskBuffer = new byte[2];
			taskBuffer[0] = (byte)LorvenexMacCommands.UNIT_FLAGS;
			unitFlagsValue = ExecuteFmtCommand(instrumentHandle, taskBuffer);
			string[] unitFlagsValueSplitted = unitFlagsValue.Split('\t');
			byte[] unitFlagsValueComputed = new byte[unitFlagsValueSplitted.Length];
			for (int i = 0; i < unitFlagsValueSplitted.Length; i++)
				unitFlagsValueComputed[i] = Convert.ToByte(unitFlagsValueSplitted[i]);
			return unitFlagsValueComputed;
		}

		/// <summary>
		/// Returns the state of the pins switch.
		/// </summary>
		public bool PinCheck() {
			int instrumentHandle = instHandle;
			string isPinsUp;
			byte[] buffer = new byte[2];
			buffer[0] = (byte)LorvenexMacCommands.PIN_CHECK;
			isPinsUp = ExecuteFmtCommand(instrumentHandle, buffer);
			// Nonzero means true; the reply must be one numeric byte.
			return Convert.ToBoolean(Convert.ToByte(isPinsUp));
		}

		/// <summary>
		/// Controls the velocity and the position of the pins movement.
		/// Shows a dialog box to the user.
		/// </summary>
		public void CalibratePins() {
			DialogResult result = MessageBox.Show(null, "Prepare the instrument for pins calibration"
				, "Instrument pins calibration"
				, MessageBoxButtons.OKCancel, MessageBoxIcon.Information);
			if (result == DialogResult.Cancel)
				return;
			int instrumentHandle = instHandle;
			byte[] buffer = new byte[2];
			buffer[0] = (byte)LorvenexMacCommands.PIN_CALIBRATION;
			ExecuteSimpleFmtCommand(instrumentHandle, buffer);
		}

		/// <summary>
		/// Calibrates the camera of the instrument. The user is asked to put the white tile into the instrument
		/// </summary>
		public void CalibrateCamera() {
			DialogResult result = MessageBox.Show(null, "Measure white calibration standard",
				"LorvenexMac camera calibration", MessageBoxButtons.OKCancel, MessageBoxIcon.Information);
			if (result == DialogResult.Cancel)
				return;

			int instrumentHandle = instHandle;
			byte[] buffer = new byte[2];
			buffer[0] = (byte)LorvenexMacCommands.CAMERA_WHITE_CALIBRATION;
			ExecuteSimpleFmtCommand(instrumentHandle, buffer);
			// Fixed wait for the camera calibration to finish before asking whether new data is
			// available.
			System.Threading.Thread.Sleep(3000);
			if (!this.CameraMeasurementAvailable())
				throw new IOException("White calibration error, no new camera measurement data available");
			this.CheckLastCameraMeasurementError();
		}

		/// <summary>
		/// Calibrates the color sensor. The instrument's standards will be used
		/// </summary>
		public void Calibrate() {
			DialogResult result = MessageBox.Show(null, "Measure black calibration standard",
				"LorvenexMac color calibration", MessageBoxButtons.OKCancel, MessageBoxIcon.Information);
			if (result == DialogResult.Cancel)
				return;

			int instrumentHandle = instHandle;
			byte[] buffer = new byte[2];
			buffer[0] = (byte)LorvenexMacCommands.COLOR_BLACK_CALIBRATION;
			ExecuteSimpleFmtCommand(instrumentHandle, buffer);
			if (!this.ColorMeasurementAvailable())
				throw new IOException("Black calibration error, no new measurement data available");
			// The black step must pass its error check before the user is asked for the white
			// tile; a Cancel after black leaves only black calibrated.
			this.CheckLastSpectroMeasurementError();

			result = MessageBox.Show(null, "Measure white calibration standard",
				"LorvenexMac color calibration", MessageBoxButtons.OKCancel, MessageBoxIcon.Information);
			if (result == DialogResult.Cancel)
				return;

			buffer = new byte[2];
			buffer[0] = (byte)LorvenexMacCommands.COLOR_WHITE_CALIBRATION;
			ExecuteSimpleFmtCommand(instrumentHandle, buffer);
			if (!this.ColorMeasurementAvailable())
				throw new IOException("White calibration error, no new measurement data available");
			this.CheckLastSpectroMeasurementError();
		}

		/// <summary>
		/// Calibrates the color white sensor.
		/// </summary>
		public void CalibrateWhite() {
			DialogResult result = MessageBox.Show(null, "Measure white calibration standard",
				"LorvenexMac color calibration", MessageBoxButtons.OKCancel, MessageBoxIcon.Information);
			if (result == DialogResult.Cancel)
				return;

			int instrumentHandle = instHandle;
			byte[] buffer = new byte[2];
			buffer[0] = (byte)LorvenexMacCommands.COLOR_WHITE_CALIBRATION;
			ExecuteSimpleFmtCommand(instrumentHandle, buffer);
		}

		/// <summary>
		/// Calibrates the color black sensor.
		/// </summary>
		public void CalibrateBlack() {
			DialogResult result = MessageBox.Show(null, "Measure black calibration standard",
				"LorvenexMac color calibration", MessageBoxButtons.OKCancel, MessageBoxIcon.Information);
			if (result == DialogResult.Cancel)
				return;

			int instrumentHandle = instHandle;
			byte[] buffer = new byte[2];
			buffer[0] = (byte)LorvenexMacCommands.COLOR_BLACK_CALIBRATION;
			ExecuteSimpleFmtCommand(instrumentHandle, buffer);
		}

		public bool GetCalibrationStatusCamera() {
			int instrumentHandle = instHandle;
			string calibrationStatus;
			string[] calibrationStatusSplitted;
			byte[] buffer = new byte[2];
			buffer[0] = (byte)LorvenexMacCommands.CALIBRATION_STATUS;
			calibrationStatus = ExecuteFmtCommand(instrumentHandle, buffer);
			calibrationStatusSplitted = calibrationStatus.Split('\t');
			// Status fields in order are camera, black, white and pins; any field other than "0"
			// counts as calibrated.
			return calibrationStatusSplitted[0] == "0" ? false : true;
		}

		public bool GetCalibrationStatusBlack() {
			int instrumentHandle = instHandle;
			string calibrationStatus;
			string[] calibrationStatusSplitted;
			byte[] buffer = new byte[2];
			buffer[0] = (byte)LorvenexMacCommands.CALIBRATION_STATUS;
			calibrationStatus = ExecuteFmtCommand(instrumentHandle, buffer);
			calibrationStatusSplitted = calibrationStatus.Split('\t');
			return calibrationStatusSplitted[1] == "0" ? false : true;
		}

		public bool GetCalibrationStatusWhite() {
			int instrumentHandle = instHandle;
			string calibrationStatus;
			string[] calibrationStatusSplitted;
			byte[] buffer = new byte[2];
			buffer[0] = (byte)LorvenexMacCommands.CALIBRATION_STATUS;
			calibrationStatus = ExecuteFmtCommand(instrumentHandle, buffer);
			calibrationStatusSplitted = calibrationStatus.Split('\t');
			return calibrationStatusSplitted[2] == "0" ? false : true;
		}

		public bool GetCalibrationStatusPins() {
			int instrumentHandle = instHandle;
			string calibrationStatus;
			string[] calibrationStatusSplitted;
			byte[] buffer = new byte[2];
			buffer[0] = (byte)LorvenexMacCommands.CALIBRATION_STATUS;
			calibrationStatus = ExecuteFmtCommand(instrumentHandle, buffer);
			calibrationStatusSplitted = calibrationStatus.Split('\t');
			return calibrationStatusSplitted[3] == "0" ? false : true;
		}

		public bool[] GetCalibrationStatusAll() {
			int instrumentHandle = instHandle;
			string calibrationStatus;
			string[] calibrationStatusSplitted;
			byte[] buffer = new byte[2];
			buffer[0] = (byte)LorvenexMacCommands.CALIBRATION_STATUS;
			calibrationStatus = ExecuteFmtCommand(instrumentHandle, buffer);
			calibrationStatusSplitted = calibrationStatus.Split('\t');
			bool[] calibrationStatusComputed = new bool[calibrationStatusSplitted.Length];
			for (int i = 0; i < calibrationStatusSplitted.Length; i++)
				calibrationStatusComputed[i] = Convert.ToBoolean(Convert.ToByte(calibrationStatusSplitted[i]));
			return calibrationStatusComputed;
		}

		public DateTime GetColorCalibrationDate() {
			int instrumentHandle = instHandle;
			string colorCalibDate;
			byte[] taskBuffer = new byte[2];
			taskBuffer[0] = (byte)LorvenexMacCommands.GET_COLOR_CALIBRATION_DATE;
			colorCalibDate = ExecuteFmtCommand(instrumentHandle, taskBuffer);
			return LorvenexMac.ConvertLorvenexMacDateFormat(colorCalibDate);
		}

		public static DateTime ConvertLorvenexMacDateFormat(string instrumentDate) {
			string[] dateAux = instrumentDate.Split('\t');
			int[] date = new int[dateAux.Length];
			for (int i = 0; i < dateAux.Length; i++) {
				if (i != 3)
					date[i] = Convert.ToInt32(String.Format("{0:x}", Convert.ToInt32(dateAux[i])));
			}
			// index 3 is the day of week: 0 invalid, 1 monday... 7 sunday
			return new DateTime(2000 + date[6], date[5], date[4], date[2], date[1], date[0]);
		}

		public DateTime GetCameraCalibrationDate() {
			int instrumentHandle = instHandle;
			string cameraCalibDate;
			byte[] taskBuffer = new byte[2];
			taskBuffer[0] = (byte)LorvenexMacCommands.GET_CAMERA_CALIBRATION_DATE;
			cameraCalibDate = ExecuteFmtCommand(instrumentHandle, taskBuffer);
			return LorvenexMac.ConvertLorvenexMacDateFormat(cameraCalibDate);
		}


		/// <summary>
		/// Makes a color measurement
		/// </summary>
		public void Measure() {
			int instrumentHandle = instHandle;
			string errors;
			byte[] buffer = new byte[2];
			buffer[0] = (byte)LorvenexMacCommands.MEASURE;
			ExecuteSimpleFmtCommand(instrumentHandle, buffer);

			// A finished measurement is checked for spectro errors. If no measurement ever
			// appears, the error code decides which message is thrown.
			if (this.ColorMeasurementAvailable()) {
				this.CheckLastSpectroMeasurementError();
				return;
			}

			byte[] errType = new byte[2];
			errType[0] = (byte)LorvenexMacCommands.CHECK_SPECTRO_ERROR;
			errors = ExecuteFmtCommand(instrumentHandle, errType);

			if (Convert.ToUInt32(errors) != 0)
				throw new IOException("The following error was thrown during measurement: " + LorvenexMac.GetReadingErrorDescription(Convert.ToUInt32(errors)));
			throw new IOException("No new measurement available", new IOException("No reading error reported by the instrument"));
		}

		/// <summary>
		/// Makes both a spectrum and texture measurement
		/// </summary>
		public void MeasureColorAndTexture() {
			int instrumentHandle = instHandle;
			byte[] buffer = new byte[2];
			buffer[0] = (byte)LorvenexMacCommands.MEASURE_COLOR_TEXTURE;
			ExecuteSimpleFmtCommand(instrumentHandle, buffer);

			// Camera errors are checked only after the spectro check passes, because the spectro
			// check throws first.
			if (this.ColorMeasurementAvailable()) {
				this.CheckLastSpectroMeasurementError();
				this.CheckLastCameraMeasurementError();
				return;
			}

			throw new IOException("No new measurement available", new IOException("No measurement data available and no reading error reported by the instrument"));
		}

		public void CheckLastSpectroMeasurementError() {
			int instrumentHandle = instHandle;
			string measurementError;
			byte[] errtype = new byte[2];
			errtype[0] = (byte)LorvenexMacCommands.CHECK_SPECTRO_ERROR;
			measurementError = ExecuteFmtCommand(instrumentHandle, errtype);
			if (Convert.ToUInt32(measurementError) != 0)
				throw new IOException(LorvenexMac.GetReadingErrorDescription(Convert.ToUInt32(measurementError)));
		}

		public void CheckLastCameraMeasurementError() {
			int instrumentHandle = instHandle;
			string measurementError;
			byte[] buffer = new byte[2];
			buffer[0] = (byte)LorvenexMacCommands.CHECK_CAMERA_ERROR;
			measurementError = ExecuteFmtCommand(instrumentHandle, buffer);
			if (Convert.ToUInt32(measurementError) != 0)
				throw new IOException(LorvenexMac.GetReadingErrorDescription(Convert.ToUInt32(measurementError)));
		}


		public bool CheckCyanTile() {
			int instrumentHandle = instHandle;
			string cyanTile;
			byte[] buffer = new byte[2];
			buffer[0] = (byte)LorvenexMacCommands.MEASURE_CYAN_TILE;
			ExecuteSimpleFmtCommand(instrumentHandle, buffer);
			byte[] cyanTileRequest = new byte[3];
			cyanTileRequest[0] = 3;
			cyanTileRequest[1] = 1;
			cyanTile = ExecuteFmtCommand(instrumentHandle, cyanTileRequest);
			// The reply must be a single numeric byte; zero means false.
			return Convert.ToBoolean(Convert.ToByte(cyanTile));
		}

		public ReflectionMeasurement GetReflectionSpectrum(MeasurementType type) {
			ReflectionMeasurement refMeasurement = new ReflectionMeasurement();
			// An unknown type returns an empty measurement, not an exception.
			switch (type) {
				case MeasurementType.LorvenexMac:
					refMeasurement = this.GetReflectionSpectrumLorvenexMac();
					break;
				case MeasurementType.MacBeth:
					refMeasurement = this.GetReflectionSpectrumMacBeth();
					break;
				case MeasurementType.Combined:
					refMeasurement = this.GetReflectionSpectrumCombined();
					break;
			}
			return refMeasurement;
		}

		private ReflectionMeasurement GetReflectionSpectrumLorvenexMac() {
			int length = 0;
			uint result = 0;

			byte[] command = new byte[] { (byte)LorvenexMacCommands.GET_SPECTRUM, 0 };

			StringBuilder sb = new StringBuilder(USB_MAXRES);
			int execTimes = 0;
			unsafe {
				fixed (byte* fmtStrPtr = command) {
					do {
						execTimes++;
						result = NativeMethods.sicUSBFmtCommand(instHandle, fmtStrPtr, command.Length, sb, USB_MAXRES, ref length);
						if (result == 0 && length > 0)
							break;
					}
					while (execTimes < 50);
				}
			}

			//Logging for protocol reliability debugging
			System.Diagnostics.Trace.WriteLineIf(LorvenexMac.dataSwitch.Enabled, DateTime.Now.ToString() + " -- Command GETBYKMACREFLECTIONSPECTRUM was executed " + execTimes + " times");
			System.Diagnostics.Trace.Flush();

			if (!ValidateCmdOutput(result, length)) {
				string description = GetDLLErrorDescription(result, length);
				throw new LorvenexMacInstrumentException("Error during measurement: " + description);
			}

			string responseFromInstrument = sb.ToString();
			string[] instrumentData = responseFromInstrument.Split('\t');


			ReflectionMeasurement refMeasurement = new ReflectionMeasurement();
			refMeasurement.InstrumentID = instrumentInfo.SerialNR.ToString();
			refMeasurement.MeasuredDate = DateTime.Now;
			refMeasurement.NormalizedFlag = true;
			refMeasurement.SetDimension("InstrumentID", true, instrumentInfo.Id);
			refMeasurement.SetDimension("InstrumentSerialNr", true, instrumentInfo.SerialNR);
			refMeasurement.SetDimension("InstrumentType", true, instrumentInfo.Type);
			refMeasurement.SetDimension("InstrumentSubType", true, instrumentInfo.Subtype);

			ReflectionGeometry geo = new ReflectionGeometry();
			// One array is reused for every geometry; whether each Add keeps its own copy depends
			// on ReflectionValues.Add.
			double[] reflVals = new double[31];
			geo = refMeasurement.Geometries.Add(45, -60, 0);
			// The reply holds 6 geometries of 31 values each, in the order the geometries are
			// added, so 186 fields in total; values come in percent and are divided by 100.
			for (int j = 0; j < 31; j++)
				reflVals[j] = Convert.ToDouble(instrumentData[j], CultureInfo.InvariantCulture) / 100;
			geo.ReflectionValues.Add(TRange.Default10nm, reflVals);

			int s = 31;
			geo = refMeasurement.Geometries.Add(45, -30, 0);
			for (int j = 0; j < 31; j++) {
				reflVals[j] = Convert.ToDouble(instrumentData[s], CultureInfo.InvariantCulture) / 100;
				s++;
			}
			geo.ReflectionValues.Add(TRange.Default10nm, reflVals);

			geo = refMeasurement.Geometries.Add(45, -20, 0);
			for (int j = 0; j < 31; j++) {
				reflVals[j] = Convert.ToDouble(instrumentData[s], CultureInfo.InvariantCulture) / 100;
				s++;
			}
			geo.ReflectionValues.Add(TRange.Default10nm, reflVals);

			geo = refMeasurement.Geometries.Add(45, 0, 0);
			for (int j = 0; j < 31; j++) {
				reflVals[j] = Convert.ToDouble(instrumentData[s], CultureInfo.InvariantCulture) / 100;
				s++;
			}
			geo.ReflectionValues.Add(TRange.Default10nm, reflVals);

			geo = refMeasurement.Geometries.Add(45, 30, 0);
			for (int j = 0; j < 31; j++) {
				reflVals[j] = Convert.ToDouble(instrumentData[s], CultureInfo.InvariantCulture) / 100;
				s++;
			}
			geo.ReflectionValues.Add(TRange.Default10nm, reflVals);

			geo = refMeasurement.Geometries.Add(45, 65, 0);
			for (int j = 0; j < 31; j++) {
				reflVals[j] = Convert.ToDouble(instrumentData[s], CultureInfo.InvariantCulture) / 100;
				s++;
			}
			geo.ReflectionValues.Add(TRange.Default10nm, reflVals);

			return refMeasurement;
		}

		private ReflectionMeasurement GetReflectionSpectrumMacBeth() {
			int length = 0;
			uint result = 0;
			byte[] command = new byte[] { (byte)LorvenexMacCommands.GET_MACBETH_SPECTRUM, 0 };
			StringBuilder sb = new StringBuilder(USB_MAXRES);

			int execTimes = 0;

			unsafe {
				fixed (byte* fmtStrPtr = command) {
					do {
						execTimes++;
						result = NativeMethods.sicUSBFmtCommand(instHandle, fmtStrPtr, command.Length, sb, USB_MAXRES, ref length);
						if (result == 0 && length > 0)
							break;
					}
					while (execTimes < 50);
				}
			}

			//Logging for protocol reliability debugging
			System.Diagnostics.Trace.WriteLineIf(LorvenexMac.dataSwitch.Enabled, DateTime.Now.ToString() + " -- Command GETMACBETHREFLECTIONSPECTRUM was executed " + execTimes + " times");
			System.Diagnostics.Trace.Flush();

			if (!ValidateCmdOutput(result, length)) {
				string description = GetDLLErrorDescription(result, length);
				throw new LorvenexMacInstrumentException("Error during measurement: " + description);
			}

			string responseFromInstrument = sb.ToString();
			string[] instrumentData = responseFromInstrument.Split('\t');

			ReflectionMeasurement refMeasurement = new ReflectionMeasurement();
			refMeasurement.InstrumentID = instrumentInfo.SerialNR.ToString();
			refMeasurement.MeasuredDate = DateTime.Now;
			refMeasurement.NormalizedFlag = true;
			refMeasurement.SetDimension("InstrumentID", true, instrumentInfo.Id);
			refMeasurement.SetDimension("InstrumentSerialNr", true, instrumentInfo.SerialNR);
			refMeasurement.SetDimension("InstrumentType", true, instrumentInfo.Type);
			refMeasurement.SetDimension("InstrumentSubType", true, instrumentInfo.Subtype);

			ReflectionGeometry geo = new ReflectionGeometry();
			int dataCount = TRange.Default20nm.Count;
			double[] reflVals = new double[dataCount];
			// Adds values to a geometry object that is replaced on the next line and never stored
			// in the measurement.
			geo.ReflectionValues.Add(TRange.Default20nm, reflVals);
			geo = refMeasurement.Geometries.Add(20, -45, 0);
			for (int j = 0; j < dataCount; j++)
				reflVals[j] = Convert.ToDouble(instrumentData[j], CultureInfo.InvariantCulture) / 100;
			geo.ReflectionValues.Add(TRange.Default20nm, reflVals);

			// The three geometries each take TRange.Default20nm.Count values, read one after
			// another from the same reply.
			int s = dataCount;
			geo = refMeasurement.Geometries.Add(0, -45, 0);
			for (int j = 0; j < dataCount; j++) {
				reflVals[j] = Convert.ToDouble(instrumentData[s], CultureInfo.InvariantCulture) / 100;
				s++;
			}
			geo.ReflectionValues.Add(TRange.Default20nm, reflVals);

			geo = refMeasurement.Geometries.Add(65, 45, 0);
			for (int j = 0; j < dataCount; j++) {
				reflVals[j] = Convert.ToDouble(instrumentData[s], CultureInfo.InvariantCulture) / 100;
				s++;
			}
			geo.ReflectionValues.Add(TRange.Default20nm, reflVals);

			return refMeasurement;
		}

		private ReflectionMeasurement GetReflectionSpectrumCombined() {
			var refMeasurement = this.GetReflectionSpectrumLorvenexMac();
			var refMeasurement2 = this.GetReflectionSpectrumMacBeth();

			foreach (ReflectionGeometry geometry in refMeasurement2.Geometries) {
				// Copies are added so the combined result owns its geometries apart from the
				// MacBeth measurement.
				refMeasurement.Geometries.Add(geometry.Copy());
			}

			return refMeasurement;
		}


		/// <summary>
		/// Returns potentiometers values to ajust the PMT and LED voltages
		/// </summary>
		public double[][] GetVoltages() {
			int instrumentHandle = instHandle;
			string voltages;
			string[] voltageValues;
			byte[] buffer = new byte[2];
			buffer[0] = (byte)LorvenexMacCommands.GET_VOLTAGES;
			voltages = ExecuteFmtCommand(instrumentHandle, buffer);
			voltageValues = voltages.Split('\t');

			// Expects 8 groups of 26 values, 208 fields in total; a shorter reply throws
			// IndexOutOfRangeException.
			double[][] retVal = new double[8][];
			int z = 0;
			for (int j = 0; j < 8; j++) {
				retVal[j] = new double[26];
				for (int i = 0; i < 26; ) {
					retVal[j][i] = Convert.ToDouble(voltageValues[z], CultureInfo.InvariantCulture);
					i++;
					z++;
				}
			}
			return retVal;
		}

		public double[] GetAnodeVoltages() {
			int instrumentHandle = instHandle;
			string anodeVoltages;
			string[] anodeVoltageValues;
			byte[] taskBuffer = new byte[2];
			taskBuffer[0] = 233;
			anodeVoltages = ExecuteFmtCommand(instrumentHandle, taskBuffer);
			anodeVoltageValues = anodeVoltages.Split('\t');
			double[] anodeVoltagesComputed = new double[26];

			for (int i = 0; i < 26; i++)
				anodeVoltagesComputed[i] = Convert.ToDouble(anodeVoltageValues[i], CultureInfo.InvariantCulture);
			return anodeVoltagesComputed;
		}
		public double GetTemperatureSurface() {
			int instrumentHandle = instHandle;
			string temperatureSurface;
			byte[] buffer = new byte[2];
			buffer[0] = 7;
			buffer[1] = 1;
			temperatureSurface = ExecuteFmtCommand(instrumentHandle, buffer);

			return Convert.ToDouble(temperatureSurface, CultureInfo.InvariantCulture);
		}
		public double GetTemperatureInstrument() {
			int instrumentHandle = instHandle;
			string temperatureInstrument;
			byte[] buffer = new byte[2];
			buffer[0] = (byte)LorvenexMacCommands.TEMPERATURE_UNIT;
			temperatureInstrument = ExecuteFmtCommand(instrumentHandle, buffer);

			return Convert.ToDouble(temperatureInstrument, CultureInfo.InvariantCulture);
		}

		public string GetWorklistItem(int index) {
			int instrumentHandle = instHandle;
			byte[] buffer = new byte[4];
			buffer[0] = 1;
			buffer[1] = 21;
			// Index is sent as a 16-bit little-endian value; values above 65535 or below 0 throw
			// in Convert.ToByte.
			buffer[2] = Convert.ToByte(index % 256);
			buffer[3] = Convert.ToByte(index / 256);
			return ExecuteFmtCommand(instrumentHandle, buffer);
		}
		public int GetWorklistItemCount() {
			int instrumentHandle = instHandle;
			string itemCount;
			byte[] buffer = new byte[2];
			buffer[1] = 21;
			itemCount = ExecuteFmtCommand(instrumentHandle, buffer);
			return Convert.ToInt32(itemCount);
		}
		public void DeleteWorklistItems() {
			int instrumentHandle = instHandle;
			byte[] taskBuffer = new byte[2];
			taskBuffer[0] = 14;
			taskBuffer[1] = 21;
			ExecuteSimpleFmtCommand(instrumentHandle, taskBuffer);
		}

		#endregion Sends LorvenexMac commands to instrument

		#region Private methods to send Fmt commands to instrument
		/// <summary>
		/// Executes LorvenexMac commands and returns complete response.
		/// </summary>
		/// <param name="command">LorvenexMac command</param>
		/// <returns>A string of instrument data returned</returns>
		private static string ExecuteFmtCommand(int handle, byte[] command) {
			int length = 0;
			uint result;
			StringBuilder receiveData = new StringBuilder(USB_MAXRES);

			int execTimes = 0;

			unsafe {
				fixed (byte* fmtStrPtr = command) {
					do {
						execTimes++;
						// Retried up to 50 times until the call succeeds with a non-empty reply;
						// each attempt reuses the same receive buffer, so output from a failed
						// attempt can remain in it.
						result = NativeMethods.sicUSBFmtCommand(handle, fmtStrPtr, command.Length, receiveData, USB_MAXRES, ref length);
						if (result == 0 && length > 0)
							break;
					}
					while (execTimes < 50);
				}
			}

			//Logging for protocol reliability debugging
			var stackTrace = new System.Diagnostics.StackTrace(1);
			var sf = stackTrace.GetFrame(0);
			var builder = new StringBuilder(sf.GetMethod().Name);
			builder.Append(" ");
			foreach (var par in sf.GetMethod().GetParameters()) {
				// DefaultValue is the parameter's declared default, not the value passed in, so
				// this logs the parameter names but not the actual arguments.
				builder.Append(par.Name).Append(" ").Append(par.DefaultValue);
			}
			builder.Append(" byte[]: ");
			for (int i = 0; i < command.Length; i++) {
				builder.Append(command[i].ToString()).Append(",");
			} 
			System.Diagnostics.Trace.WriteLineIf(LorvenexMac.dataSwitch.Enabled, DateTime.Now.ToString() + " -- command " + builder.ToString().TrimEnd(',') + " was executed " + execTimes + " times");
			System.Diagnostics.Trace.Flush();

			// Throws only after all attempts fail; the thrown message says "measurement" for every
			// command, including queries.
			if (!ValidateCmdOutput(result, length)) {
				string description = GetDLLErrorDescription(result, length);
				throw new LorvenexMacInstrumentException("Error during measurement: " + description);
			}
			return receiveData.ToString();
		}

		/// <summary>
		/// Executes LorvenexMac commands and checks output for errors (does not return 
		/// complete response string)
		/// </summary>
		/// <param name="command">LorvenexMac command</param>
		private static void ExecuteSimpleFmtCommand(int handle, byte[] command) {
			int length = 0;
			int execTimes = 0;
			uint result;
			StringBuilder receiveData = new StringBuilder(USB_MAXRES);

			unsafe {
				fixed (byte* fmtStrPtr = command) {
					do {
						execTimes++;
						// The reply is read into a buffer and then dropped; only the result code
						// matters.
						result = NativeMethods.sicUSBFmtCommand(handle, fmtStrPtr, command.Length, receiveData, USB_MAXRES, ref length);
					}
					while (result != 0 && execTimes < 50);
				}
			}

			//Logging for protocol reliability debugging
			var stackTrace = new System.Diagnostics.StackTrace(1);
			var sf = stackTrace.GetFrame(0);
			var builder = new StringBuilder(sf.GetMethod().Name).Append(" ");
			foreach (var par in sf.GetMethod().GetParameters()) {
				builder.Append(par.Name).Append(" ").Append(par.DefaultValue);
			}
			builder.Append(" byte[]: ");
			for (int i = 0; i < command.Length; i++) {
				builder.Append(command[i].ToString()).Append(",");
			} 
			System.Diagnostics.Trace.WriteLineIf(LorvenexMac.dataSwitch.Enabled, DateTime.Now.ToString() + " -- command " + builder.ToString().TrimEnd(',') + " was executed " + execTimes + " times");
			System.Diagnostics.Trace.Flush();

			if (result != 0) {
				string description = GetDLLErrorDescription(result, length);
				throw new LorvenexMacInstrumentException("Error during measurement: " + description);
			}
		}
		#endregion Private methods to send Fmt commands to instrument

		#region Colour measurement
		/// <summary>
		/// Returns indication if camera color measurements are available.
		/// </summary>
		private bool CameraMeasurementAvailable() {
			int instrumentHandle = instHandle;
			string measurementAvailable;
			byte[] buffer = new byte[2];
			buffer[0] = (byte)LorvenexMacCommands.CAMERA_MEASUREMENT_STATUS;
			measurementAvailable = ExecuteFmtCommand(instrumentHandle, buffer);

			// The reply must be a single numeric byte; zero means no new camera data.
			return Convert.ToBoolean(Convert.ToByte(measurementAvailable));
		}

		/// <summary>
		/// Returns indication if spectro measurements are available.
		/// Polls the instrument up to 50 times.
		/// </summary>
		private bool ColorMeasurementAvailable() {
			int timeout = 0;
			bool measurementAvailable = false;
			// Polls up to 50 times with no delay between attempts, so how long it waits depends
			// only on how fast the USB round trip is.
			do {
				timeout++;
				int instrumentHandle = instHandle;
				string measurementDone;
				byte[] buffer = new byte[2];
				buffer[0] = (byte)LorvenexMacCommands.COLOR_STATE;
				measurementDone = ExecuteFmtCommand(instrumentHandle, buffer);
				// The reply must be a single byte value; a non-numeric or multi-field reply makes
				// Convert.ToByte throw FormatException.
				if (Convert.ToBoolean(Convert.ToByte(measurementDone))) {
					measurementAvailable = true;
					break;
				}
			} while (timeout < 50);
			return measurementAvailable;
		}
		#endregion Colour measurement

		public bool UpdateOutlierSettings(OutlierSettings settings) {
			bool retVal = false;

			try {
				// Switches the instrument into a privileged command mode before writing outlier
				// settings; the finally block always sends the matching switch-back command, even
				// when the write fails or the settings value is rejected.
				ExecuteSimpleFmtCommand(this.instHandle, new byte[] { 0x1f, 0x0, 0x53, 0x45, 0x52, 0x56, 0x49, 0x43, 0x45, 0x21 });
				// FACTORY is 0, so this branch handles it; any value other than 0 or CCIC throws,
				// is swallowed by the catch, and makes the method return false.
				if ((ushort)settings == 0) {
					ExecuteSimpleFmtCommand(this.instHandle, new byte[] { 0x34, 0xff, 0x3f, 0xb3, 0x33, 0x33, 0x3f, 0xb3, 0x33, 0x33, 0x3f, 0x99, 0x99, 0x9a, 0x3f, 0x4c, 0xcc, 0xcd, 0x3f, 0x00, 0x00, 0x00, 0x3e, 0xcc, 0xcc, 0xcd });
				} else if (settings == OutlierSettings.CCIC) {
					ExecuteSimpleFmtCommand(this.instHandle, new byte[] { 0x34, 0xff, 0x40, 0xa0, 0x00, 0x00, 0x40, 0xa0, 0x00, 0x00, 0x3F, 0xC0, 0x00, 0x00, 0x3F, 0x4C, 0xCC, 0xCD, 0x3F, 0x00, 0x00, 0x00, 0x3E, 0xCC, 0xCC, 0xCD });
				} else
					throw new ArgumentOutOfRangeException("settings", "OutlierSettings not implemented");
				retVal = true;
			} catch {
				retVal = false;
			} finally {
				// Runs on success and on failure, so the instrument never stays in the mode
				// entered above; an exception thrown here escapes the method despite the catch
				// above.
				ExecuteSimpleFmtCommand(this.instHandle, new byte[] { 0x1f, 0x00, 0x43, 0x55, 0x53, 0x54, 0x4f, 0x4d, 0x21, 0x20 });
			}

			return retVal;
		}

		#region Private Error Descriptions
		/// <summary>
		/// Returns a description for LorvenexMac and protocol errors.
		/// </summary>
		/// <param name="errorNumber">Error number</param>
		/// <param name="length">Length of command response</param>
		public static string GetDLLErrorDescription(uint errorNumber, int length) {
			// A zero result with an empty reply is reported as no reply, which matches how
			// ValidateCmdOutput treats a zero length as failure.
			if (errorNumber == 0)
				if (length != 0)
					return "Ok";
				else
					return "No reply from Lorvenex instrument. \n Check instrument connection.";
			ushort protocolErr = (ushort)(errorNumber & 0x0000FFFF);
			// The 32-bit result packs a device error in the high 16 bits and a protocol error in
			// the low 16 bits; the device part wins when both are set. Example: 0x00030000 gives
			// InvalidParameter, and 0x00000102 gives NoUnit.
			ushort deviceErr = (ushort)((errorNumber & 0xFFFF0000) >> 16);
			if (deviceErr != 0) {
				if (!Enum.IsDefined(typeof(DeviceError), deviceErr))
					return "Unknown error (" + deviceErr + ")";
				return ((DeviceError)deviceErr).ToString();
			}

			if (!Enum.IsDefined(typeof(ProtocolError), protocolErr))
				return "Unknown error (" + protocolErr + ")";

			return ((ProtocolError)protocolErr).ToString();
		}

		/// <summary>
		/// Returns a description for measurement error flags.
		/// </summary>
		public static string GetReadingErrorDescription(ulong errorNumber) {

			// Only the low 32 bits are kept; Convert.ToUInt32 throws OverflowException for a value
			// above uint.MaxValue rather than truncating it.
			uint errNr = Convert.ToUInt32(errorNumber);
			StringBuilder errDescription = new StringBuilder();
			CheckReadingError(ref errNr, MeasurementError.AmbientLightDetection, errDescription, "Ambient light detected");
			CheckReadingError(ref errNr, MeasurementError.AnodeShifted, errDescription, "LED defect, anode shifted");
			CheckReadingError(ref errNr, MeasurementError.BatteryEmpty, errDescription, "Battery Empty");
			CheckReadingError(ref errNr, MeasurementError.BatteryLow, errDescription, "Battery Low");
			CheckReadingError(ref errNr, MeasurementError.CalibrationIntervalExpired, errDescription, "Calibration interval expired");
			CheckReadingError(ref errNr, MeasurementError.CyanCheckIntervalExpired, errDescription, "Cyan check interval expired");
			CheckReadingError(ref errNr, MeasurementError.CameraDefect, errDescription, "Camera defect");
			CheckReadingError(ref errNr, MeasurementError.ErrorCalibSpectroLightTrap, errDescription, "Calibration error spectro light trap");
			CheckReadingError(ref errNr, MeasurementError.ErrorCalibSpectroWhiteTile, errDescription, "Calibration error spectro white tile");
			CheckReadingError(ref errNr, MeasurementError.ErrorCameraWhiteClibration, errDescription, "Calibration error camera white tile");
			CheckReadingError(ref errNr, MeasurementError.FGPADeffect, errDescription, "FPGA defect");
			CheckReadingError(ref errNr, MeasurementError.HumidityTooHigh, errDescription, "Humidity too high");
			CheckReadingError(ref errNr, MeasurementError.LEDDefect, errDescription, "LED defect");
			CheckReadingError(ref errNr, MeasurementError.LEDReadingTooLow, errDescription, "LED reading too low");
			CheckReadingError(ref errNr, MeasurementError.SpectroErrorCyanTile, errDescription, "Spectro check cyan tile error");
			CheckReadingError(ref errNr, MeasurementError.MotorDefect, errDescription, "Motor defect");
			CheckReadingError(ref errNr, MeasurementError.MotorEncoderDefect, errDescription, "Motor encoder defect");
			CheckReadingError(ref errNr, MeasurementError.MotorLightBarrier, errDescription, "Motor light barrier error");
			CheckReadingError(ref errNr, MeasurementError.MotorPositionNotFound, errDescription, "Motor position not found");
			CheckReadingError(ref errNr, MeasurementError.PinsNotPressed, errDescription, "Pins were not pressed");
			CheckReadingError(ref errNr, MeasurementError.UnitNotCalibrated, errDescription, "Unit not calibrated");
			CheckReadingError(ref errNr, MeasurementError.UnitTempTooLowOrHigh, errDescription, "Unit temperature too high or too low");
			CheckReadingError(ref errNr, MeasurementError.SurfaceTemperatureTooHighLow, errDescription, "Surface temperature too high");
			// Each matched flag is cleared from errNr by CheckReadingError, so whatever remains
			// here is a set of bits with no known meaning. Example: 0x00800001 gives "Pins were
			// not pressed - Unknown error(s) detected (8388608)".
			if (errNr != 0) {
				if (errDescription.Length > 0)
					errDescription.Append(" - ");
				errDescription.Append("Unknown error(s) detected (" + errNr + ")");
			}
			// The prefix is added even when no flag was set, so a zero input returns the prefix
			// alone.
			errDescription.Insert(0, "The following error(s) occured during last measurement: ");
			return errDescription.ToString();
		}

		/// <summary>
		/// Used by GetReadingErrorDescription.
		/// </summary>
		/// <param name="errors"></param>
		/// <param name="error"></param>
		/// <param name="list"></param>
		/// <param name="message"></param>
		private static void CheckReadingError(ref uint errors, MeasurementError error,
			StringBuilder list, string message) {
			// A flag with several bits would match when any one of them is set; every
			// MeasurementError value except NoError has a single bit.
			if ((errors & (UInt64)error) != 0) {
				if (list.Length > 0)
					list.Append(" - ");
				list.Append(message);
				// Clears the bit so the caller can report any bits left over as unknown.
				errors = errors & ~(uint)error;
			}
		}
		#endregion Private Error Descriptions

		public enum OutlierSettings : ushort {
			FACTORY = 0,
			CCIC = 1
		}

		public enum CameraGeometry : byte {
			A15,
			A45,
			A75,
			Dif
		}

		public enum MeasurementType : byte {
			LorvenexMac,
			MacBeth,
			Combined
		}
	}
}
