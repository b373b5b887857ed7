using System;

namespace BRAMENEX.LANTALIA.Standards
{
	/// <summary>
	/// A wavelength range of a reflection spectrum: from 400 nm to 700 nm in steps of the given
	/// width, so Count values per spectrum.
	/// </summary>
	public sealed class TRange
	{
		/// <summary>
		/// 400-700 nm in 10 nm steps, 31 values.
		/// </summary>
		public static readonly TRange Default10nm = new TRange(400, 700, 10);

		/// <summary>
		/// 400-700 nm in 20 nm steps, 16 values.
		/// </summary>
		public static readonly TRange Default20nm = new TRange(400, 700, 20);

		private readonly int count;

		private TRange(int start, int end, int step)
		{
			this.count = (end - start) / step + 1;
		}

		public int Count
		{
			get { return count; }
		}
	}
}
