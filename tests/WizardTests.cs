/*
 * Drives the TalleTo wizard through its own controls, with Replies supplying the instrument list
 * that the connect step reads. Each test resets the working folder and the reply file, and Dispose
 * releases the wizard and its open files before deleting the update folders.
 * ConnectFirstInstrument and RunUpdate build on each other to reach later pages. RunMain starts
 * the program's entry point on a thread of its own, with a timer recording and answering whatever
 * it opens.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using TalleTo;
using Xunit;

namespace Tests
{
	/// <summary>
	/// The wizard as Program.Main starts it, driven through its own controls. The wizard reads
	/// Firmware/ and LanguageFiles/ beside the running program (here the test host), and runs
	/// LorvenexUpdate.exe from the working folder (here the test output folder).
	/// </summary>
	public class WizardTests : IDisposable
	{
		/// <summary>
		/// This is the test output folder; tests that move the working folder away rely on Dispose
		/// and the constructor to return here.
		/// </summary>
		private readonly string outputFolder = AppDomain.CurrentDomain.BaseDirectory;
		/// <summary>
		/// Resolved beside the test host, so the files made here are the ones the wizard finds.
		/// </summary>
		private readonly string firmware = Path.Combine(Application.StartupPath, "Firmware");
		private readonly string languages = Path.Combine(Application.StartupPath, "LanguageFiles");
		private Wizard wizard;

		public WizardTests()
		{
			Environment.CurrentDirectory = outputFolder;
			Replies.Use(Replies.List);
		}

		public void Dispose()
		{
			Environment.CurrentDirectory = outputFolder;
			if (wizard != null && !wizard.IsDisposed)
				wizard.Dispose();
			// The wizard leaves the firmware and process log files open until collected.
			GC.Collect();
			// Waiting for finalizers lets the collected file handles close before the folders are
			// deleted.
			GC.WaitForPendingFinalizers();
			foreach (var folder in new[] { firmware, languages })
				if (Directory.Exists(folder))
					Directory.Delete(folder, true);
		}

		private T Find<T>(string name) where T : Control
		{
			// Searches nested controls too; Single fails the test if the name is missing or occurs
			// twice.
			return (T)wizard.Controls.Find(name, true).Single();
		}

		private void Click(string button)
		{
			// Enabled is asserted first because PerformClick on a disabled button does nothing
			// silently; DoEvents then processes what the click queued.
			Assert.True(Find<Button>(button).Enabled, button + " is disabled");
			Find<Button>(button).PerformClick();
			Application.DoEvents();
		}

		private static string VisiblePage(Form form)
		{
			// Exactly one page under wizardControl is expected to be visible, and its Name
			// identifies the current step.
			return form.Controls.Find("wizardControl", false).Single().Controls
				.OfType<CristiPotlog.Controls.WizardPage>().Single(p => p.Visible).Name;
		}

		/// <summary>
		/// Runs Program.Main on a thread of its own, as a new process would (the thread's end
		/// frees its single-instance mutex); a timer answers its message boxes and closes the
		/// wizard it opens, recording what each showed.
		/// </summary>
		private static List<string> RunMain()
		{
			var seen = new List<string>();
			Exception failure = null;
			var thread = new Thread(() =>
			{
				try
				{
					RunMain(seen);
				}
				catch (Exception e)
				{
					failure = e;
				}
			});
			thread.SetApartmentState(ApartmentState.STA);
			thread.Start();
			// An exception inside Main is carried back in failure, so the assert reports it on the
			// test thread.
			thread.Join();
			Assert.Null(failure);
			return seen;
		}

		private static void RunMain(List<string> seen)
		{
			using (var timer = new System.Windows.Forms.Timer { Interval = 200 })
			{
				timer.Tick += (s, e) =>
				{
					// Copying OpenForms to an array lets forms close during the loop without
					// changing the collection being walked.
					foreach (Form form in Application.OpenForms.Cast<Form>().ToArray())
					{
						if (form is Wizard)
						{
							seen.Add("wizard: " + VisiblePage(form));
							form.Close();
						}
						else if (form.Modal)
						{
							// The modal form's private string fields are read by reflection to
							// record its message along with its caption.
							var texts = form.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic)
								.Where(f => f.FieldType == typeof(string)).Select(f => f.GetValue(form));
							seen.Add("box: " + form.Text + ": " + string.Join(" ", texts));
							form.DialogResult = DialogResult.OK;
						}
					}
				};
				timer.Start();
				// Program and its Main are not public, so both are found by reflection; Invoke
				// returns when Main does.
				typeof(Wizard).Assembly.GetType("TalleTo.Program")
					.GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, null);
			}
		}

		[Fact]
		public void StartChecksTheFtdiDriverThenOpensTheWelcomePage()
		{
			Assert.Equal(new[] { "wizard: wizardPageHome" }, RunMain());

			var driverRows = Path.Combine(outputFolder, "Win32_PnPSignedDriver.txt");
			var shipped = File.ReadAllText(driverRows);
			try
			{
				File.WriteAllText(driverRows, "DriverProviderName\tDriverVersion\nFTDI\t1.4.9.0\n");
				var seen = Assert.Single(RunMain());
				Assert.StartsWith("box: Automatchic TalleTo ERROR", seen);
				Assert.Contains("FTDI driver may not be compatible", seen);
			}
			finally
			{
				File.WriteAllText(driverRows, shipped);
			}

			// The driver list is looked up in the working folder; from the temp folder it is not
			// found and the drivers are reported missing.
			Environment.CurrentDirectory = Path.GetTempPath();
			Assert.Contains("Missing required FTDI drivers", Assert.Single(RunMain()));

			// A second instance returns at once.
			bool created;
			// Holding the named mutex here makes Main find another instance and return without
			// showing anything.
			using (new Mutex(true, "TalleTo", out created))
				Assert.Empty(RunMain());
		}

		[Fact]
		public void ApplicationLanguageIsSavedAndCaptionsRelocalised()
		{
			wizard = new Wizard();
			wizard.Show();
			try
			{
				Find<Label>("lbl_portnumber").Text = "stale";
				Find<ComboBox>("cboApplicationLanguage").SelectedValue = "de-DE";
				Assert.Equal("de-DE", TalleTo.Properties.Settings.Default.Language);
				Assert.Equal("de-DE", Thread.CurrentThread.CurrentUICulture.Name);
				// No German texts ship, so the captions fall back to English.
				Assert.Equal("Instrument Port Number", Find<Label>("lbl_portnumber").Text);
			}
			finally
			{
				// The saved setting and thread culture are restored so later tests run in English.
				TalleTo.Properties.Settings.Default.Language = "en-US";
				TalleTo.Properties.Settings.Default.Save();
				Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo("en-US");
			}
		}

		private void ConnectFirstInstrument()
		{
			wizard = new Wizard();
			wizard.Show();
			Application.DoEvents();
			Assert.Equal("wizardPageHome", VisiblePage(wizard));
			Click("nextButton");
			Click("btnConnectDevices");
		}

		[Fact]
		public void ConnectListsAm3AndFillsTheLabels()
		{
			ConnectFirstInstrument();
			Assert.Equal("AM 3", Find<Label>("lblInstrumentID").Text);
			Assert.Equal("1", Find<Label>("lblInstrumentPort").Text);
			Assert.Equal("1.20", Find<Label>("lblInstrumentFirmware").Text);
			Assert.Equal("1035400", Find<Label>("lblInstrumentSerialNr").Text);
			Assert.False(Find<Button>("nextButton").Enabled);

			// An empty reply file makes the next connect fail with an ERROR box, after which the
			// serial label holds "Firmware Version:".
			Replies.Use();
			var boxes = Replies.AnswerDialogs(DialogResult.OK, () => Find<Button>("btnConnectDevices").PerformClick());
			Assert.Equal(new[] { "ERROR" }, boxes);
			Assert.Equal("Firmware Version:", Find<Label>("lblInstrumentSerialNr").Text);
		}

		private void MakeUpdateFiles(int firmwareFiles)
		{
			Directory.CreateDirectory(firmware);
			Directory.CreateDirectory(languages);
			// A file the wizard has read stays open, so existing files are left as they are.
			for (int i = 0; i < firmwareFiles; i++)
			{
				// The first file is .HEX and the rest .BIN; each holds a padded version line,
				// which the wizard shows trimmed as V2.05.
				var file = Path.Combine(firmware, "0E0001" + i + (i == 0 ? ".HEX" : ".BIN"));
				if (!File.Exists(file))
					File.WriteAllText(file, ":020000\n  V2.05 \n");
			}
			File.WriteAllText(Path.Combine(languages, "Deutsch.txt"), "Deutsch\n049\n");
			File.WriteAllText(Path.Combine(languages, "English.txt"), "English\n001\n");
		}

		[Fact]
		public void ChosenTaskLeadsToTheConfirmationPage()
		{
			MakeUpdateFiles(3);
			ConnectFirstInstrument();
			Find<CheckBox>("chkLanguage").Checked = true;
			Click("nextButton");
			// With three firmware files the label keeps its caption; with four, below, the version
			// V2.05 is read.
			Assert.Equal("New Firmware Version", Find<Label>("lbl_NewFirmwareVersion").Text);

			Click("backButton");
			MakeUpdateFiles(4);
			Find<CheckBox>("chkFirmware").Checked = true;
			Click("nextButton");
			Assert.Equal("V2.05", Find<Label>("lbl_NewFirmwareVersion").Text);
			var offered = Find<ComboBox>("cboDeviceLanguages").Items.Cast<SolvoTor.LanguageFileCode>().OrderBy(c => c);
			// Both language files are offered and sorted here by enum value; English is
			// preselected.
			Assert.Equal(new[] { SolvoTor.LanguageFileCode.English, SolvoTor.LanguageFileCode.German }, offered.ToArray());
			Assert.Equal("English", Find<ComboBox>("cboDeviceLanguages").Text);
			Assert.False(Find<Button>("nextButton").Enabled);
			Find<CheckBox>("chkConfig").Checked = true;
			Assert.True(Find<Button>("nextButton").Enabled);
		}

		/// <summary>
		/// Runs the update as the user does and returns the output once the run has ended.
		/// </summary>
		private string RunUpdate(bool firmwareTask, bool languageTask, Action beforeRun = null)
		{
			MakeUpdateFiles(4);
			ConnectFirstInstrument();
			Find<CheckBox>("chkFirmware").Checked = firmwareTask;
			Find<CheckBox>("chkLanguage").Checked = languageTask;
			Click("nextButton");
			Find<CheckBox>("chkConfig").Checked = true;
			if (beforeRun != null)
				beforeRun();
			Click("nextButton");
			// The run counts as ended once Next is enabled again; polling with DoEvents keeps the
			// form responding for up to 30 seconds.
			var deadline = DateTime.Now.AddSeconds(30);
			while (!Find<Button>("nextButton").Enabled && DateTime.Now < deadline)
			{
				Application.DoEvents();
				Thread.Sleep(20);
			}
			Assert.True(Find<Button>("nextButton").Enabled, "the run did not end");
			return Find<RichTextBox>("tbOutput").Text;
		}

		[Theory]
		[InlineData(true, false, "Result: Firmware update.: OK")]
		[InlineData(false, true, "Result: Language update.: Error")]
		[InlineData(true, true, "Result: Firmware update.: OK \nLanguage update.: OK")]
		public void UpdateRunsLorvenexUpdateAndShowsTheResult(bool firmwareTask, bool languageTask, string result)
		{
			// The language-only run loses its language file after it was chosen.
			var output = RunUpdate(firmwareTask, languageTask, () =>
			{
				if (!firmwareTask)
					File.Delete(Path.Combine(languages, "English.txt"));
			});
			Assert.Contains(result, output.Replace("\r\n", "\n"));
		}

		[Fact]
		public void FirmwareRunLinksTheInstrumentLogFinishClosesAndClosingWarnsWhileBusy()
		{
			string warning = null;
			var output = RunUpdate(true, false, () =>
			{
				// The log is named after serial 1035400 from the reply list, and the output's link
				// refers to it.
				File.WriteAllText(Path.Combine(firmware, "1035400.LOG"), "instrument log");
				// Next starts the run; closing before the run ends only warns here.
				EventHandler closeWhileBusy = null;
				FormClosingEventHandler keepOpen = (sender, closing) => closing.Cancel = true;
				closeWhileBusy = (s, e) =>
				{
					Find<Button>("nextButton").Click -= closeWhileBusy;
					Assert.False(Find<Button>("cancelButton").Enabled);
					// Cancelling the close keeps the wizard open, so only the warning it writes to
					// the output is observed.
					wizard.FormClosing += keepOpen;
					wizard.Close();
					wizard.FormClosing -= keepOpen;
					warning = Find<RichTextBox>("tbOutput").Text;
				};
				Find<Button>("nextButton").Click += closeWhileBusy;
			});
			Assert.Contains("Do not cancel the update process.", warning);
			Assert.Contains("Open the instrument log: <file:/logfile>", output);

			// The link opens the instrument log with notepad.exe from the working folder.
			var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "talleto-notepad")).FullName;
			// A shell script under the name the wizard starts copies its argument to opened.txt,
			// showing which file the link opens.
			File.WriteAllText(Path.Combine(folder, "notepad.exe"), "#!/bin/sh\ncp \"$1\" opened.txt\n");
			System.Diagnostics.Process.Start("chmod", "+x " + Path.Combine(folder, "notepad.exe")).WaitForExit();
			Environment.CurrentDirectory = folder;
			// OnLinkClicked is protected, so reflection invokes it to simulate clicking the link.
			typeof(RichTextBox).GetMethod("OnLinkClicked", BindingFlags.Instance | BindingFlags.NonPublic)
				.Invoke(Find<RichTextBox>("tbOutput"), new object[] { new LinkClickedEventArgs("file:/logfile") });
			var opened = Path.Combine(folder, "opened.txt");
			// Polls up to 100 times at 50 ms, about five seconds, for the started process to write
			// its copy.
			for (int i = 0; i < 100 && !File.Exists(opened); i++)
				Thread.Sleep(50);
			Assert.Equal("instrument log", File.ReadAllText(opened));

			Click("nextButton");
			Assert.Equal("wizardFinished", VisiblePage(wizard));
			Click("nextButton");
			Assert.True(wizard.IsDisposed);
		}

		[Fact]
		public void OldInstrumentsNeedNoUpdateAndAMissingUpdaterIsReported()
		{
			// With this row, which reports firmware 1.10, the wizard says no update is needed.
			Replies.Use(@"list 1\t""AM 3""\t2\t0\t1035100\t1.10");
			Assert.Contains("No need for update. Instrument is up to date.", RunUpdate(true, false));
			wizard.Dispose();

			Replies.Use(Replies.List);
			// Moving the working folder just before the run means the updater is not found there,
			// which the output reports.
			Assert.Contains("Error : firmware update file missing", RunUpdate(true, false, () => Environment.CurrentDirectory = Path.GetTempPath()));
		}
	}
}
