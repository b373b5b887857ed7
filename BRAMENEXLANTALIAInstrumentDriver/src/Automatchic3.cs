/*
 * Finds and drives a USB colour-measuring instrument through the functions in NativeMethods, and
 * reads its tab-separated text replies. ListInstruments lists the attached devices and keeps only
 * the "AM 3" records as Automatchic3Data. OpenPort opens the first of them, or Open opens a device
 * by serial number; either one fills instHandle, which every command method then passes back to
 * the native layer. Each command is a short byte buffer: the command code as a low byte, then a
 * second byte, then any parameters. ExecuteFmtCommand sends a buffer and returns the reply text,
 * while ExecuteSimpleFmtCommand only checks the status; both retry up to 50 times, write a trace
 * line and throw LorvenexMacInstrumentException on failure. Native status words and measurement
 * error bitmasks are turned into readable text by the static description methods.
 */
using System;
using System.IO;
using System.Text;
using System.Diagnostics;
using System.Collections;
using System.Globalization;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using BRAMENEX.LANTALIA.Standards;
using BRAMENEX.LANTALIA.Standards.ColorDescriptors;

namespace BRAMENEX.LANTALIA.InstrumentDriver
{
	#region Automatchic3Data class
	public class Automatchic3Data
	{
		/// <summary>
		/// Holds the identifier with its quotes removed and surrounding blanks trimmed, for example
		/// "AM 3" when the record comes from ListInstruments.
		/// </summary>
		private string instId;
		/// <summary>
		/// Filled from the first field of a device-list record; GetInstrumentInfo stores 0 here
		/// because its reply carries no port.
		/// </summary>
		private byte instPort;
        private byte instType;
        private byte instSubType;
        private int instSerialNr;
		private string bootVersion;
		private string firmwareVersion;

		#region Properties

		public string Id 
		{
			get
			{
				return instId;
			}
		}
		public byte UsbPort
		{
			get 
			{
				return instPort;
			}
		}
        public byte Type
        {
			get 
			{
                return instType;
			}
        }
        public byte Subtype
        {
			get 
			{
                return instSubType;
			}
        }
        public int SerialNR
        {
			get 
			{
                return instSerialNr;
			}
        }

		/// <summary>
		/// No constructor sets this value, so it stays null until a caller assigns it.
		/// </summary>
		public string BootVersion
		{
			get
			{
				return bootVersion;
			}
			set
			{
				bootVersion = value;
			}
		}
		public string FirmwareVersion
		{
			get
			{
				return firmwareVersion;
			}
			set
			{
				firmwareVersion = value;
			}
		}

		#endregion

		#region Constructors

		/// <summary>
		/// Leaves bootVersion unset; only the firmware or component version string is stored.
		/// </summary>
		public Automatchic3Data(string id, byte type, byte subtype, int serialNr, byte port, string frmVersion)
		{
			this.instId = id;
            this.instType = type;
            this.instSubType = subtype;
            this.instSerialNr = serialNr;
			this.instPort = port;
			this.firmwareVersion = frmVersion;
		}
		#endregion
	}
	#endregion

	#region Automatchic3 class
	/// <summary>
	/// One instance wraps one native handle. Call OpenPort or Open before any command, and call
	/// Close or Dispose to release the handle.
	/// </summary>
	public sealed class Automatchic3 : IDisposable
	{
		#region Constants

		/// <summary>
		/// Capacity of every reply StringBuilder, and also the maximum output length passed to the
		/// native calls, so no reply can be longer than 10000 characters.
		/// </summary>
		private const int USB_MAXRES = 10000;

        /// <summary>
        /// Controls whether the per-command Trace lines are written; being static, it applies to
        /// every instance.
        /// </summary>
        private static BooleanSwitch dataSwitch = new BooleanSwitch("Automatchic3 driver", "LANTALIA - Automatchic3 driver");

		#endregion Constants

		#region Variables

		/// <summary>
		/// Set only from native open and close statuses: true after a successful open, and false
		/// again after a successful close or a caught exception.
		/// </summary>
		private bool instConnected;

		/// <summary>
		/// Starts at 0 and is filled through the ref argument of sicUSBOpen. Every command sends it
		/// unchanged.
		/// </summary>
		private int instHandle;
		/// <summary>
		/// Assigned only in OpenPort. The forwarding properties and GetReflectionSpectrum read it.
		/// </summary>
		private Automatchic3Data instrumentInfo;

		#endregion variables

		#region Internal enumerations

		/// <summary>
		/// The code is sent as a low byte followed by a high byte. Casting to byte keeps only the
		/// low byte, so codes above 255 must be split by hand: CURRENT_DATETIME 273 is sent as 17,
		/// 1 in GetCurrentDateTime, and 263 as 7, 1 in GetTemperatureSurface.
		/// </summary>
		enum AM3Commands : ushort
		{
			INSTRUMENT_INFO			=  0,
			VERSIONS				=  1,
			SWITCHOFF_TIME			=  2,
			CALIBRATION_STATUS		=  3,
			UNIT_FLAGS				= 12,
			RESET					= 19,
			CURRENT_DATETIME_STRING = 26,
			CURRENT_DATETIME		= 273,	// 0x111
			PIN_CONTROL				= 36,
			PIN_CHECK				= 37,
			MEASURE_TEMPERATURE_SURFACE = 49,
			MEASURE = 202,                      // 0xCA
			CHECK_SPECTRO_ERROR		= 225,      // 0xE1
			GET_SPECTRUM = 245,                 // 0xF5
			COLOR_WHITE_CALIBRATION = 228,		// 0xE4
			COLOR_BLACK_CALIBRATION = 227,		// 0xE3
			GET_VOLTAGES = 214,                 // 0xD6
			GET_COLOR_CALIBRATION_DATE = 247,	// 0xF7
			MEAS_STATE = 254,                   // 0xFE
			GET_TEMPERATURE_SURFACE = 263,
			SEND_DATALNGCODE = 255
		}

