/*
 * Lists the connected Automatchic3 and LorvenexMac units, then opens the first LorvenexMac, prints
 * its identity, takes one measurement and prints each geometry's reflection values with three
 * decimals in invariant culture.
 */
using System;
using System.Globalization;
using System.Linq;
using BRAMENEX.LANTALIA.InstrumentDriver;
using BRAMENEX.LANTALIA.Standards.ColorDescriptors;

namespace BRAMENEX.LANTALIA.InstrumentDriver.Example
{
	/// <summary>
	/// Lists the connected instruments of both kinds, opens the first LorvenexMac and prints its
	/// info and a measured reflection spectrum.
	/// </summary>
	public static class Example
	{
		public static void Main()
		{
			foreach (var am3 in Automatchic3.ListInstruments())
				Console.WriteLine("AM 3          serial {0}, port {1}, firmware {2}", am3.SerialNR, am3.UsbPort, am3.FirmwareVersion);
			foreach (var mac in LorvenexMac.ListInstruments())
				Console.WriteLine("LORVENEX-mac  serial {0}, port {1}", mac.SerialNR, mac.UsbPort);

			// The using block disposes the instrument on every exit, including the early return
			// below, and disposing leaves it disconnected.
			using (var instrument = new LorvenexMac())
			{
				instrument.OpenPort();
				// When the listed units include no LorvenexMac, OpenPort leaves Connected false
				// instead of throwing, so this check is the guard before any command is sent.
				if (!instrument.Connected)
				{
					Console.WriteLine("No LORVENEX-mac connected.");
					return;
				}
				var info = instrument.GetInstrumentInfo();
				Console.WriteLine("Opened {0} {1}: catalog {2}, firmware {3}, camera {4}", info.Id, info.SerialNR, info.CatalogNr, info.FirmwareVersion, info.CameraVersion);

				instrument.Measure();
				// The LorvenexMac type yields six geometries of 31 values each, the 400 to 700 nm
				// range in 10 nm steps.
				ReflectionMeasurement spectrum = instrument.GetReflectionSpectrum(LorvenexMac.MeasurementType.LorvenexMac);
				int number = 0;
				foreach (var geometry in spectrum.Geometries)
					foreach (var values in geometry.ReflectionValues)
						Console.WriteLine("Geometry {0}: {1}", ++number, string.Join(" ", values.Value.Select(v => v.ToString("0.000", CultureInfo.InvariantCulture))));
			}
		}
	}
}
