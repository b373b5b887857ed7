/*
 * Checks the static error-text helpers of both drivers: a DLL code's nonzero high-word device
 * error wins over its low-word protocol error, and a reading error lists each known flag, then the
 * leftover unknown bits as a number.
 */
using System;
using BRAMENEX.LANTALIA.InstrumentDriver;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
	public class ErrorDescriptionTests
	{
		[Fact]
		public void DllErrorDescriptionDecodesDeviceBeforeProtocolError()
		{
			Assert.Equal("Ok", LorvenexMac.GetDLLErrorDescription(0, 5));
			Assert.StartsWith("No reply", Automatchic3.GetDLLErrorDescription(0, 0));
			Assert.Equal("InvalidParameter", LorvenexMac.GetDLLErrorDescription(0x00030102, 0));
			Assert.Equal("NoUnit", LorvenexMac.GetDLLErrorDescription(0x102, 0));
			Assert.Equal("Unknown error (9)", Automatchic3.GetDLLErrorDescription(0x00090000, 0));
		}

		[Fact]
		public void ReadingErrorDescriptionNamesEachFlagAndTheUnknownRest()
		{
			Assert.Equal("The following error(s) occured during last measurement: Pins were not pressed - Unknown error(s) detected (8388608)",
				LorvenexMac.GetReadingErrorDescription(0x00800001));
			// 0x100000000 needs 33 bits, so the conversion overflows instead of truncating.
			Assert.Throws<OverflowException>(() => Automatchic3.GetReadingErrorDescription(0x100000000));
		}
	}
}
