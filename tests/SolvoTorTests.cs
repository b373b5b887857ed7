/*
 * Exercises the transfer library's static TalleToHandler calls and the LorvenexUpdate entry point
 * against a scratch folder in the temp directory. Each test instance creates Firmware and
 * LanguageFiles folders holding one German language file, and Dispose deletes them again. After
 * each call, GetLastErrorCode is read to check the error that call left behind.
 */
using System;
using System.IO;
using SolvoTor;
using Xunit;

namespace Tests
{
	/// <summary>
	/// The transfer library and LorvenexUpdate.exe against the transfer module stand-in.
	/// </summary>
	public class SolvoTorTests : IDisposable
	{
		private readonly string firmware;
		private readonly string languages;

		public SolvoTorTests()
		{
			// Both folders sit under one root, so Dispose can remove everything by deleting the
			// parent of the firmware folder.
			var root = Path.Combine(Path.GetTempPath(), "solvotor-tests");
			firmware = Path.Combine(root, "Firmware");
			languages = Path.Combine(root, "LanguageFiles");
			Directory.CreateDirectory(firmware);
			Directory.CreateDirectory(languages);
			File.WriteAllText(Path.Combine(languages, "Deutsch.txt"), "Deutsch\n049\n");
		}

		public void Dispose()
		{
			Directory.Delete(Path.GetDirectoryName(firmware), true);
		}

		[Fact]
		public void UpdateFirmware()
		{
			Assert.True(TalleToHandler.UpdateFirmware(3, firmware));
			Assert.Equal(ErrorCode.NoError, TalleToHandler.GetLastErrorCode());
			Assert.False(TalleToHandler.UpdateFirmware(0, firmware));
			Assert.Equal(ErrorCode.NoValidPortNumber, TalleToHandler.GetLastErrorCode());
		}

		[Fact]
		public void UpdateFirmwareAndLanguage()
		{
			Assert.True(TalleToHandler.UpdateFirmware(3, firmware, languages, LanguageFileCode.German));
			// Appending -missing names a folder that does not exist, which the call reports as
			// FileError.
			Assert.False(TalleToHandler.UpdateFirmware(3, firmware, languages + "-missing", LanguageFileCode.German));
			Assert.Equal(ErrorCode.FileError, TalleToHandler.GetLastErrorCode());
		}

		[Fact]
		public void UploadLanguageFileByCode()
		{
			Assert.True(TalleToHandler.UploadLanguageFile(3, languages, LanguageFileCode.German, LanguageFileCode.English, InstrumentDateFormat.Japanese));
			// The cast value 3 is rejected with InvalidParameter, while the Japanese format
			// passes.
			Assert.False(TalleToHandler.UploadLanguageFile(3, languages, LanguageFileCode.German, LanguageFileCode.English, (InstrumentDateFormat)3));
			Assert.Equal(ErrorCode.InvalidParameter, TalleToHandler.GetLastErrorCode());
		}

		[Fact]
		public void UploadLanguageFileByName()
		{
			Assert.True(TalleToHandler.UploadLanguageFile(3, languages, "Deutsch.txt", InstrumentDateFormat.German));
			Assert.False(TalleToHandler.UploadLanguageFile(3, languages, "Suomi.txt", InstrumentDateFormat.German));
			Assert.Equal(ErrorCode.FileError, TalleToHandler.GetLastErrorCode());
		}

		[Theory]
		[InlineData("0", "Deutsch.txt", "Firmware update: NoError\n")]
		[InlineData("1", "Deutsch.txt", "Language update: NoError\n")]
		[InlineData("2", "Suomi.txt", "Firmware update: NoError\nLanguage update: FileError\n")]
		public void LorvenexUpdateWritesOneResultLinePerTask(string task, string languageFile, string log)
		{
			var processLog = Path.Combine(Path.GetDirectoryName(firmware), "FW.LOG");
			// Arguments are firmware folder, language folder, log path, language file, "USA", task
			// and port. Task 2 runs both updates, so a missing language file still lets the
			// firmware line report NoError.
			Assert.Equal(0, LorvenexUpdate.Main(new[] { firmware, languages, processLog, languageFile, "USA", task, "3" }));
			Assert.Equal(log, File.ReadAllText(processLog).Replace("\r\n", "\n"));
		}
	}
}
