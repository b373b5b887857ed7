/*
 * Declares the entry points of a native USB library and the data types that hold instrument
 * identity, firmware details and texture measurement results. Devices are listed as a string of
 * serial numbers, opened by serial number into an integer handle, driven through that handle with
 * formatted or raw command buffers, and then closed. LorvenexMacData holds fixed identity fields,
 * and LorvenexMacDetailData adds version strings that can be set after construction. TextureValues
 * and TextureValuesOEM carry read-only doubles that can be flattened to arrays, formatted as text,
 * or serialized by name. LorvenexMacException is an abstract base, so only a subclass can be
 * thrown.
 */
using System;
using System.Text;
using System.Windows.Forms;
using System.Runtime.InteropServices;


/* All commands return the value 0 for success or another error code if something went wrong. */

namespace BRAMENEX.LANTALIA.InstrumentDriver
{
	/// <summary>
	/// LorvenexMacLib driver for LorvenexMac II.
	/// </summary>
	public sealed class NativeMethods
	{
		/// <summary>
		/// A bare file name, so Windows searches its usual DLL search path when the first extern is
		/// called; if the library is missing, that call throws DllNotFoundException, not this
		/// class's load.
		/// </summary>
		private const string DllPath = "bykusbcom.dll";

		// Use ANSI character interface for simpler interfacing with the driver.
	
		/// <summary>
		/// Gets string with serial numbers of available instruments. 
		/// Separated with ";", ending with "no" or "serial number", respectively.
		/// </summary>
		[DllImport(DllPath, CharSet=CharSet.Ansi)]
		public static extern uint sicUSBListDevices(StringBuilder pRes, int dwMaxRes, ref int pdwBytesWritten);


		/// <summary>
		/// Open LorvenexMac by its serial number.
		/// </summary>
		[DllImport(DllPath, CharSet=CharSet.Ansi)]
		public static extern uint sicUSBOpen(int serialNr, ref int handle);

		/// <summary>
		/// Closes LorvenexMac by its handle.
		/// </summary>
		[DllImport(DllPath, CharSet=CharSet.Ansi)]
		public static extern uint sicUSBClose(int handle);


		/// <summary>
		/// Sends and receives a STring/Command to/from LorvenexMac and checks for ack and ETX. 
		/// </summary>
		[DllImport(DllPath, CharSet=CharSet.Ansi)]
		public static unsafe extern uint sicUSBFmtCommand(
			int instrumentHandle,
			byte * pCmd,
			int dwCmdLen,
			StringBuilder pRes,
			int dwMaxRes,
			ref int pdwBytesWritten);
		

		/// <summary>
		/// Sends and receives data to/from LorvenexMac without any care about the content
		/// (except for waiting for the ETX).
		/// </summary>
		[DllImport(DllPath, CharSet=CharSet.Ansi)]
		public static unsafe extern uint sicUSBRawCommand(
			int instrumentHandle,
			byte * pCmd,
			int    dwCmdLen,
			byte * pRes,
			int    dwMaxRes,
			ref int pdwBytesWritten);

		/// <summary>
		/// A private constructor with no other instance members keeps the class from being created;
		/// all access goes through the static externs.
		/// </summary>
		private NativeMethods()
		{
		}

	}




	/// <summary>
	/// Common base class for LorvenexMac exceptions.
	/// </summary>
	[Serializable]
	public abstract class LorvenexMacException : System.IO.IOException
	{
		/// <summary>
		/// All constructors are protected, and the class derives from IOException, so a handler
		/// that catches IOException also catches every subclass of this type.
		/// </summary>
		protected LorvenexMacException()
		{
		}

		protected LorvenexMacException(string message)
			: base(message)
		{
		}

		protected LorvenexMacException(string message, Exception innerException)
			: base (message, innerException)
		{
		}
	}


	/// <summary>
	/// Store basic data for a single instrument.
	/// </summary>
	public class LorvenexMacData
	{
		/// <summary>
		/// These fields are assigned only in the constructor and have no setters, so an instance's
		/// identity cannot change after it is built.
		/// </summary>
		private string			instId;
		private byte			instPort;
		private byte			instType;
		private byte			instSubType;
		private int				instSerialNr;