		/// <summary>
		/// Looked up from the upper 16 bits of a native status word in GetDLLErrorDescription.
		/// </summary>
		enum DeviceError : ushort
		{
			InvalidCommand = 1,
			CommandNotavailable,
			InvalidParameter
		}
		/// <summary>
		/// Looked up from the lower 16 bits of a native status word, but only when the upper 16
		/// bits are zero.
		/// </summary>
		enum ProtocolError : ushort
		{
			NotEnoughtMemory = 1,
			IllegalArgument,
			MoreOutputSpaceRequired = 3,
			CannotOpenUSB = 0x101,
			NoUnit,
			CannotWriteToUnit = 0x201,
			ResponseNotValid = 0x204
		}

		/// <summary>
		/// Bit flags from the CHECK_SPECTRO_ERROR reply. Bit 19 has no name, so a reply with that
		/// bit set lands in the unknown-error text of GetReadingErrorDescription.
		/// </summary>
		[System.Flags]
		enum MeasurementError : ulong
		{
			NoError                           = 0,
			PinsNotPressed                    = 1ul << 0,
			MotorDefect                       = 1ul << 1,
			LEDDefect                         = 1ul << 2,
			ErrorCalibSpectroLightTrap        = 1ul << 3,
			ErrorCalibSpectroWhiteTile        = 1ul << 4,
			UnitTempTooLow                    = 1ul << 5,
			BatteryEmpty                      = 1ul << 6,
			AmbientLightDetection             = 1ul << 7,
			LEDReadingTooLow                  = 1ul << 8,
			CalibrationIntervalExpired        = 1ul << 9,
			ErrorCameraWhiteClibration        = 1ul << 10,
			CyanCheckIntervalExpired          = 1ul << 11,
			FGPADeffect                       = 1ul << 12,
			MotorPositionNotFound             = 1ul << 13,
			MotorEncoderDefect                = 1ul << 14,
			MotorLightBarrier                 = 1ul << 15,
			SpectroErrorCyanTile			  = 1ul << 16,
			AnodeShifted					  = 1ul << 17,
			UnitNotCalibrated				  = 1ul << 18,
			SurfaceTemperatureTooHighLow	  = 1ul << 20,
			BatteryLow						  = 1ul << 21,
			CameraDefect					  = 1ul << 22
		}
		#endregion Internal enumerations

		#region Constructors

        /// <summary>
        /// Makes no connection; instHandle stays 0 and instrumentInfo stays unset until OpenPort or
        /// Open runs.
        /// </summary>
        public Automatchic3()
		{
		}
		#endregion Constructors

		#region Properties

		/// <summary>
		/// These forward to instrumentInfo, which is set only by OpenPort, so they need a
		/// successful OpenPort first.
		/// </summary>
		public string Id 
		{
			get
			{
				return instrumentInfo.Id;
			}
		}
		public byte UsbPort
		{
			get 
			{
				return instrumentInfo.UsbPort;
			}
		}
        public byte Type
        {
			get 
			{
                return instrumentInfo.Type;
			}
        }
        public byte Subtype
        {
			get 
			{
                return instrumentInfo.Subtype;
			}
        }
        public int SerialNR
        {
			get 
			{
                return instrumentInfo.SerialNR;
			}
        }

		public bool Connected
		{
			get
			{
				return instConnected;
			}
		}

		#endregion

		#region Dispose
		/// <summary>
		/// Closes the device only when disposing is true; the parameterless Dispose always passes
		/// true.
		/// </summary>
		public void Dispose(bool disposing)
		{
			if(disposing)
			{
				this.Close();
			}
		}

		public void Dispose()
		{   
			Dispose(true);
		}

		#endregion

		#region Validation

		/// <summary>
		/// Succeeds only when both 16-bit halves are zero, which means the whole status is 0; for
		/// example 0x00010000 has upper half 1 and fails.
		/// </summary>
		private static bool ValidateSimpleCmdOutput(uint result)
		{
			//check for the correct lower and higher byte returned
			short lower = (short) ( result & 0xFFFF);
			short upper = (short) ((result & 0xFFFF0000) >> 16); 
			if (lower == 0 && upper == 0) 
			{
				return true;
			}
			return false;       
		}

		// the length parameter should hold the length of the data output to check
		private static bool ValidateCmdOutput(uint result, int length)
		{
			// A zero status with a reply length of zero still fails here; GetDLLErrorDescription
			// then reports it as no reply.
			if (!ValidateSimpleCmdOutput(result) || length <= 0)
			{
				return false;
			}
			return true;
		}

		#endregion Validation

		#region Methods

