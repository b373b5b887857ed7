using System;
using System.Collections;
using System.Collections.Generic;
using BRAMENEX.LANTALIA.Standards.ColorDescriptors;

namespace BRAMENEX.LANTALIA.Standards.BaseBEOL
{
	/// <summary>
	/// The geometries of a measurement, in the order they were added.
	/// </summary>
	public class ReflectionGeometryCollection : IEnumerable<ReflectionGeometry>
	{
		private readonly List<ReflectionGeometry> items = new List<ReflectionGeometry>();

		/// <summary>
		/// Adds a new, empty geometry with the given angles and returns it.
		/// </summary>
		public ReflectionGeometry Add(int illumination, int aspecular, int azimuth)
		{
			return Add(new ReflectionGeometry(illumination, aspecular, azimuth));
		}

		public ReflectionGeometry Add(ReflectionGeometry geometry)
		{
			items.Add(geometry);
			return geometry;
		}

		public IEnumerator<ReflectionGeometry> GetEnumerator()
		{
			return items.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}

	/// <summary>
	/// The reflection values of one geometry per wavelength range.
	/// </summary>
	public class ReflectionValueCollection : IEnumerable<KeyValuePair<TRange, double[]>>
	{
		private readonly Dictionary<TRange, double[]> values = new Dictionary<TRange, double[]>();

		/// <summary>
		/// Stores a copy of the values, so the caller may reuse its array.
		/// </summary>
		public void Add(TRange range, double[] reflectionValues)
		{
			values[range] = (double[])reflectionValues.Clone();
		}

		public double[] this[TRange range]
		{
			get { return values[range]; }
		}

		public IEnumerator<KeyValuePair<TRange, double[]>> GetEnumerator()
		{
			return values.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}
}