		/// <summary>
		/// Instrument identification (manufacturer, device type, serial number)
		/// </summary>
		public string Id
		{
			get { return instId; }
		}

		public byte UsbPort
		{
			get { return instPort; }
		}

		public byte Type
		{
			get { return instType; }
		}

		public byte Subtype
		{
			get { return instSubType; }
		}

		public int SerialNR
		{
			get { return instSerialNr; }
		}

		/// <summary>
		/// Argument order differs from field order: port comes last, after serialNr. For example,
		/// new LorvenexMacData(id, 1, 2, 12345, 3) stores type 1, subtype 2, serial 12345 and port
		/// 3.
		/// </summary>
		public LorvenexMacData(string id, byte type, byte subtype, int serialNr, byte port)
		{
			this.instId = id;
			this.instType = type;
			this.instSubType = subtype;
			this.instSerialNr = serialNr;
			this.instPort	  = port;
		}
	}


	/// <summary>
	/// Serializable class for texture values.
	/// </summary>
	[Serializable]
	public class TextureValues : System.Runtime.Serialization.ISerializable
	{
		/// <summary>
		/// The five values have only getters, so after construction they are fixed, apart from
		/// deserialization.
		/// </summary>
		private double coarseness;
		private double diffuseCoarseness;
		private double glint25;
		private double glint45;
		private double glint75;
 
		public TextureValues(double coarseness, double diffuseCoarseness, double glint25, double glint45, double glint75)
		{
			this.coarseness			= coarseness;
			this.diffuseCoarseness	= diffuseCoarseness;
			this.glint25			= glint25;
			this.glint45			= glint45;
			this.glint75			= glint75;
		}

		/// <summary>
		/// Leaves all five values at 0.0. Deserialization uses the protected constructor, not this
		/// one.
		/// </summary>
		public TextureValues()
		{ }

		public double Coarseness
		{
			get { return coarseness; }
		}

		public double DiffuseCoarseness
		{
			get { return diffuseCoarseness; }
		}

		public double Glint25
		{
			get { return glint25; }
		}

		public double Glint45
		{
			get { return glint45; }
		}

		public double Glint75
		{
			get { return glint75; }
		}

		/// <summary>
		/// Builds a new five-element array on each call, in constructor order: [0] coarseness, [1]
		/// diffuse coarseness, [2] glint25, [3] glint45, [4] glint75. Changing the array does not
		/// change the object.
		/// </summary>
		public double[] ToDoubleArray()
		{
			var arrayRet = new double[5];
			arrayRet[0] = coarseness;
			arrayRet[1] = diffuseCoarseness;
			arrayRet[2] = glint25;
			arrayRet[3] = glint45;
			arrayRet[4] = glint75;		
            return arrayRet;
		}

		public override string ToString()
		{
			return string.Format("{0}\t{1}\t{2}\t{3}\t{4}", coarseness, diffuseCoarseness, glint25, glint45, glint75);
		}


		/// <summary>
		/// Reads each value by the key that GetObjectData writes, so the two key lists must stay
		/// the same. A missing key makes GetValue throw a SerializationException.
		/// </summary>
		protected TextureValues(System.Runtime.Serialization.SerializationInfo info,
		  System.Runtime.Serialization.StreamingContext context)
		{
			coarseness			= (double) info.GetValue("Coarseness", typeof(double));
			diffuseCoarseness	= (double) info.GetValue("DiffuseCoarseness", typeof(double));
			glint25				= (double) info.GetValue("Glint25", typeof(double));
			glint45				= (double) info.GetValue("Glint45", typeof(double));
			glint75				= (double) info.GetValue("Glint75", typeof(double));
		}

		/// <summary>
		/// Virtual, so a subclass can override it and add its own entries; such an override should
		/// call this method so the five base keys are still written.
		/// </summary>
		public virtual void GetObjectData(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext ctxt)
		{
			info.AddValue("Coarseness"			, this.coarseness);
			info.AddValue("DiffuseCoarseness"	, this.diffuseCoarseness);
			info.AddValue("Glint25"				, this.glint25);
			info.AddValue("Glint45"				, this.glint45);
			info.AddValue("Glint75"				, this.glint75);
		}
	}