		/// <summary>
		/// Takes the first "AM 3" device in list order. An empty list marks the driver disconnected
		/// and leaves the earlier instrumentInfo in place, and a listing error propagates as an
		/// exception.
		/// </summary>
		public void OpenPort()
		{
			Automatchic3Data[] instruments = ListInstruments();
			if(instruments.Length == 0)
			{
				this.instConnected = false;
				return;
			}
			this.instrumentInfo = instruments[0];
			// The device is opened by its serial number, and the native call writes the new handle
			// into instHandle.
			uint errorResult = NativeMethods.sicUSBOpen(instrumentInfo.SerialNR, ref instHandle);
			instConnected = ValidateSimpleCmdOutput(errorResult);
		}

		/// <summary>
		/// Does not fill instrumentInfo, so the forwarding properties and GetReflectionSpectrum
		/// depend on an earlier OpenPort.
		/// </summary>
		public void Open(int serialNumber)
		{
			try
			{
				uint errorResult = NativeMethods.sicUSBOpen(serialNumber, ref instHandle);
				instConnected = ValidateSimpleCmdOutput(errorResult);
			}
			catch(LorvenexMacInstrumentException)
			{
				// Only LorvenexMacInstrumentException is caught here; any other exception type
				// propagates and instConnected keeps its earlier value.
				instConnected = false;
			}
		}

		public void Close()
		{
			try
			{
				if(instConnected)
				{
					uint errorResult = NativeMethods.sicUSBClose(instHandle);
					// The flag is the inverse of the validation: a successful close clears it, and
					// a failed close leaves the driver marked connected.
					instConnected = !ValidateSimpleCmdOutput(errorResult);
				}
			}
			catch(LorvenexMacInstrumentException)
			{
				instConnected = false;
			}
		}

		/// <summary>
		/// returns list of detected Automatchic3 instruments
		/// </summary>
		public static Automatchic3Data[] ListInstruments()
		{
			// Receives the number of characters the native call wrote into msgout.
			int retChars = 0;
			uint errorResult = 0;
			StringBuilder msgout = new StringBuilder(USB_MAXRES);
            int retryCounter = 0;
            // Runs at most 50 rounds. A zero status with no characters triggers one immediate
            // second call in the same round, and the loop stops as soon as the status is zero. A
            // zero status with zero characters therefore still ends the loop and then fails
            // validation as no reply.
            do
            {
                ++retryCounter;
                errorResult = NativeMethods.sicUSBListDevices(msgout, USB_MAXRES, ref retChars);
                // sometimes the no devices error is returned and second time it works
                if (errorResult == 0 && retChars == 0)
                {
                    errorResult = NativeMethods.sicUSBListDevices(msgout, USB_MAXRES, ref retChars);
                }
            } while (errorResult != 0 && retryCounter < 50);

			Trace.WriteLineIf(dataSwitch.Enabled, DateTime.Now.ToString() + " -- Command ListInstruments was executed " + retryCounter + " times");
			Trace.Flush();

            if (ValidateCmdOutput(errorResult, retChars))
            {
				// Only the first retChars characters are taken as the device list.
				string deviceList = msgout.ToString().Substring(0,retChars);
                // CRLF is folded to CR so that splitting on both '\t' and '\r' does not
                // yield an empty field between the two characters.
                deviceList = deviceList.Replace("\r\n", "\r");
                char[] delimiterChars = { '\t', '\r' };
                string[] output = deviceList.Split(delimiterChars);

                // The capacity assumes one device per six fields.
                var instrumentsAtPorts = new ArrayList(output.Length / 6);
                // Each device is a record of six fields: port, id, type, subtype, serial and
                // firmware. A field count that is not a multiple of six makes the indexing run
                // past the array.
                for (int i = 0; i < output.Length;)
				{
                    // Convert.ToByte throws FormatException or OverflowException if a field is not
                    // a number from 0 to 255.
                    byte port = Convert.ToByte(output[i]);
                    // Quotes are stripped and blanks trimmed before the id is compared against the
                    // filter below.
                    string id = Convert.ToString(output[++i]).Replace("\"", "").Trim();
                    byte type = Convert.ToByte(output[++i]);
                    byte subtype = Convert.ToByte(output[++i]);
                    int serial = Convert.ToInt32(output[++i]);
                    string firmware_version = Convert.ToString(output[++i]);
                    // Moves past the firmware field so that i points at the next record's port
                    // field.
                    ++i;
                    // filter instruments 
                    if (id == "AM 3")
					{

						// Only records whose id is exactly "AM 3" are kept, so the result can be
						// empty even when other devices answered.
						instrumentsAtPorts.Add(
							new Automatchic3Data(
							id,
							type,
							subtype,
							serial,
							port,
							firmware_version));
					}
				}
				// The typed ToArray overload returns an Automatchic3Data[] rather than an
				// object[].
				return (Automatchic3Data[])instrumentsAtPorts.ToArray(typeof(Automatchic3Data));				
            }
            else
            {
                // Reached after all 50 rounds fail or the reply is empty; the native status is
                // turned into text for the exception message.
                string errmsg = GetDLLErrorDescription(errorResult, retChars);
                throw new LorvenexMacInstrumentException("Error during connection: " + errmsg);
            }
		}

