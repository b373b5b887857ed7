using System;
using System.Collections.Generic;
using BRAMENEX.LANTALIA.Standards.BaseBEOL;

namespace BRAMENEX.LANTALIA.Standards.ColorDescriptors
{
	/// <summary>
	/// One measured reflection spectrum: the geometries it was measured in and, per geometry,
	/// the reflection values per wavelength range.
	/// </summary>
	public class ReflectionMeasurement
	{
		private readonly Dictionary<string, object> dimensions = new Dictionary<string, object>();
		private readonly ReflectionGeometryCollection geometries = new ReflectionGeometryCollection();

		public string InstrumentID { get; set; }

		public DateTime MeasuredDate { get; set; }

		public bool NormalizedFlag { get; set; }

		public ReflectionGeometryCollection Geometries
		{
			get { return geometries; }
		}

		/// <summary>
		/// Stores a named property of the measurement, such as the instrument's serial number.
		/// </summary>
		public void SetDimension(string name, bool isKey, object value)
		{
			dimensions[name] = value;
		}
	}

	/// <summary>
	/// A measurement geometry given by its three angles, with its reflection values.
	/// </summary>
	public class ReflectionGeometry
	{
		private readonly int[] angles;
		private readonly ReflectionValueCollection reflectionValues = new ReflectionValueCollection();

		public ReflectionGeometry() : this(0, 0, 0)
		{
		}

		internal ReflectionGeometry(int illumination, int aspecular, int azimuth)
		{
			angles = new[] { illumination, aspecular, azimuth };
		}

		public ReflectionValueCollection ReflectionValues
		{
			get { return reflectionValues; }
		}

		/// <summary>
		/// Returns an independent copy: changing either geometry's values leaves the other as it is.
		/// </summary>
		public ReflectionGeometry Copy()
		{
			var copy = new ReflectionGeometry(angles[0], angles[1], angles[2]);
			foreach (var entry in reflectionValues)
				copy.reflectionValues.Add(entry.Key, entry.Value);
			return copy;
		}
	}
}