	/// <summary>
	/// Serializable class for Texture OEM values.
	/// </summary>
	[Serializable]
	public class TextureValuesOEM : System.Runtime.Serialization.ISerializable
	{
		private double graininess;
		private double sparkling15_G;
		private double sparkling15_a;
		private double sparkling15_i;
		private double sparkling45_G;
		private double sparkling45_a;
		private double sparkling45_i;
		private double sparkling75_G;
		private double sparkling75_a;
		private double sparkling75_i;
 
		/// <summary>
		/// Takes three values (G, a, i) for each angle in the order 15, 45, 75, then graininess.
		/// Swapping arguments compiles silently because all ten are doubles.
		/// </summary>
		public TextureValuesOEM(double sparkling15_G, double sparkling15_a, double sparkling15_i, 
			double sparkling45_G, double sparkling45_a, double sparkling45_i, 
			double sparkling75_G, double sparkling75_a, double sparkling75_i, 
			double graininess)
		{
			this.sparkling15_G			= sparkling15_G;
			this.sparkling15_a			= sparkling15_a;
			this.sparkling15_i			= sparkling15_i;
			this.sparkling45_G			= sparkling45_G;
			this.sparkling45_a			= sparkling45_a;
			this.sparkling45_i			= sparkling45_i;
			this.sparkling75_G			= sparkling75_G;
			this.sparkling75_a			= sparkling75_a;
			this.sparkling75_i			= sparkling75_i;
			this.graininess				= graininess;
		}

		public double Graininess
		{
			get { return graininess; }
		}

		public double Sparkling15_G
		{
			get { return sparkling15_G; }
		}

		public double Sparkling15_a
		{
			get { return sparkling15_a; }
		}

		public double Sparkling15_i
		{
			get { return sparkling15_i; }
		}

		public double Sparkling45_G
		{
			get { return sparkling45_G; }
		}

		public double Sparkling45_a
		{
			get { return sparkling45_a; }
		}

		public double Sparkling45_i
		{
			get { return sparkling45_i; }
		}

		public double Sparkling75_G
		{
			get { return sparkling75_G; }
		}

		public double Sparkling75_a
		{
			get { return sparkling75_a; }
		}

		public double Sparkling75_i
		{
			get { return sparkling75_i; }
		}

		/// <summary>
		/// Fills a new ten-element array: indices 0–2 hold angle 15 (G, a, i), 3–5 hold angle 45,
		/// 6–8 hold angle 75, and 9 holds graininess. For example, Sparkling45_i is at index 5.
		/// </summary>
		public double[] ToDoubleArray()
		{
			var arrayRet = new double[10];
			arrayRet[0] = sparkling15_G;
			arrayRet[1] = sparkling15_a;
			arrayRet[2] = sparkling15_i;
			arrayRet[3] = sparkling45_G;
			arrayRet[4] = sparkling45_a;
			arrayRet[5] = sparkling45_i;
			arrayRet[6] = sparkling75_G;
			arrayRet[7] = sparkling75_a;
			arrayRet[8] = sparkling75_i;
			arrayRet[9] = graininess;
            return arrayRet;
		}

		public override string ToString()
		{
			// Labels each value by name, unlike TextureValues.ToString, which prints bare
			// tab-separated numbers. Numbers are formatted with the current culture.
			return string.Format(
				"sparkling15_G: {0}, \t sparkling15_a: {1}, \t sparkling15_i: {2}, \t sparkling45_G: {3},\t sparkling45_a: {4},\t sparkling45_i: {5},\t sparkling75_G: {6},\t sparkling75_a: {7},\t sparkling75_i: {8},\t graininess: {9}",
				sparkling15_G, sparkling15_a, sparkling15_i, 
				sparkling45_G, sparkling45_a, sparkling45_i,
				sparkling75_G, sparkling75_a, sparkling75_i,
				graininess);
		}