        /// <summary>
        /// Gets the instrument information reported by the connected instrument.
        /// </summary>
        public Automatchic3Data GetInstrumentInfo()
        {
            string[] output;
            string response;
            int index = 0;
            int handle = instHandle;
            // INSTRUMENT_INFO is code 0, so the buffer is 0, 0.
            byte[] tlvbuf = { (byte)AM3Commands.INSTRUMENT_INFO, 0 };

            response = ExecuteFmtCommand(handle, tlvbuf);

            char[] delimiterChars = { '\t' };
            // The reply fields are id, serial, description, type, subtype and version, in that
            // order. The description is parsed but not kept, and fewer than six fields throws
            // IndexOutOfRangeException.
            output = response.ToString().Split(delimiterChars);
            string id = Convert.ToString(output[index]).Replace("\"", "").Trim();
            int serialNumber = Convert.ToInt32(output[++index].Replace("\"", "").Trim());
            string complDesc = Convert.ToString(output[++index].Replace("\"", "").Trim());
            byte type = Convert.ToByte(output[++index].Replace("\"", "").Trim());
            byte subtype= Convert.ToByte(output[++index].Replace("\"", "").Trim());
            string compVersion = Convert.ToString(output[++index].Replace("\"", "").Trim());
            // The port is stored as 0 because this reply has no port field.
            Automatchic3Data instInfo = new Automatchic3Data(id, type, subtype, serialNumber, 0, compVersion);
            return instInfo;
        }

        /// <summary>
        /// Gets the current date and time on the LorvenexMac instrument
        /// </summary>
        /// <returns>The date and time of the instrument</returns>
        public DateTime GetCurrentDateTime()
        {
			int cmd_value = Convert.ToInt32(AM3Commands.CURRENT_DATETIME);
			int handle = instHandle;
			string response;
			// Splits the code into low and high bytes: 273 % 256 = 17 and 273 / 256 = 1, so the
			// buffer is 17, 1.
			byte[] tlvbuf = new byte[] { (byte)(cmd_value % 256), (byte)(cmd_value / 256) };
            response = ExecuteFmtCommand(handle, tlvbuf);
            return ConvertLorvenexMacDateFormat(response);
        }

        /// <summary>
        /// Reads fields 0 to 6 as seconds, minutes, hours, an unused field, day, month and
        /// two-digit year. Each field is printed in hex and read back as decimal, so a reply of
        /// "37" (0x25) becomes 25. A reply with fewer than seven fields throws
        /// IndexOutOfRangeException.
        /// </summary>
        private static DateTime ConvertLorvenexMacDateFormat(string instrumentDate)
        {
            string[] timestrings = instrumentDate.Split('\t');
            int[] intarray = new int[timestrings.Length];
            for (int i = 0; i < timestrings.Length; ++i)
            {
                // Field 3 is not converted and stays 0, because the DateTime below never reads it.
                if (i != 3)
                    intarray[i] = Convert.ToInt32(string.Format("{0:x}", Convert.ToInt32(timestrings[i])));
            }
            // Adds 2000 to the year, so a year field of 0x24 (36) becomes 24 and then 2024.
            return new DateTime(2000 + intarray[6], intarray[5], intarray[4], intarray[2], intarray[1], intarray[0]);
        }

		/// <summary>
		/// Sends two literal bytes rather than an AM3Commands value and returns the reply text
		/// unparsed.
		/// </summary>
		public string GetCurrentLNGCodeString()
		{
			int handle = instHandle;
			byte[] tlvbuf = new byte[] { 0xff, 0x28 };
			return ExecuteFmtCommand(handle, tlvbuf);
		}

		public string SetCurrentLNGCodeString()
		{
			// Sends the same two leading bytes with the parameters 1, 0, 0 and returns whatever
			// text comes back.
			return ExecuteFmtCommand(instHandle, new byte[] { 0xff, 0x27, 1,0,0 });
		}

        public string GetCurrentDateTimeString()
        {
            int handle = instHandle;
            string response;
            byte[] tlvbuf = { (byte)AM3Commands.CURRENT_DATETIME_STRING, 0 };
            response = ExecuteFmtCommand(handle, tlvbuf);
            // Drops the first and last characters of the reply; a reply shorter than two
            // characters throws ArgumentOutOfRangeException.
            return response.Substring(1, response.Length-2);
        }

		public string VersionInfo()
        {
            // Returns the raw reply text without splitting it into fields.
            return ExecuteFmtCommand(instHandle, new byte[]{(byte)AM3Commands.VERSIONS, 0});
		}


		public void Reset()
        {
			// Only the status is checked; any reply text is discarded.
			ExecuteSimpleFmtCommand(instHandle, new byte[] { (byte)AM3Commands.RESET, 0 });
		}

		/// <summary>
		/// Clamps the value to 0 to 10 before it is sent, for example 15 becomes 10 and -3 becomes
		/// 0, so Convert.ToByte cannot overflow.
		/// </summary>
		public void SetSwitchOffTime(int time)
		{
			if(time>10)
				time = 10;
			else if(time < 0)
				time = 0;

			ExecuteSimpleFmtCommand(instHandle, new byte[] { (byte)AM3Commands.SWITCHOFF_TIME,0, Convert.ToByte(time) });
		}
		
		public void PinControl(bool enabled)
		{
			// Convert.ToByte turns true into 1 and false into 0; that byte is the third byte of
			// the buffer.
			ExecuteSimpleFmtCommand(instHandle, new byte[] { (byte)AM3Commands.PIN_CONTROL,0, Convert.ToByte(enabled) });
		}

		/// <summary>
		/// Turns each tab-separated reply field into one byte, in order; a field that is not a
		/// number from 0 to 255 throws.
		/// </summary>
		public byte[] UnitFlags()
		{
			string response;
			string[] output;
			byte[] results;
			int handle = instHandle;
			byte[] tlvbuf = new byte[] { (byte)AM3Commands.UNIT_FLAGS, 0 };
			response = ExecuteFmtCommand(handle, tlvbuf);
			char[] delimiterChars = { '\t' };
			output = response.Split(delimiterChars);
			results = new byte[output.Length];
			int res = 0;
			for (int i = 0; i < output.Length; i++)
			{
				results[res++] = Convert.ToByte(output[i]);
			}
			return results;
		}