		/// <summary>
		/// Values are looked up by key, so the order of reads here does not need to match the order
		/// of writes in GetObjectData; only the ten key strings must match.
		/// </summary>
		protected TextureValuesOEM(System.Runtime.Serialization.SerializationInfo info,
		  System.Runtime.Serialization.StreamingContext context)
		{
			graininess		= (double) info.GetValue("Graininess", typeof(double));
			sparkling15_G	= (double) info.GetValue("Sparkling15_G", typeof(double));
			sparkling15_a	= (double) info.GetValue("Sparkling15_a", typeof(double));
			sparkling15_i	= (double) info.GetValue("Sparkling15_i", typeof(double));
			sparkling45_G	= (double) info.GetValue("Sparkling45_G", typeof(double));
			sparkling45_a	= (double) info.GetValue("Sparkling45_a", typeof(double));
			sparkling45_i	= (double) info.GetValue("Sparkling45_i", typeof(double));
			sparkling75_G	= (double) info.GetValue("Sparkling75_G", typeof(double));
			sparkling75_a	= (double) info.GetValue("Sparkling75_a", typeof(double));
			sparkling75_i	= (double) info.GetValue("Sparkling75_i", typeof(double));
		}

		/// <summary>
		/// Writes graininess last, but since keys are read by name this order only affects the
		/// layout of the serialized stream.
		/// </summary>
		public virtual void GetObjectData(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext ctxt)
		{
			info.AddValue("Sparkling15_G",	sparkling15_G);			
			info.AddValue("Sparkling15_a",	sparkling15_a);			
			info.AddValue("Sparkling15_i",	sparkling15_i);			
			info.AddValue("Sparkling45_G",	sparkling45_G);			
			info.AddValue("Sparkling45_a",	sparkling45_a);			
			info.AddValue("Sparkling45_i",	sparkling45_i);
			info.AddValue("Sparkling75_G",	sparkling75_G);
			info.AddValue("Sparkling75_a",	sparkling75_a);
			info.AddValue("Sparkling75_i",	sparkling75_i);
			info.AddValue("Graininess",		graininess);			
		}
	}


	/// <summary>
	/// Detailed data for a single instrument.
	/// </summary>
	public class LorvenexMacDetailData : LorvenexMacData
	{
		/// <summary>
		/// Unlike the identity fields inherited from the base class, these version strings have
		/// public setters, so they can be filled in after the object exists.
		/// </summary>
		private string catalogNr;
		private string bootVersion;
		private string firmwareVersion;
		private string fpgaVersion;
		private string activeFirmware;
		private string cameraVersion;
		private string opticsVersion;

		public string CatalogNr
		{
			get { return catalogNr; }
			set { catalogNr = value; }
		}


		public string BootVersion
		{
			get { return bootVersion; }
			set { bootVersion = value; }
		}


		public string FirmwareVersion
		{
			get { return firmwareVersion; }
			set { firmwareVersion = value; }
		}

		public string FPGAVersion
		{
			get { return fpgaVersion; }
			set { fpgaVersion = value; }
		}

		public string ActiveFirmware
		{
			get { return activeFirmware; }
			set { activeFirmware = value; }
		}

		public string CameraVersion
		{
			get { return cameraVersion; }
			set { cameraVersion = value; }
		}

		public string OpticsVersion
		{
			get { return opticsVersion; }
			set { opticsVersion = value; }
		}

		/// <summary>
		/// The camera and optics parameters are stored in cameraVersion and opticsVersion; the
		/// other five strings map to fields of the same name.
		/// </summary>
		public LorvenexMacDetailData( string id, byte type, byte subtype, int serialNr, byte port,
			string catalogNr, string bootVersion, string firmwareVersion, string fpgaVersion, 
			string activeFirmware, string camera, string optics)
			: base(id, type, subtype, serialNr, port)
		{
			this.catalogNr = catalogNr;
			this.bootVersion = bootVersion;
			this.firmwareVersion = firmwareVersion;
			this.fpgaVersion = fpgaVersion;
			this.activeFirmware = activeFirmware;
			this.cameraVersion = camera;
			this.opticsVersion = optics;
		}

		/// <summary>
		/// Sets only the inherited identity; all seven version strings stay null until they are
		/// assigned through their setters.
		/// </summary>
		public LorvenexMacDetailData(string id, byte type, byte subtype, int serialNr, byte port)
			: base(id, type, subtype, serialNr, port)
		{ }

	}




}