		public bool PinCheck()
		{
			int handle = instHandle;
			string response;
			byte[] tlvbuf = new byte[] { (byte)AM3Commands.PIN_CHECK, 0 };
			response = ExecuteFmtCommand(handle, tlvbuf);
			// The reply must parse as a single byte; any nonzero value such as "1" or "2" gives
			// true, and "0" gives false.
			return Convert.ToBoolean(Convert.ToByte(response));
		}

		/// <summary>
		/// Blocks the caller on two modal prompts and a three-second sleep. Cancelling the first
		/// prompt sends nothing, and cancelling the second leaves the black calibration done
		/// without the white one.
		/// </summary>
		public void Calibrate()
		{
			// black
			if(MessageBox.Show(null, "Measure black calibration standard","Automatchic3 color calibration",MessageBoxButtons.OKCancel,MessageBoxIcon.Information)==DialogResult.Cancel)
				return;
			ExecuteSimpleFmtCommand(instHandle, new byte[]{(byte)AM3Commands.COLOR_BLACK_CALIBRATION, 0});
			// wait for measurement
			Thread.Sleep(3000); // this needs to be several seconds
			// white
			if(MessageBox.Show(null, "Measure white calibration standard","Automatchic3 color calibration",MessageBoxButtons.OKCancel,MessageBoxIcon.Information)==DialogResult.Cancel)
				return;
			// Sent only after the user confirms the white prompt. No follow-up status check is
			// made here; the GetCalibrationStatus methods can be used for that.
			ExecuteSimpleFmtCommand(instHandle, new byte[]{(byte)AM3Commands.COLOR_WHITE_CALIBRATION, 0});
		}
		
        /// <summary>
        /// Reads the first field of the CALIBRATION_STATUS reply. The check compares text, so any
        /// field other than exactly "0" (even "00") counts as calibrated.
        /// </summary>
        public bool GetCalibrationStatusBlack()
		{
			int handle = instHandle;
			string response;
			string[] output;
			byte[] tlvbuf =new byte[] { (byte)AM3Commands.CALIBRATION_STATUS, 0 };
			response = ExecuteFmtCommand(handle, tlvbuf);

			char[] delimiterChars = { '\t' };
			output = response.Split(delimiterChars);

			if(output[0]!="0")
				return true;
			
			return false;
		}

        /// <summary>
        /// Sends the same query as GetCalibrationStatusBlack but reads the second field; a reply
        /// with a single field throws IndexOutOfRangeException.
        /// </summary>
        public bool GetCalibrationStatusWhite()
		{
			int handle = instHandle;
			string response;
			string[] output;
			byte[] tlvbuf =new byte[] { (byte)AM3Commands.CALIBRATION_STATUS, 0 };
			response = ExecuteFmtCommand(handle, tlvbuf);

			char[] delimiterChars = { '\t' };
			output = response.Split(delimiterChars);

			if(output[1]!="0")
				return true;
			
			return false;
		}
		
        /// <summary>
        /// Uses the same field layout and hex-to-decimal reading as ConvertLorvenexMacDateFormat.
        /// Math.Max lifts zero fields to the smallest legal values, so an all-zero reply gives
        /// 2000-01-01 00:00:00. A FormatException gives DateTime.MinValue, but a failed command or
        /// too few fields still throws.
        /// </summary>
        public DateTime GetColorCalibrationDate()
		{
			DateTime dateTime;
			try
			{
				int handle = instHandle;
				string response;
				string[] output;
				byte[] tlvbuf =new byte[] { (byte)AM3Commands.GET_COLOR_CALIBRATION_DATE, 0 };
				response = ExecuteFmtCommand(handle, tlvbuf);

				char[] delimiterChars = { '\t' };
				output = response.Split(delimiterChars);
				int[] res = new int[output.Length];

				for(int i=0; i<output.Length; ++i)
				{
					// Same BCD-style conversion as ConvertLorvenexMacDateFormat.
					res[i] = Convert.ToInt32(string.Format("{0:x}",Convert.ToInt32(output[i])));
				}
				dateTime  = new DateTime(Math.Max(1,2000 + res[6]), Math.Max(1,res[5]), Math.Max(1,res[4]), Math.Max(0,res[2]), Math.Max(0,res[1]), Math.Max(0,res[0]));
			}
			catch(FormatException)
			{
				dateTime = DateTime.MinValue;
			}
			return dateTime;
		}
        /// <summary>
        /// Measures surface temperature
        /// </summary>
		public void MeasureTemperatureSurface()
		{
			// Only starts the surface temperature reading and checks the status; the value is
			// fetched afterwards with GetTemperatureSurface.
			ExecuteSimpleFmtCommand(instHandle,new byte[]{(byte)AM3Commands.MEASURE_TEMPERATURE_SURFACE});
		}
        /// <summary>
        /// Gets surface temperature
        /// </summary>
		public double GetTemperatureSurface()
		{
			int handle = instHandle;
			string response;
			// These bytes are GET_TEMPERATURE_SURFACE (263 = 0x107) split into low byte 7 and high
			// byte 1.
			byte[] tlvbuf = new byte[] { 7, 0x01 };
			response = ExecuteFmtCommand(handle, tlvbuf);
			// InvariantCulture makes "23.5" parse with a dot on any system locale.
			return Convert.ToDouble(response, CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Starts a measurement, then asks the device for its spectro error word. A nonzero word
		/// throws IOException, so the spectrum should only be read after this returns.
		/// </summary>
		public void Measure()
		{
			ExecuteSimpleFmtCommand(instHandle, new byte[]{ (byte)AM3Commands.MEASURE, 0 });
			CheckLastSpectroMeasurementError();
		}

		public void CheckLastSpectroMeasurementError()
		{
			int handle = instHandle;

			byte[] tlvbuf =new byte[] { (byte)AM3Commands.CHECK_SPECTRO_ERROR, 0 };
			string response = ExecuteFmtCommand(handle, tlvbuf);
			// The reply is read as a UInt32. For example "3" sets bits 0 and 1 and gives "Error:
			// Motor defect - Pins were not pressed", with the messages in the order the checks
			// run.
			if(Convert.ToUInt32(response) != 0)
				throw new IOException(GetReadingErrorDescription(Convert.ToUInt32(response)));
		}

		/// <summary>
		/// Sends GET_SPECTRUM with its own retry loop of up to 50 tries and no caller trace. It
		/// then splits the reply into three equal blocks, one per measuring geometry, and divides
		/// each value by 100.
		/// </summary>
		public unsafe ReflectionMeasurement GetReflectionSpectrum()
		{
			int iRetChars=0;
            uint iErr = 0;
			byte[] tlvbuf = new byte[]{(byte)AM3Commands.GET_SPECTRUM, 0};
			StringBuilder msgout = new StringBuilder(USB_MAXRES);
            int retryCounter = 0;
            do
            {
                fixed (byte* command = tlvbuf)
                {
                    ++retryCounter;
                    iErr = NativeMethods.sicUSBFmtCommand(instHandle, command, tlvbuf.Length, msgout, USB_MAXRES, ref iRetChars);
                    if (iErr == 0 && iRetChars > 0)
                        break;
                }
            } while (retryCounter < 50);

            Trace.WriteLineIf(dataSwitch.Enabled, DateTime.Now.ToString() + " -- Command GETAM3REFLECTIONSPECTRUM was executed " + retryCounter + " times");
			Trace.Flush();

            if (!ValidateCmdOutput(iErr, iRetChars))
                throw new LorvenexMacInstrumentException("Error during measurement: " + GetDLLErrorDescription(iErr, iRetChars));
			string responseString = msgout.ToString();
			string[] str = responseString.Split('\t');
			
            ReflectionMeasurement spec = new ReflectionMeasurement();
            // Reads instrumentInfo, so the driver must have been opened through OpenPort.
            spec.InstrumentID = instrumentInfo.SerialNR.ToString();
            spec.MeasuredDate = DateTime.Now;
            spec.NormalizedFlag = true;
            spec.SetDimension("InstrumentID", true, instrumentInfo.Id);
            spec.SetDimension("InstrumentSerialNr", true, instrumentInfo.SerialNR);
            spec.SetDimension("InstrumentType", true, instrumentInfo.Type);
            spec.SetDimension("InstrumentSubType", true, instrumentInfo.Subtype);
            ReflectionGeometry refGeometry;
            // 16 or 31
            int amount = str.Length / 3;
            // Fields divided by three decide the range: 48 fields give 16 values on the 20 nm
            // range. Any other count, such as 93 fields giving 31 values, stays on the 10 nm
            // range.
            TRange range = TRange.Default10nm;
            if (amount == 16)
            {
                range = TRange.Default20nm;
            }
            double[] values = new double[amount];

            // The blocks are taken in the reply's order for the 45/-20, 45/0 and 45/65 geometries.
            refGeometry = spec.Geometries.Add(45, -20, 0);
            for (int i = 0; i < amount; ++i)
            {
                // Reply values are read with InvariantCulture and divided by 100, so "85.3"
                // becomes 0.853.
                values[i] = Convert.ToDouble(str[i], CultureInfo.InvariantCulture) / 100;
            }
            refGeometry.ReflectionValues.Add(range, values);

            // k continues past the first block, so the second block starts at index amount and the
            // third at 2 × amount.
            int k = amount;
            refGeometry = spec.Geometries.Add(45, 0, 0);
            for (int i = 0; i < amount; ++i)
            {
                values[i] = Convert.ToDouble(str[k], CultureInfo.InvariantCulture) / 100;
                ++k;
            }
            refGeometry.ReflectionValues.Add(range, values);
            refGeometry = spec.Geometries.Add(45, 65, 0);
            for (int i = 0; i < amount; ++i)
            {
                values[i] = Convert.ToDouble(str[k], CultureInfo.InvariantCulture) / 100;
                ++k;
            }
			refGeometry.ReflectionValues.Add(range, values);
			return spec;
		}

		/// <summary>
		/// Fills three rows of 16 values from the first 48 reply fields in order; extra fields are
		/// ignored, and fewer than 48 throw IndexOutOfRangeException.
		/// </summary>
		public double[][] GetVoltages()
		{
			int handle = instHandle;
			string response;
			string[] output;
			double[][] results;
			byte[] tlvbuf = new byte[] { (byte)AM3Commands.GET_VOLTAGES, 0 };
			response = ExecuteFmtCommand (handle, tlvbuf);
			
			char[] delimiterChars = { '\t' };
			output = response.Split (delimiterChars);
			results = new double[3][];
			int res = 0;
			for (int i = 0; i < 3; i++) 
			{
				results[i] = new double[16];
				for(int j = 0; j < 16;j++)
				{
					results[i][j] = Convert.ToDouble(output[res++], CultureInfo.InvariantCulture);
				}
			}
			return results;
		}
        #endregion methods

        #region Protected functions

        /// <summary>
        /// Pins the command buffer once and retries up to 50 times until the status is zero and
        /// some characters come back. The status and length from the last try are what get
        /// validated.
        /// </summary>
        private static unsafe string ExecuteFmtCommand(int handle, byte[] command)
        {
            int iRetChars = 0;
            uint iErr = 0;
            StringBuilder msgout = new StringBuilder(USB_MAXRES);
            int retryCounter = 0;

            fixed (byte* ptr = command)
            {
                do
                {
                    ++retryCounter;
                    iErr = NativeMethods.sicUSBFmtCommand(handle, ptr, command.Length, msgout, USB_MAXRES, ref iRetChars);
                    if (iErr == 0 && iRetChars > 0)
                        break;
                } while (retryCounter < 50);
            }


            // Skipping one frame makes frame 0 the calling driver method, so a PinCheck call is
            // traced with the name PinCheck and the bytes "37,0".
            StackTrace stackTrace = new StackTrace(1);
            StackFrame frame = stackTrace.GetFrame(0);
            StringBuilder str = new StringBuilder(frame.GetMethod().Name);
            str.Append(" ");
            ParameterInfo[] parms = frame.GetMethod().GetParameters();
            foreach (ParameterInfo p in parms)
            {
                str.Append(p.Name + " " + p.DefaultValue);
            }
            str.Append(" byte[]: ");
            foreach (byte b in command)
            {
                str.Append(b + ",");
            }

            // TrimEnd removes the comma left after the last command byte.
            Trace.WriteLineIf(dataSwitch.Enabled, DateTime.Now.ToString() + " -- command " + str.ToString().TrimEnd(',') + " was executed " + retryCounter + " times");
            Trace.Flush();

            if (!ValidateCmdOutput(iErr, iRetChars))
                throw new LorvenexMacInstrumentException("Error during measurement: " + GetDLLErrorDescription(iErr, iRetChars));
            // Returns the whole buffer, without cutting it to iRetChars.
            return msgout.ToString();
        }

        /// <summary>
        /// Retries only while the status is nonzero, so a zero status ends the loop even with an
        /// empty reply. The reply text is discarded.
        /// </summary>
        private static unsafe void ExecuteSimpleFmtCommand(int handle, byte[] command)
        {
            int iRetChars = 0;
            int retryCounter = 0;           // Break if number of loops reaches 50.
            uint iErr;
            StringBuilder msgout = new StringBuilder(USB_MAXRES);

            fixed (byte* ptr = command)
            {
                do
                {
                    ++retryCounter;
                    iErr = NativeMethods.sicUSBFmtCommand(handle, ptr, command.Length, msgout, USB_MAXRES, ref iRetChars);
                } while (iErr != 0 && retryCounter < 50);
            }

            StackTrace stackTrace = new StackTrace(1);
            StackFrame frame = stackTrace.GetFrame(0);
            StringBuilder str = new StringBuilder(frame.GetMethod().Name).Append(" ");
            ParameterInfo[] parms = frame.GetMethod().GetParameters();
            foreach (ParameterInfo p in parms)
            {
                str.Append(p.Name + " " + p.DefaultValue);
            }
            str.Append(" byte[]: ");
            foreach (byte b in command)
            {
                str.Append(b).Append(",");
            }

            Trace.WriteLineIf(dataSwitch.Enabled, DateTime.Now.ToString() + " -- command " + str.ToString().TrimEnd(',') + " was executed " + retryCounter + " times");
            Trace.Flush();

            // Uses the simple check, so an empty reply with a zero status counts as success here.
            if (!ValidateSimpleCmdOutput(iErr))
                throw new LorvenexMacInstrumentException("Error during measurement: " + GetDLLErrorDescription(iErr, iRetChars));
        }

        private bool MeasurementAvailable()
        {
			int handle = instHandle;
			string response;
			byte[] tlvbuf = new byte[] { (byte)AM3Commands.MEAS_STATE, 0 };
			response = ExecuteFmtCommand(handle, tlvbuf);
			// The reply must parse as one byte; any nonzero value means true.
			return Convert.ToBoolean(Convert.ToByte(response));
		}

		#endregion Protected functions

		#region Worklist functions

		public string GetWorklistItem(int index)
		{
			int handle = instHandle;
			// The first byte selects the worklist operation and the index follows as low then high
			// byte: 300 is sent as 44, 1. A negative index or one of 65536 or more makes
			// Convert.ToByte throw OverflowException.
			byte[] tlvbuf = new byte[] { 1, 0x15, Convert.ToByte(index%256), Convert.ToByte(index/256) };
			return ExecuteFmtCommand(handle, tlvbuf);
		}

		public int GetWorklistItemCount()
		{
			int handle = instHandle;
			byte[] tlvbuf = new byte[] { 0,0x15 };
			string response = ExecuteFmtCommand(handle, tlvbuf);
			// The reply is parsed as one integer; any other text throws FormatException.
			return Convert.ToInt32(response);
		}

		public void DeleteWorklistItems()
		{
			int handle = instHandle;
			byte[] tlvbuf = new byte[] { 14, 0x15 };
			// Uses the same second byte as the other worklist buffers with 14 as the first byte;
			// only the status is checked.
			ExecuteSimpleFmtCommand(handle, tlvbuf);
		}

		#endregion Worklist Functions

		#region Error description functions

		/// <summary>
		/// A zero status gives "Ok", or the no-reply text when the length is zero. Otherwise a
		/// nonzero upper half takes precedence: 0x00020000 gives "CommandNotavailable", and
		/// 0x00000204 gives "ResponseNotValid".
		/// </summary>
		public static string GetDLLErrorDescription(uint errorNumber, int length)
		{
			if (errorNumber == 0)
			{
				if (length != 0)
					return "Ok";
				return "No reply from Lorvenex instrument. \n Check instrument connection.";
			}

			// The halves are typed as ushort because Enum.IsDefined needs a value of the enum's
			// underlying type, which is ushort for both enums.
			ushort lowerByte = (ushort)(errorNumber & 0xFFFF);
			ushort upperByte = (ushort)((errorNumber & 0xFFFF0000) >> 16);

			if (upperByte != 0)
			{
				if (Enum.IsDefined(typeof(DeviceError), upperByte) == false)
					return "Unknown error (" + upperByte + ")";

				return ((DeviceError)upperByte).ToString();
			}

			if (Enum.IsDefined(typeof(ProtocolError), lowerByte) == false)
				return "Unknown error (" + lowerByte + ")";

			return ((ProtocolError)lowerByte).ToString();
		}

		/// <summary>
		/// Convert.ToUInt32 throws OverflowException for values above uint.MaxValue. The text lists
		/// each known flag in the order checked below, and any bits left over are reported as a
		/// number: 0x80000 gives "Error: Unknown error(s) detected (524288)". A value of 0 gives
		/// just "Error: ".
		/// </summary>
		public static string GetReadingErrorDescription(ulong errorNumber)
		{
			uint error = Convert.ToUInt32(errorNumber);
			StringBuilder resultString = new StringBuilder();
			CheckReadingError(ref error, MeasurementError.AmbientLightDetection, resultString,"Ambient Light Detected");
			CheckReadingError(ref error, MeasurementError.AnodeShifted, resultString,"LED defect, anode shifted");
			CheckReadingError(ref error, MeasurementError.BatteryEmpty, resultString,"Battery Empty");
			CheckReadingError(ref error, MeasurementError.BatteryLow, resultString,"Battery Low");
			CheckReadingError(ref error, MeasurementError.CalibrationIntervalExpired, resultString,"Calibration interval expired");
			CheckReadingError(ref error, MeasurementError.CyanCheckIntervalExpired, resultString,"Cyan check interval expired");
            CheckReadingError(ref error, MeasurementError.CameraDefect, resultString, "Camera defect");
            CheckReadingError(ref error, MeasurementError.ErrorCalibSpectroLightTrap, resultString,"Calibration error spectro light trap");
			CheckReadingError(ref error, MeasurementError.ErrorCalibSpectroWhiteTile, resultString,"Calibration error spectro white tile");
			CheckReadingError(ref error, MeasurementError.ErrorCameraWhiteClibration, resultString,"Calibration error camera white tile");
			CheckReadingError(ref error, MeasurementError.FGPADeffect, resultString,"FPGA defect");
            CheckReadingError(ref error, MeasurementError.LEDDefect, resultString, "LED defect");
			CheckReadingError(ref error, MeasurementError.LEDReadingTooLow, resultString,"LED reading too low");
			CheckReadingError(ref error, MeasurementError.SpectroErrorCyanTile, resultString,"Spectro check cyan tile error");
			CheckReadingError(ref error, MeasurementError.MotorDefect, resultString,"Motor defect");
			CheckReadingError(ref error, MeasurementError.MotorEncoderDefect, resultString,"Motor encoder defect");
			CheckReadingError(ref error, MeasurementError.MotorLightBarrier, resultString,"Motor light barrier error");
			CheckReadingError(ref error, MeasurementError.MotorPositionNotFound, resultString,"Motor position not found");
			CheckReadingError(ref error, MeasurementError.PinsNotPressed, resultString,"Pins were not pressed");
			CheckReadingError(ref error, MeasurementError.UnitNotCalibrated, resultString,"Unit not calibrated");
			CheckReadingError(ref error, MeasurementError.UnitTempTooLow, resultString,"Unit temperature too low");
			CheckReadingError(ref error, MeasurementError.SurfaceTemperatureTooHighLow, resultString,"Surface temperature too high");
            if (error != 0)
			{
				if(resultString.Length > 0)
					resultString.Append(" - ");
				resultString.Append("Unknown error(s) detected (" + error + ")");
			}
			// The prefix is inserted last so that the separator checks above see an empty builder
			// before the first message.
			resultString.Insert(0, "Error: ");
			return resultString.ToString();
		}

		/// <summary>
		/// Appends the message with a " - " separator when the flag is set, and clears that bit in
		/// errors, so only unnamed bits remain for the caller to report.
		/// </summary>
		static void CheckReadingError(ref uint errors, MeasurementError error, StringBuilder list, string message)
		{
			if ((errors & (uint)error) != 0)
			{
				if(list.Length > 0 )
					list.Append(" - ");
				list.Append(message);
				errors = errors & ~(uint)error;
			}
		}
		#endregion Error description functions
	}
    #endregion AM3 class
}
