/*
 * Runs a Windows Forms wizard in which the user picks a connected instrument, chooses a firmware
 * update, a language update or both, confirms, and then an external update tool runs on a
 * background worker. Navigation is steered in BeforeSwitchPages, where Forward and Backwards
 * choose the target page index, and each page is prepared in AfterSwitchPages through PageLoaded.
 * The selected device, the chosen Task and the chosen language code live in fields that the UI
 * handlers fill and the worker reads to build the tool's command line. The tool reports its
 * outcome through a process log in the startup folder, which RunWorkerCompleted reads and turns
 * into result text.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Management;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using TalleTo.Properties;
using SolvoTor;
using BRAMENEX.LANTALIA.InstrumentDriver;

namespace TalleTo
{
	public class Wizard : Form
	{
		#region Private Constants

		/// <summary>
		/// Page indices compared against the wizard control's OldIndex/NewIndex; they must match
		/// the order of the Pages.AddRange call in InitializeComponent (home, connect,
		/// firmware/language, running, finished).
		/// </summary>
		private const int WELCOME = 0;
		private const int CONNECT = 1;
		private const int FIRMLANG = 2;
		private const int RUNTASK = 3;
		private const int FINISHED = 4;

		/// <summary>
		/// Starts with a backslash because it is joined to Application.StartupPath by plain
		/// concatenation, not Path.Combine.
		/// </summary>
		private const string PROCESSLOG = @"\FW.LOG";
		private const string FIRMWAREDIR = @"Firmware";
		private const string LANGUAGEDIR = @"LanguageFiles";
		private const string FIRMWAREFILEFILTER = "0E0001*";
		private const string LANGUAGEFILEFILTER = "*.txt";
		/// <summary>
		/// InitFirmwareDirectory succeeds only when exactly this many files match
		/// FIRMWAREFILEFILTER; 3 or 5 matching files both count as an unusable firmware folder.
		/// </summary>
		private const int FIRMWAREFILES = 4;
		/// <summary>
		/// Instruments with a serial at or below this value are updated only if their serial is
		/// listed in reCalibratedInstruments; see backgroundWorker_DoWork.
		/// </summary>
		private const int minimumSupportedInstrumentSerialNumber = 1035337;

		/// <summary>
		/// Compared as strings against SerialNR.ToString(), so every entry must be written exactly
		/// as the number prints.
		/// </summary>
		private readonly string[] reCalibratedInstruments = {"1035192", "1035193", "1035194", "1035197", "1035201", "1035209", "1035214",
                                                    "1035215", "1035216", "1035227", "1035238", "1035255", "1035258",
                                                    "1035265", "1035266", "1035267", "1035269", "1035283", "1035288",
                                                    "1035295", "1035305", "1035314", "1035317", "1035319", "1035320",
                                                    "1035330", "1035331", "1035334","1035337"};
		#endregion

		#region Private enums

		/// <summary>
		/// The member order is part of the command line sent to LorvenexUpdate.exe (see taskString in
		/// backgroundWorker_DoWork).
		/// </summary>
		private enum Task
		{
			FirmwareUpdate,
			LanguageUpdate,
			Both
		}

		#endregion

		#region Private Variables

		private System.ComponentModel.IContainer components;

		private CristiPotlog.Controls.Wizard wizardControl;
		private CristiPotlog.Controls.WizardPage wizardPageHome;
		private CristiPotlog.Controls.WizardPage wizardFirmwareLanguage;
		private CristiPotlog.Controls.WizardPage wizardFinished;
		private CristiPotlog.Controls.WizardPage wizardTaskRunning;
		private System.Windows.Forms.ProgressBar progressBar;
		private CristiPotlog.Controls.WizardPage wizardConnectDevice;
		private GroupBox gbTask;
		private GroupBox gbFirmware;
		private Label lbl_NewFirmwareVersion;
		private Label lblNewFirmwareVersionInfo;
		private GroupBox gbLanguageFileSelection;
		private ComboBox cboDeviceLanguages;
		private Label lblSelectLanguage;
		private CristiPotlog.Controls.WizardPage wizardLanguage1;
		private GroupBox gbConfirmation;
		private CheckBox chkConfig;
		private CheckBox chkLanguage;
		private CheckBox chkFirmware;
		private GroupBox gbDeviceInfo;
		private Label lblInstrumentSerialNr;
		private Label lbl_serialNr;
		private Button btnConnectDevices;
		private ComboBox cboConnectedDevices;
		private Label lblInstrumentPort;
		private Label lbl_portnumber;
		private Label lblInstrumentID;
		private Label lbl_firmwareversion;
		private Label lbl_instrumentid;
		private Label lblInstrumentFirmware;
		private BackgroundWorker backgroundWorker;
		private RichTextBox tbOutput;
		private DirectoryInfo firmwareDir;
		private DirectoryInfo languageFilesDir;
		/// <summary>
		/// Rebuilt by InitLanguageFiles on each visit to the firmware/language page and bound to
		/// cboDeviceLanguages.
		/// </summary>
		private List<LanguageFileCode> languageCollection;
		/// <summary>
		/// Maps each language code to the name of the file it was read from;
		/// backgroundWorker_DoWork looks up the selected code here to pass the filename to the
		/// update tool.
		/// </summary>
		private Dictionary<LanguageFileCode, string> filenameDictionary;
		/// <summary>
		/// Set from cboDeviceLanguages on the UI thread, and reset to NotSet by the worker for a
		/// firmware-only run so that no language file is sent.
		/// </summary>
		private LanguageFileCode selectedLanguageFileCode;
		/// <summary>
		/// Null until a device is selected in cboConnectedDevices; Next on the connect page stays
		/// disabled while it is null.
		/// </summary>
		private Automatchic3Data automatchicdata;
		private ComboBox cboApplicationLanguage;
		/// <summary>
		/// Chosen in Forward when leaving the connect page and read afterwards by PageLoaded, the
		/// worker and RunWorkerCompleted.
		/// </summary>
		private Task _task;
		/// <summary>
		/// Path of the per-serial firmware log found after a firmware run; opened when the link in
		/// tbOutput is clicked.
		/// </summary>
		private string _logfile;

		#endregion Private Variables

		#region Protected Methods

		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#endregion Protected Methods
		#region Designer Generated Code

		private void InitializeComponent()
		{
			this.wizardControl = new CristiPotlog.Controls.Wizard();
			this.wizardConnectDevice = new CristiPotlog.Controls.WizardPage();
			this.gbTask = new System.Windows.Forms.GroupBox();
			this.chkLanguage = new System.Windows.Forms.CheckBox();
			this.chkFirmware = new System.Windows.Forms.CheckBox();
			this.gbDeviceInfo = new System.Windows.Forms.GroupBox();
			this.lblInstrumentSerialNr = new System.Windows.Forms.Label();
			this.lbl_serialNr = new System.Windows.Forms.Label();
			this.btnConnectDevices = new System.Windows.Forms.Button();
			this.cboConnectedDevices = new System.Windows.Forms.ComboBox();
			this.lblInstrumentPort = new System.Windows.Forms.Label();
			this.lbl_portnumber = new System.Windows.Forms.Label();
			this.lblInstrumentID = new System.Windows.Forms.Label();
			this.lbl_firmwareversion = new System.Windows.Forms.Label();
			this.lbl_instrumentid = new System.Windows.Forms.Label();
			this.lblInstrumentFirmware = new System.Windows.Forms.Label();
			this.wizardPageHome = new CristiPotlog.Controls.WizardPage();
			this.cboApplicationLanguage = new System.Windows.Forms.ComboBox();
			this.wizardFinished = new CristiPotlog.Controls.WizardPage();
			this.wizardTaskRunning = new CristiPotlog.Controls.WizardPage();
			this.tbOutput = new System.Windows.Forms.RichTextBox();
			this.progressBar = new System.Windows.Forms.ProgressBar();
			this.wizardFirmwareLanguage = new CristiPotlog.Controls.WizardPage();
			this.gbConfirmation = new System.Windows.Forms.GroupBox();
			this.chkConfig = new System.Windows.Forms.CheckBox();
			this.gbLanguageFileSelection = new System.Windows.Forms.GroupBox();
			this.cboDeviceLanguages = new System.Windows.Forms.ComboBox();
			this.lblSelectLanguage = new System.Windows.Forms.Label();
			this.gbFirmware = new System.Windows.Forms.GroupBox();
			this.lbl_NewFirmwareVersion = new System.Windows.Forms.Label();
			this.lblNewFirmwareVersionInfo = new System.Windows.Forms.Label();
			this.wizardLanguage1 = new CristiPotlog.Controls.WizardPage();
			this.backgroundWorker = new System.ComponentModel.BackgroundWorker();
			this.wizardControl.SuspendLayout();
			this.wizardConnectDevice.SuspendLayout();
			this.gbTask.SuspendLayout();
			this.gbDeviceInfo.SuspendLayout();
			this.wizardPageHome.SuspendLayout();
			this.wizardTaskRunning.SuspendLayout();
			this.wizardFirmwareLanguage.SuspendLayout();
			this.gbConfirmation.SuspendLayout();
			this.gbLanguageFileSelection.SuspendLayout();
			this.gbFirmware.SuspendLayout();
			this.SuspendLayout();
			// 
			// wizardControl
			// 
			this.wizardControl.BackColor = System.Drawing.SystemColors.Control;
			this.wizardControl.BackText = "< &Back";
			this.wizardControl.CancelText = "Cancel";
			this.wizardControl.Controls.Add(this.wizardPageHome);
			this.wizardControl.Controls.Add(this.wizardConnectDevice);
			this.wizardControl.Controls.Add(this.wizardFinished);
			this.wizardControl.Controls.Add(this.wizardTaskRunning);
			this.wizardControl.Controls.Add(this.wizardFirmwareLanguage);
			this.wizardControl.Controls.Add(this.wizardLanguage1);
			this.wizardControl.HeaderFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.wizardControl.HeaderImage = global::TalleTo.Properties.Resources.logo_top;
			this.wizardControl.HeaderTitleFont = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.wizardControl.HelpText = "&Help";
			this.wizardControl.Location = new System.Drawing.Point(0, 0);
			this.wizardControl.Name = "wizardControl";
			this.wizardControl.NextText = "&Next >";
			this.wizardControl.Pages.AddRange(new CristiPotlog.Controls.WizardPage[] {
            this.wizardPageHome,
            this.wizardConnectDevice,
            this.wizardFirmwareLanguage,
            this.wizardTaskRunning,
            this.wizardFinished});
			this.wizardControl.Size = new System.Drawing.Size(456, 334);
			this.wizardControl.TabIndex = 0;
			this.wizardControl.WelcomeImage = global::TalleTo.Properties.Resources.logo;
			this.wizardControl.WelcomeTitleFont = new System.Drawing.Font("Microsoft Sans Serif", 15.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.wizardControl.BeforeSwitchPages += new CristiPotlog.Controls.Wizard.BeforeSwitchPagesEventHandler(this.wizard1_BeforeSwitchPages);
			this.wizardControl.AfterSwitchPages += new CristiPotlog.Controls.Wizard.AfterSwitchPagesEventHandler(this.wizard1_AfterSwitchPages);
			this.wizardControl.Cancel += new System.ComponentModel.CancelEventHandler(this.wizard1_Cancel);
			// 
			// wizardConnectDevice
			// 
			this.wizardConnectDevice.BackColor = System.Drawing.SystemColors.Control;
			this.wizardConnectDevice.Controls.Add(this.gbTask);
			this.wizardConnectDevice.Controls.Add(this.gbDeviceInfo);
			this.wizardConnectDevice.Description = "Connect your device and follow further instructions";
			this.wizardConnectDevice.Location = new System.Drawing.Point(0, 0);
			this.wizardConnectDevice.Name = "wizardConnectDevice";
			this.wizardConnectDevice.Padding = new System.Windows.Forms.Padding(10, 70, 10, 10);
			this.wizardConnectDevice.Size = new System.Drawing.Size(456, 286);
			this.wizardConnectDevice.TabIndex = 19;
			this.wizardConnectDevice.Title = "Connect device and choose task";
			// 
			// gbTask
			// 
			this.gbTask.Controls.Add(this.chkLanguage);
			this.gbTask.Controls.Add(this.chkFirmware);
			this.gbTask.Dock = System.Windows.Forms.DockStyle.Fill;
			this.gbTask.Location = new System.Drawing.Point(10, 192);
			this.gbTask.Name = "gbTask";
			this.gbTask.Size = new System.Drawing.Size(436, 84);
			this.gbTask.TabIndex = 2;
			this.gbTask.TabStop = false;
			this.gbTask.Text = "Task selection";
			// 
			// chkLanguage
			// 
			this.chkLanguage.AutoSize = true;
			this.chkLanguage.Location = new System.Drawing.Point(19, 51);
			this.chkLanguage.Name = "chkLanguage";
			this.chkLanguage.Size = new System.Drawing.Size(110, 17);
			this.chkLanguage.TabIndex = 5;
			this.chkLanguage.Text = "Change language";
			this.chkLanguage.UseVisualStyleBackColor = true;
			this.chkLanguage.CheckedChanged += new System.EventHandler(this.chkFirmware_CheckedChanged);
			// 
			// chkFirmware
			// 
			this.chkFirmware.AutoSize = true;
			this.chkFirmware.Location = new System.Drawing.Point(19, 22);
			this.chkFirmware.Name = "chkFirmware";
			this.chkFirmware.Size = new System.Drawing.Size(95, 17);
			this.chkFirmware.TabIndex = 4;
			this.chkFirmware.Text = "Install firmware";
			this.chkFirmware.UseVisualStyleBackColor = true;
			this.chkFirmware.CheckedChanged += new System.EventHandler(this.chkFirmware_CheckedChanged);
			// 
			// gbDeviceInfo
			// 
			this.gbDeviceInfo.Controls.Add(this.lblInstrumentSerialNr);
			this.gbDeviceInfo.Controls.Add(this.lbl_serialNr);
			this.gbDeviceInfo.Controls.Add(this.btnConnectDevices);
			this.gbDeviceInfo.Controls.Add(this.cboConnectedDevices);
			this.gbDeviceInfo.Controls.Add(this.lblInstrumentPort);
			this.gbDeviceInfo.Controls.Add(this.lbl_portnumber);
			this.gbDeviceInfo.Controls.Add(this.lblInstrumentID);
			this.gbDeviceInfo.Controls.Add(this.lbl_firmwareversion);
			this.gbDeviceInfo.Controls.Add(this.lbl_instrumentid);
			this.gbDeviceInfo.Controls.Add(this.lblInstrumentFirmware);
			this.gbDeviceInfo.Dock = System.Windows.Forms.DockStyle.Top;
			this.gbDeviceInfo.Location = new System.Drawing.Point(10, 70);
			this.gbDeviceInfo.Name = "gbDeviceInfo";
			this.gbDeviceInfo.Size = new System.Drawing.Size(436, 122);
			this.gbDeviceInfo.TabIndex = 3;
			this.gbDeviceInfo.TabStop = false;
			this.gbDeviceInfo.Text = "Connect to device";
			// 
			// lblInstrumentSerialNr
			// 
			this.lblInstrumentSerialNr.AutoSize = true;
			this.lblInstrumentSerialNr.ImeMode = System.Windows.Forms.ImeMode.NoControl;
			this.lblInstrumentSerialNr.Location = new System.Drawing.Point(315, 95);
			this.lblInstrumentSerialNr.Name = "lblInstrumentSerialNr";
			this.lblInstrumentSerialNr.Size = new System.Drawing.Size(66, 13);
			this.lblInstrumentSerialNr.TabIndex = 9;
			this.lblInstrumentSerialNr.Text = "<no device>";
			// 
			// lbl_serialNr
			// 
			this.lbl_serialNr.AutoSize = true;
			this.lbl_serialNr.ImeMode = System.Windows.Forms.ImeMode.NoControl;
			this.lbl_serialNr.Location = new System.Drawing.Point(162, 95);
			this.lbl_serialNr.Name = "lbl_serialNr";
			this.lbl_serialNr.Size = new System.Drawing.Size(52, 13);
			this.lbl_serialNr.TabIndex = 8;
			this.lbl_serialNr.Text = "SerialNR:";
			// 
			// btnConnectDevices
			// 
			this.btnConnectDevices.BackColor = System.Drawing.SystemColors.Control;
			this.btnConnectDevices.ImeMode = System.Windows.Forms.ImeMode.NoControl;
			this.btnConnectDevices.Location = new System.Drawing.Point(19, 28);
			this.btnConnectDevices.Name = "btnConnectDevices";
			this.btnConnectDevices.Size = new System.Drawing.Size(121, 23);
			this.btnConnectDevices.TabIndex = 0;
			this.btnConnectDevices.Text = "Connect..";
			this.btnConnectDevices.UseVisualStyleBackColor = false;
			this.btnConnectDevices.Click += new System.EventHandler(this.btnConnectDevices_Click);
			// 
			// cboConnectedDevices
			// 
			this.cboConnectedDevices.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.cboConnectedDevices.FormattingEnabled = true;
			this.cboConnectedDevices.Location = new System.Drawing.Point(19, 65);
			this.cboConnectedDevices.Name = "cboConnectedDevices";
			this.cboConnectedDevices.Size = new System.Drawing.Size(121, 21);
			this.cboConnectedDevices.TabIndex = 1;
			this.cboConnectedDevices.SelectedIndexChanged += new System.EventHandler(this.cboConnectedDevices_SelectedIndexChanged);
			// 
			// lblInstrumentPort
			// 
			this.lblInstrumentPort.AutoSize = true;
			this.lblInstrumentPort.ImeMode = System.Windows.Forms.ImeMode.NoControl;
			this.lblInstrumentPort.Location = new System.Drawing.Point(315, 73);
			this.lblInstrumentPort.Name = "lblInstrumentPort";
			this.lblInstrumentPort.Size = new System.Drawing.Size(66, 13);
			this.lblInstrumentPort.TabIndex = 7;
			this.lblInstrumentPort.Text = "<no device>";
			// 
			// lbl_portnumber
			// 
			this.lbl_portnumber.AutoSize = true;
			this.lbl_portnumber.ImeMode = System.Windows.Forms.ImeMode.NoControl;
			this.lbl_portnumber.Location = new System.Drawing.Point(162, 73);
			this.lbl_portnumber.Name = "lbl_portnumber";
			this.lbl_portnumber.Size = new System.Drawing.Size(29, 13);
			this.lbl_portnumber.TabIndex = 6;
			this.lbl_portnumber.Text = "Port:";
			// 
			// lblInstrumentID
			// 
			this.lblInstrumentID.AutoSize = true;
			this.lblInstrumentID.ImeMode = System.Windows.Forms.ImeMode.NoControl;
			this.lblInstrumentID.Location = new System.Drawing.Point(315, 50);
			this.lblInstrumentID.Name = "lblInstrumentID";
			this.lblInstrumentID.Size = new System.Drawing.Size(66, 13);
			this.lblInstrumentID.TabIndex = 4;
			this.lblInstrumentID.Text = "<no device>";
			// 
			// lbl_firmwareversion
			// 
			this.lbl_firmwareversion.AutoSize = true;
			this.lbl_firmwareversion.ImeMode = System.Windows.Forms.ImeMode.NoControl;
			this.lbl_firmwareversion.Location = new System.Drawing.Point(162, 28);
			this.lbl_firmwareversion.Name = "lbl_firmwareversion";
			this.lbl_firmwareversion.Size = new System.Drawing.Size(89, 13);
			this.lbl_firmwareversion.TabIndex = 2;
			this.lbl_firmwareversion.Text = "Firmware version:";
			// 
			// lbl_instrumentid
			// 
			this.lbl_instrumentid.AutoSize = true;
			this.lbl_instrumentid.ImeMode = System.Windows.Forms.ImeMode.NoControl;
			this.lbl_instrumentid.Location = new System.Drawing.Point(162, 50);
			this.lbl_instrumentid.Name = "lbl_instrumentid";
			this.lbl_instrumentid.Size = new System.Drawing.Size(73, 13);
			this.lbl_instrumentid.TabIndex = 1;
			this.lbl_instrumentid.Text = "Instrument ID:";
			// 
			// lblInstrumentFirmware
			// 
			this.lblInstrumentFirmware.AutoSize = true;
			this.lblInstrumentFirmware.ImeMode = System.Windows.Forms.ImeMode.NoControl;
			this.lblInstrumentFirmware.Location = new System.Drawing.Point(315, 28);
			this.lblInstrumentFirmware.Name = "lblInstrumentFirmware";
			this.lblInstrumentFirmware.Size = new System.Drawing.Size(66, 13);
			this.lblInstrumentFirmware.TabIndex = 0;
			this.lblInstrumentFirmware.Text = "<no device>";
			// 
			// wizardPageHome
			// 
			this.wizardPageHome.Controls.Add(this.cboApplicationLanguage);
			this.wizardPageHome.Description = "This wizard will guide you through the process of installing firmware and change" +
				" the language of your device.";
			this.wizardPageHome.Location = new System.Drawing.Point(0, 0);
			this.wizardPageHome.Name = "wizardPageHome";
			this.wizardPageHome.Size = new System.Drawing.Size(456, 286);
			this.wizardPageHome.Style = CristiPotlog.Controls.WizardPageStyle.Welcome;
			this.wizardPageHome.TabIndex = 10;
			this.wizardPageHome.Title = "Welcome to Automatchic TalleTo";
			// 
			// cboApplicationLanguage
			// 
			this.cboApplicationLanguage.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.cboApplicationLanguage.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.cboApplicationLanguage.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.cboApplicationLanguage.FormattingEnabled = true;
			this.cboApplicationLanguage.Location = new System.Drawing.Point(369, 262);
			this.cboApplicationLanguage.Name = "cboApplicationLanguage";
			this.cboApplicationLanguage.Size = new System.Drawing.Size(84, 21);
			this.cboApplicationLanguage.TabIndex = 1;
			this.cboApplicationLanguage.SelectedIndexChanged += new System.EventHandler(this.cboApplicationLanguage_SelectedIndexChanged);
			// 
			// wizardFinished
			// 
			this.wizardFinished.Description = "Thank you for using Automatchic TalleTo. For any problems or questions contact a" +
				" Fabrikam representative";
			this.wizardFinished.Location = new System.Drawing.Point(0, 0);
			this.wizardFinished.Name = "wizardFinished";
			this.wizardFinished.Size = new System.Drawing.Size(456, 286);
			this.wizardFinished.Style = CristiPotlog.Controls.WizardPageStyle.Finish;
			this.wizardFinished.TabIndex = 16;
			this.wizardFinished.Title = "Update completed!";
			// 
			// wizardTaskRunning
			// 
			this.wizardTaskRunning.Controls.Add(this.tbOutput);
			this.wizardTaskRunning.Controls.Add(this.progressBar);
			this.wizardTaskRunning.Location = new System.Drawing.Point(0, 0);
			this.wizardTaskRunning.Name = "wizardTaskRunning";
			this.wizardTaskRunning.Size = new System.Drawing.Size(428, 208);
			this.wizardTaskRunning.TabIndex = 18;
			this.wizardTaskRunning.Title = "Running process...";
			// 
			// tbOutput
			// 
			this.tbOutput.BorderStyle = System.Windows.Forms.BorderStyle.None;
			this.tbOutput.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.tbOutput.Location = new System.Drawing.Point(12, 110);
			this.tbOutput.Name = "tbOutput";
			this.tbOutput.ScrollBars = System.Windows.Forms.RichTextBoxScrollBars.Vertical;
			this.tbOutput.Size = new System.Drawing.Size(432, 162);
			this.tbOutput.TabIndex = 2;
			this.tbOutput.Text = "";
			this.tbOutput.LinkClicked += new System.Windows.Forms.LinkClickedEventHandler(this.tbOutput_LinkClicked);
			// 
			// progressBar
			// 
			this.progressBar.ImeMode = System.Windows.Forms.ImeMode.NoControl;
			this.progressBar.Location = new System.Drawing.Point(12, 75);
			this.progressBar.Name = "progressBar";
			this.progressBar.Size = new System.Drawing.Size(432, 19);
			this.progressBar.TabIndex = 0;
			// 
			// wizardFirmwareLanguage
			// 
			this.wizardFirmwareLanguage.Controls.Add(this.gbConfirmation);
			this.wizardFirmwareLanguage.Controls.Add(this.gbLanguageFileSelection);
			this.wizardFirmwareLanguage.Controls.Add(this.gbFirmware);
			this.wizardFirmwareLanguage.Description = "Details of the update are shown in this step.";
			this.wizardFirmwareLanguage.Location = new System.Drawing.Point(0, 0);
			this.wizardFirmwareLanguage.Name = "wizardFirmwareLanguage";
			this.wizardFirmwareLanguage.Padding = new System.Windows.Forms.Padding(10, 70, 10, 10);
			this.wizardFirmwareLanguage.Size = new System.Drawing.Size(428, 208);
			this.wizardFirmwareLanguage.TabIndex = 12;
			this.wizardFirmwareLanguage.Title = "Firmware update";
			// 
			// gbConfirmation
			// 
			this.gbConfirmation.Controls.Add(this.chkConfig);
			this.gbConfirmation.Dock = System.Windows.Forms.DockStyle.Fill;
			this.gbConfirmation.Location = new System.Drawing.Point(10, 185);
			this.gbConfirmation.Name = "gbConfirmation";
			this.gbConfirmation.Size = new System.Drawing.Size(408, 13);
			this.gbConfirmation.TabIndex = 3;
			this.gbConfirmation.TabStop = false;
			this.gbConfirmation.Text = "Confirm";
			// 
			// chkConfig
			// 
			this.chkConfig.CheckAlign = System.Drawing.ContentAlignment.TopLeft;
			this.chkConfig.Location = new System.Drawing.Point(17, 29);
			this.chkConfig.Name = "chkConfig";
			this.chkConfig.Size = new System.Drawing.Size(397, 45);
			this.chkConfig.TabIndex = 0;
			this.chkConfig.Text = "I am ready to {0}";
			this.chkConfig.TextAlign = System.Drawing.ContentAlignment.TopLeft;
			this.chkConfig.UseVisualStyleBackColor = true;
			this.chkConfig.CheckedChanged += new System.EventHandler(this.chkConfig_CheckedChanged);
			// 
			// gbLanguageFileSelection
			// 
			this.gbLanguageFileSelection.Controls.Add(this.cboDeviceLanguages);
			this.gbLanguageFileSelection.Controls.Add(this.lblSelectLanguage);
			this.gbLanguageFileSelection.Dock = System.Windows.Forms.DockStyle.Top;
			this.gbLanguageFileSelection.Location = new System.Drawing.Point(10, 126);
			this.gbLanguageFileSelection.Name = "gbLanguageFileSelection";
			this.gbLanguageFileSelection.Size = new System.Drawing.Size(408, 59);
			this.gbLanguageFileSelection.TabIndex = 2;
			this.gbLanguageFileSelection.TabStop = false;
			this.gbLanguageFileSelection.Text = "Language selection";
			// 
			// cboDeviceLanguages
			// 
			this.cboDeviceLanguages.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.cboDeviceLanguages.FormattingEnabled = true;
			this.cboDeviceLanguages.Location = new System.Drawing.Point(289, 22);
			this.cboDeviceLanguages.Name = "cboDeviceLanguages";
			this.cboDeviceLanguages.Size = new System.Drawing.Size(112, 21);
			this.cboDeviceLanguages.TabIndex = 1;
			this.cboDeviceLanguages.SelectedIndexChanged += new System.EventHandler(this.cboDeviceLanguages_SelectedIndexChanged);
			// 
			// lblSelectLanguage
			// 
			this.lblSelectLanguage.AutoSize = true;
			this.lblSelectLanguage.ImeMode = System.Windows.Forms.ImeMode.NoControl;
			this.lblSelectLanguage.Location = new System.Drawing.Point(17, 25);
			this.lblSelectLanguage.Name = "lblSelectLanguage";
			this.lblSelectLanguage.Size = new System.Drawing.Size(138, 13);
			this.lblSelectLanguage.TabIndex = 0;
			this.lblSelectLanguage.Text = "Select language to change:";
			// 
			// gbFirmware
			// 
			this.gbFirmware.Controls.Add(this.lbl_NewFirmwareVersion);
			this.gbFirmware.Controls.Add(this.lblNewFirmwareVersionInfo);
			this.gbFirmware.Dock = System.Windows.Forms.DockStyle.Top;
			this.gbFirmware.Location = new System.Drawing.Point(10, 70);
			this.gbFirmware.Name = "gbFirmware";
			this.gbFirmware.Size = new System.Drawing.Size(408, 56);
			this.gbFirmware.TabIndex = 1;
			this.gbFirmware.TabStop = false;
			this.gbFirmware.Text = "Firmware Update";
			// 
			// lbl_NewFirmwareVersion
			// 
			this.lbl_NewFirmwareVersion.AutoSize = true;
			this.lbl_NewFirmwareVersion.ImeMode = System.Windows.Forms.ImeMode.NoControl;
			this.lbl_NewFirmwareVersion.Location = new System.Drawing.Point(289, 25);
			this.lbl_NewFirmwareVersion.Name = "lbl_NewFirmwareVersion";
			this.lbl_NewFirmwareVersion.Size = new System.Drawing.Size(63, 13);
			this.lbl_NewFirmwareVersion.TabIndex = 3;
			this.lbl_NewFirmwareVersion.Text = "<unknown>";
			// 
			// lblNewFirmwareVersionInfo
			// 
			this.lblNewFirmwareVersionInfo.AutoSize = true;
			this.lblNewFirmwareVersionInfo.ImeMode = System.Windows.Forms.ImeMode.NoControl;
			this.lblNewFirmwareVersionInfo.Location = new System.Drawing.Point(17, 25);
			this.lblNewFirmwareVersionInfo.Name = "lblNewFirmwareVersionInfo";
			this.lblNewFirmwareVersionInfo.Size = new System.Drawing.Size(140, 13);
			this.lblNewFirmwareVersionInfo.TabIndex = 2;
			this.lblNewFirmwareVersionInfo.Text = "Firmware version for update:";
			// 
			// wizardLanguage1
			// 
			this.wizardLanguage1.Description = "Please select the language you want to set on the device.";
			this.wizardLanguage1.Location = new System.Drawing.Point(0, 0);
			this.wizardLanguage1.Name = "wizardLanguage1";
			this.wizardLanguage1.Size = new System.Drawing.Size(456, 286);
			this.wizardLanguage1.TabIndex = 14;
			this.wizardLanguage1.Title = "Language upload";
			// 
			// backgroundWorker
			// 
			this.backgroundWorker.WorkerReportsProgress = true;
			this.backgroundWorker.DoWork += new System.ComponentModel.DoWorkEventHandler(this.backgroundWorker_DoWork);
			this.backgroundWorker.ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler(this.backgroundWorker_ProgressChanged);
			this.backgroundWorker.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.backgroundWorker_RunWorkerCompleted);
			// 
			// Wizard
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.BackColor = System.Drawing.Color.White;
			this.ClientSize = new System.Drawing.Size(456, 334);
			this.Controls.Add(this.wizardControl);
			this.MaximizeBox = false;
			this.Name = "Wizard";
			this.ShowIcon = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "Automatchic TalleTo";
			this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.Wizard_FormClosing);
			this.Load += new System.EventHandler(this.Wizard_Load);
			this.wizardControl.ResumeLayout(false);
			this.wizardConnectDevice.ResumeLayout(false);
			this.gbTask.ResumeLayout(false);
			this.gbTask.PerformLayout();
			this.gbDeviceInfo.ResumeLayout(false);
			this.gbDeviceInfo.PerformLayout();
			this.wizardPageHome.ResumeLayout(false);
			this.wizardTaskRunning.ResumeLayout(false);
			this.wizardFirmwareLanguage.ResumeLayout(false);
			this.gbConfirmation.ResumeLayout(false);
			this.gbLanguageFileSelection.ResumeLayout(false);
			this.gbLanguageFileSelection.PerformLayout();
			this.gbFirmware.ResumeLayout(false);
			this.gbFirmware.PerformLayout();
			this.ResumeLayout(false);

		}

		#endregion Designer Generated Code

		#region Public Constructors

		/// <summary>
		/// The UI culture is set before InitializeComponent and InitializeLanguage so that the
		/// resource strings applied to the controls come from the saved language.
		/// </summary>
		public Wizard()
		{
			Thread.CurrentThread.CurrentUICulture = new CultureInfo(Settings.Default.Language);
			InitializeComponent();
			languageCollection = new List<LanguageFileCode>();
			filenameDictionary = new Dictionary<LanguageFileCode, string>();
			InitializeLanguage();
			// Deletes a process log left over from an earlier launch, so RunWorkerCompleted does
			// not read a stale result.
			RemoveProcessLog();

			var sortedLangCodes = new Dictionary<string, string>(6);
			sortedLangCodes.Add("da-DK", "Dansk");
			sortedLangCodes.Add("de-DE", "Deutsch");
			sortedLangCodes.Add("en-US", "English");
			sortedLangCodes.Add("es-ES", "Español");
			sortedLangCodes.Add("el-GR", "Ελληνικά");
			sortedLangCodes.Add("fr-FR", "Francais");
			sortedLangCodes.Add("fi-FI", "Finnish");
			sortedLangCodes.Add("hu-HU", "Hungarian");
			sortedLangCodes.Add("it-IT", "Italiano");
			sortedLangCodes.Add("ja-JP", "Japanese");
			sortedLangCodes.Add("nl-NL", "Nederland");
			sortedLangCodes.Add("nb-NO", "Norge");
			sortedLangCodes.Add("pl-PL", "Polski");
			sortedLangCodes.Add("pt-PT", "Portuguese");
			sortedLangCodes.Add("ru-RU", "Русский");
			sortedLangCodes.Add("sv-SE", "Swedish");
			sortedLangCodes.Add("tr-TR", "Turkish");

			var source = new BindingSource();
			source.DataSource = sortedLangCodes;
			// The handler is detached while binding because setting DataSource and SelectedValue
			// raises SelectedIndexChanged, and the handler would save settings and reapply all
			// texts.
			cboApplicationLanguage.SelectedIndexChanged -= cboApplicationLanguage_SelectedIndexChanged;
			cboApplicationLanguage.DataSource = source;
			cboApplicationLanguage.DisplayMember = "Value";
			cboApplicationLanguage.ValueMember = "Key";
			cboApplicationLanguage.SelectedValue = Settings.Default.Language;
			cboApplicationLanguage.SelectedIndexChanged += cboApplicationLanguage_SelectedIndexChanged;

			Text = Text + " " + GetAssemblyVersion();
		}

		#endregion Public Constructors

		#region Private Methods

		/// <summary>
		/// Runs on the worker thread. The ReportProgress value is used as a message code (0–5) for
		/// backgroundWorker_ProgressChanged, not as a percentage; the bar is in Marquee style
		/// during the run.
		/// </summary>
		private void backgroundWorker_DoWork(object sender, DoWorkEventArgs e)
		{
			if (_task == Task.Both)
			{
				backgroundWorker.ReportProgress(0, "MSG_RUNNING_START_FIRMLANG");
				backgroundWorker.ReportProgress(1, "MSG_RUNNING_FIRMWARE_TIME");
			}
			else if (_task == Task.FirmwareUpdate)
			{
				selectedLanguageFileCode = LanguageFileCode.NotSet;
				backgroundWorker.ReportProgress(2, "MSG_RUNNING_START_FIRMWARE");
				backgroundWorker.ReportProgress(3, "MSG_RUNNING_FIRMWARE_TIME");
			}
			else
			{
				backgroundWorker.ReportProgress(4, "MSG_RUNNING_START_LANGUAGE");
			}

			// Example: serial 1035200 is not above the limit and is not listed, so the "no update
			// required" message is sent and the tool is not started; 1035201 is listed and
			// proceeds; any serial above the limit always proceeds.
			if (automatchicdata.SerialNR <= minimumSupportedInstrumentSerialNumber)
			{
				var recalibrated = Array.Find<string>(reCalibratedInstruments, s => s.Equals(automatchicdata.SerialNR.ToString()));
				if (recalibrated == null || recalibrated.Length < 0)
				{
					backgroundWorker.ReportProgress(5, "wizardNoUpdateRequired");
					return;
				}
			}

			if (!File.Exists("LorvenexUpdate.exe"))
			{
				Output(Environment.NewLine);
				Output("Error : firmware update file missing (BYKupdate.exe) ");
				Output("Error : firmware update aborted.");
				return;
			}

			// The tool is run from the current working directory, the same place the File.Exists
			// check above looks in.
			var startInfo = new ProcessStartInfo("LorvenexUpdate.exe");
			startInfo.CreateNoWindow = true;

			var startupPath = Path.Combine(Application.StartupPath, FIRMWAREDIR);
			// The three paths are wrapped in double quotes so that spaces in the install folder do
			// not split them into extra arguments; the language filename and the other values are
			// passed unquoted.
			var startupPathTextParameter = string.Format("\"{0}\"", startupPath);
			var languageFilesPathTextParameter = string.Format("\"{0}\"", Path.Combine(Application.StartupPath, LANGUAGEDIR));
			var processLogPathTextParameter = string.Format("\"{0}\"", Application.StartupPath + PROCESSLOG);
			var languageFileCode = selectedLanguageFileCode.ToString();
			var selectedLanguageFilename = string.IsNullOrEmpty(languageFileCode) || selectedLanguageFileCode == LanguageFileCode.NotSet
							  ? string.Empty
							  : filenameDictionary[selectedLanguageFileCode];
			var dateFormat = InstrumentDateFormat.German.ToString();
			// The US date format is sent only when the chosen language code is English (001, the
			// US code). Every other code gets the German (European) format.
			if (languageFileCode == LanguageFileCode.English.ToString())
			{
				dateFormat = InstrumentDateFormat.USA.ToString();
			}

			var usbPort = automatchicdata.UsbPort.ToString();
			// The enum's integer value is passed to LorvenexUpdate.exe: FirmwareUpdate 0,
			// LanguageUpdate 1, Both 2. Reordering the Task members changes what the tool is told
			// to do.
			var taskString = ((int)_task).ToString();
			// Seven positional arguments: firmware folder, language folder, process log path,
			// language filename or "empty" when none is chosen, date format, task number and USB
			// port.
			startInfo.Arguments = string.Format("{0} {1} {2} {3} {4} {5} {6}",
												startupPathTextParameter,
												languageFilesPathTextParameter,
												processLogPathTextParameter,
												selectedLanguageFilename == string.Empty ? "empty" : selectedLanguageFilename,
												dateFormat,
												taskString,
												usbPort);

			startInfo.WindowStyle = ProcessWindowStyle.Hidden;

			try
			{
				var myProcess = Process.Start(startInfo);

				// Blocks the worker thread until the tool exits; the UI thread stays free and only
				// receives Output calls.
				myProcess.WaitForExit();

			}
			catch (Exception ex)
			{
				Output(Environment.NewLine);
				Output("Error : " + ex.Message);
			}
			finally
			{
				// A separator block is appended to the tool's Update.log only when that log
				// already exists; the early returns above skip this block because they happen
				// before the try.
				var logFilename = Path.Combine(startupPath, "Update.log");
				if (File.Exists(logFilename))
				{
					using (StreamWriter sw = File.AppendText(logFilename))
					{
						sw.WriteLine("");
						sw.WriteLine("*************************************");
						sw.WriteLine("*************************************");
						sw.WriteLine("*************************************");
						sw.WriteLine("");
					}
				}
			}
		}

		/// <summary>
		/// Raised on the UI thread; it maps the codes sent by backgroundWorker_DoWork to localized
		/// text. UserState is inspected only for code 5.
		/// </summary>
		private void backgroundWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
		{
			switch (e.ProgressPercentage)
			{
				case 0:
					Output(ResourceFiles.TalleTo.MSG_RUNNING_START_FIRMLANG);
					break;
				case 1:
					Output(ResourceFiles.TalleTo.MSG_RUNNING_FIRMWARE_TIME);
					break;
				case 2:
					Output(ResourceFiles.TalleTo.MSG_RUNNING_START_FIRMLANG);
					break;
				case 3:
					Output(ResourceFiles.TalleTo.MSG_RUNNING_FIRMWARE_TIME);
					break;
				case 4:
					Output(ResourceFiles.TalleTo.MSG_RUNNING_START_LANGUAGE);
					break;
				case 5:
					if (e.UserState.ToString() == "wizardNoUpdateRequired")
					{
						Output(Environment.NewLine);
						Output(ResourceFiles.TalleTo.wizardNoUpdateRequired);
					}
					break;
			}
		}

		/// <summary>
		/// Runs on the UI thread after the tool exits or the worker returns early. Next and Cancel
		/// are enabled again, while Back remains disabled as set in PageLoaded.
		/// </summary>
		private void backgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			string result = ReadProcessLog();
			wizardControl.NextEnabled = true;
			wizardControl.CancelEnabled = true;

			progressBar.Style = ProgressBarStyle.Blocks;

			// When no process log exists (for example the serial check stopped the run or the tool
			// could not start) the messages already in tbOutput are kept as the final output.
			if (result.Equals("No Log"))
				return;

			tbOutput.Clear();
			Output(Environment.NewLine);

			if (_task == Task.Both)
			{
				string firmware = "OK";
				string language = "OK";
				// A combined run checks each part separately with Contains, so the log may list
				// the two results in either order.
				if (!result.Contains("Firmware update: NoError"))
				{
					firmware = "Error";
				}

				if (!result.Contains("Language update: NoError"))
				{
					language = "Error";
				}

				result = string.Format("{0}: {1} {2}{3}: {4}", ResourceFiles.TalleTo.MSG_TASK_FIRMWARE, firmware, Environment.NewLine, ResourceFiles.TalleTo.MSG_TASK_LANGUAGE, language);
				Output("Result: " + result);

				Output(ResourceFiles.TalleTo.MSG_RUNNING_END_FIRMLANG);
			}
			else if (_task == Task.FirmwareUpdate)
			{
				// A firmware-only result counts as success only if the log begins with this text;
				// otherwise the whole log is shown with its prefix replaced by the localized task
				// name.
				if (result.StartsWith("Firmware update: NoError"))
				{
					result = "Result: " + string.Format("{0}: OK", ResourceFiles.TalleTo.MSG_TASK_FIRMWARE);
				}
				else
				{
					result = "Result: Error " + result.Replace("Firmware update", ResourceFiles.TalleTo.MSG_TASK_FIRMWARE);
				}
				Output(result);

				Output(ResourceFiles.TalleTo.MSG_RUNNING_END_FIRMWARE);

				String startupPath = Path.Combine(Application.StartupPath, FIRMWAREDIR);
				// Example: serial 1040000 gives "<startup>\Firmware\1040000.LOG".
				var logFileName = String.Format("{0}.LOG", Path.Combine(startupPath, automatchicdata.SerialNR.ToString()));
				if (File.Exists(logFileName))
				{
					_logfile = logFileName;
					// Written as a file: link so the rich text box can show it as a clickable
					// link; tbOutput_LinkClicked ignores the link text and opens _logfile.
					string linkText = String.Format(@"<file:/{0}>", "logfile");
					Output(String.Format(ResourceFiles.TalleTo.MSG_OPENLOG, linkText));
				}
			}
			else
			{
				// The same localized task name is shown with "OK" when the log begins with the
				// language success text and with "Error" in every other case.
				result =
					string.Format(
						result.StartsWith("Language update: NoError")
								? "{0}: OK"
								: "{0}: Error", ResourceFiles.TalleTo.MSG_TASK_LANGUAGE);
				Output("Result: " + result);

				Output(ResourceFiles.TalleTo.MSG_RUNNING_END_LANGUAGE);
			}
		}

		private static void RemoveProcessLog()
		{
			var processLogLocation = new FileInfo(Application.StartupPath + PROCESSLOG);
			if (processLogLocation.Exists)
			{
				processLogLocation.Delete();
			}
		}

		/// <summary>
		/// Replaces the whole text; like Output it re-invokes itself on the UI thread when called
		/// from another thread.
		/// </summary>
		private void SetOutput(string message)
		{
			if (tbOutput.InvokeRequired)
			{
				Invoke((MethodInvoker)(() => SetOutput(message)));
			}
			else
			{
				tbOutput.Text = message;
			}
		}

		/// <summary>
		/// Appends a line to tbOutput. From the worker thread it goes through Invoke, which waits
		/// until the UI thread has appended the text.
		/// </summary>
		private void Output(string message)
		{
			if (tbOutput.InvokeRequired)
			{
				tbOutput.Invoke((MethodInvoker)(() => Output(message)));
			}
			else
			{
				tbOutput.AppendText(message + Environment.NewLine);
			}
		}

		/// <summary>
		/// No thread marshalling; it is called only from UI-thread code (ResetRunningTasksPage).
		/// </summary>
		private void ClearOutput()
		{
			tbOutput.Text = string.Empty;
		}

		private static string GetAssemblyVersion()
		{
			var version = Assembly.GetExecutingAssembly().GetName().Version;
			return string.Format("{0}.{1}", version.Major, version.Minor);
		}

		/// <summary>
		/// Pulls every visible text from the resources of the current UI culture, then moves each
		/// value label right of its caption when a translated caption would overlap it.
		/// </summary>
		private void InitializeLanguage()
		{
			this.btnConnectDevices.Text = ResourceFiles.TalleTo.btnConnectDevicesText;
			this.chkConfig.Text = ResourceFiles.TalleTo.chkConfigText;
			this.chkFirmware.Text = ResourceFiles.TalleTo.chkFirmwareText;
			this.chkLanguage.Text = ResourceFiles.TalleTo.chkLanguageText;
			this.gbConfirmation.Text = ResourceFiles.TalleTo.gbConfirmationText;
			this.gbDeviceInfo.Text = ResourceFiles.TalleTo.gbDeviceInfoText;
			this.gbFirmware.Text = ResourceFiles.TalleTo.gbFirmwareText;
			this.gbLanguageFileSelection.Text = ResourceFiles.TalleTo.gbLanguageFileSelectionText;
			this.gbTask.Text = ResourceFiles.TalleTo.gbTaskText;
			this.lbl_firmwareversion.Text = ResourceFiles.TalleTo.lbl_firmwareversionText;
			this.lbl_instrumentid.Text = ResourceFiles.TalleTo.lbl_instrumentidText;
			this.lbl_NewFirmwareVersion.Text = ResourceFiles.TalleTo.lbl_NewFirmwareVersionText;
			this.lbl_portnumber.Text = ResourceFiles.TalleTo.lbl_portnumberText;
			this.lbl_serialNr.Text = ResourceFiles.TalleTo.lbl_serialNrText;
			this.lblInstrumentFirmware.Text = ResourceFiles.TalleTo.lblInstrumentFirmwareText;
			this.lblInstrumentID.Text = ResourceFiles.TalleTo.lblInstrumentIDText;
			this.lblInstrumentPort.Text = ResourceFiles.TalleTo.lblInstrumentPortText;
			this.lblInstrumentSerialNr.Text = ResourceFiles.TalleTo.lblInstrumentSerialNrText;
			this.lblNewFirmwareVersionInfo.Text = ResourceFiles.TalleTo.lblNewFirmwareVersionInfoText;
			this.lblSelectLanguage.Text = ResourceFiles.TalleTo.lblSelectLanguageText;
			this.wizardConnectDevice.Description = ResourceFiles.TalleTo.wizardConnectDeviceDescription;
			this.wizardConnectDevice.Title = ResourceFiles.TalleTo.wizardConnectDeviceTitle;
			this.wizardControl.BackText = ResourceFiles.TalleTo.wizardControlBackText;
			this.wizardControl.CancelText = ResourceFiles.TalleTo.wizardControlCancelText;
			this.wizardControl.HelpText = ResourceFiles.TalleTo.wizardControlHelpText;
			this.wizardControl.NextText = ResourceFiles.TalleTo.wizardControlNextText;
			this.wizardFinished.Description = ResourceFiles.TalleTo.wizardFinishedDescription;
			this.wizardFinished.Title = ResourceFiles.TalleTo.wizardFinishedTitle;
			this.wizardFirmwareLanguage.Description = ResourceFiles.TalleTo.wizardFirmwareLanguageDescription;
			this.wizardFirmwareLanguage.Title = ResourceFiles.TalleTo.wizardFirmwareLanguageTitle;
			this.wizardLanguage1.Description = ResourceFiles.TalleTo.wizardLanguage1Description;
			this.wizardLanguage1.Title = ResourceFiles.TalleTo.wizardLanguage1Title;
			this.wizardPageHome.Description = ResourceFiles.TalleTo.wizardPageHomeDescription;
			this.wizardPageHome.Title = ResourceFiles.TalleTo.wizardPageHomeTitle;
			this.wizardTaskRunning.Title = ResourceFiles.TalleTo.wizardTaskRunningTitle;

			// Example: caption at X 162 with width 89 ends at 251, so a value at 315 stays put; if
			// a translation widens the caption to 160 it ends at 322, and the value moves to 323
			// on the caption's Y.
			if (lblInstrumentFirmware.Location.X < lbl_firmwareversion.Location.X + lbl_firmwareversion.Size.Width)
				lblInstrumentFirmware.Location = new Point(lbl_firmwareversion.Location.X + lbl_firmwareversion.Size.Width + 1, lbl_firmwareversion.Location.Y);
			if (lblInstrumentID.Location.X < lbl_instrumentid.Location.X + lbl_instrumentid.Size.Width)
				lblInstrumentID.Location = new Point(lbl_instrumentid.Location.X + lbl_instrumentid.Size.Width + 1, lbl_instrumentid.Location.Y);
			if (lblInstrumentPort.Location.X < lbl_portnumber.Location.X + lbl_portnumber.Size.Width)
				lblInstrumentPort.Location = new Point(lbl_portnumber.Location.X + lbl_portnumber.Size.Width + 1, lbl_portnumber.Location.Y);
			if (lblInstrumentSerialNr.Location.X < lbl_serialNr.Location.X + lbl_serialNr.Size.Width)
				lblInstrumentSerialNr.Location = new Point(lbl_serialNr.Location.X + lbl_serialNr.Size.Width + 1, lbl_serialNr.Location.Y);
		}

		/// <summary>
		/// Chooses the target page when moving forward. When leaving the connect page with neither
		/// task box checked it returns without changing NewIndex; CheckNextOnConnectForm keeps Next
		/// disabled in that state anyway.
		/// </summary>
		private void Forward(CristiPotlog.Controls.Wizard.BeforeSwitchPagesEventArgs e)
		{
			switch (e.OldIndex)
			{
				case CONNECT:

					if (chkFirmware.Checked && !chkLanguage.Checked)
					{
						_task = Task.FirmwareUpdate;
					}
					else if (!chkFirmware.Checked && chkLanguage.Checked)
					{
						_task = Task.LanguageUpdate;
					}
					else if (chkFirmware.Checked && chkLanguage.Checked)
					{
						_task = Task.Both;
					}
					else
					{
						return;
					}

					e.NewIndex = FIRMLANG;

					break;
				case FIRMLANG:

					e.NewIndex = RUNTASK;

					break;
				case RUNTASK:

					e.NewIndex = FINISHED;

					break;
			}
		}

		/// <summary>
		/// Going back from the running page returns to the connect page, skipping the confirmation
		/// page; other backward moves keep the control's chosen index.
		/// </summary>
		private static void Backwards(CristiPotlog.Controls.Wizard.BeforeSwitchPagesEventArgs e)
		{
			switch (e.OldIndex)
			{
				case RUNTASK:
					e.NewIndex = CONNECT;
					break;
			}
		}

		private void PageLoaded(CristiPotlog.Controls.Wizard.AfterSwitchPagesEventArgs e)
		{
			switch (e.NewIndex)
			{
				case WELCOME:
					wizardControl.NextEnabled = true;
					break;
				case CONNECT:
					CheckNextOnConnectForm();
					break;
				case FIRMLANG:

					// The two groups are shown only for the tasks that use them; Both shows both
					// groups.
					gbLanguageFileSelection.Visible = _task == Task.Both || _task == Task.LanguageUpdate;
					gbFirmware.Visible = _task == Task.FirmwareUpdate || _task == Task.Both;
					// The template with its {0} placeholder is reloaded first, because the Format
					// call below replaces the placeholder and a second visit would otherwise have
					// nothing to fill.
					chkConfig.Text = ResourceFiles.TalleTo.chkConfigText;
					var taskText = _task == Task.LanguageUpdate ? ResourceFiles.TalleTo.MSG_READYLANGUAGE : (_task == Task.FirmwareUpdate ? ResourceFiles.TalleTo.MSG_READYFIRMWARE : ResourceFiles.TalleTo.MSG_READYLANGFIRM);

					chkConfig.Text = string.Format(chkConfig.Text, taskText);

					// The version label is updated only when the firmware folder passes
					// InitFirmwareDirectory; otherwise it keeps its previous text.
					if (InitFirmwareDirectory())
					{
						lbl_NewFirmwareVersion.Text = GetNewFirmwareVersion();
					}

					wizardControl.NextEnabled = chkConfig.Checked;

					if (InitLanguageFileDirectory())
					{
						InitLanguageFiles();
					}

					break;
				case RUNTASK:

					// All navigation is disabled before the worker starts, so the page cannot be
					// left or re-entered while it runs; RunWorkerAsync throws if the worker is
					// already busy.
					ResetRunningTasksPage();

					wizardControl.NextEnabled = false;
					wizardControl.BackEnabled = false;
					wizardControl.CancelEnabled = false;
					wizardTaskRunning.Title = ResourceFiles.TalleTo.MSG_RUNNING_FIRMLANG;
					wizardTaskRunning.Description = ResourceFiles.TalleTo.MSG_DONOTDISCONNECT;

					backgroundWorker.RunWorkerAsync();
					progressBar.Style = ProgressBarStyle.Marquee;

					break;
			}
		}

		private void ResetRunningTasksPage()
		{
			progressBar.Maximum = 100;
			progressBar.Minimum = 0;
			progressBar.Value = 0;
			ClearOutput();
		}

		/// <summary>
		/// Returns the sentinel "No Log" when the file is absent; RunWorkerCompleted tests for
		/// exactly this string.
		/// </summary>
		private static string ReadProcessLog()
		{
			var logFile = Application.StartupPath + PROCESSLOG;
			var processLog = new FileInfo(logFile);
			string result = "No Log";
			if (processLog.Exists)
			{
				result = processLog.OpenText().ReadToEnd();
			}

			return result;
		}

		private void wizard1_BeforeSwitchPages(object sender, CristiPotlog.Controls.Wizard.BeforeSwitchPagesEventArgs e)
		{
			// Direction is decided by comparing indices: a higher target counts as forward, an
			// equal or lower one as backward.
			if (e.NewIndex > e.OldIndex)
			{
				Forward(e);
			}
			else
			{
				Backwards(e);
			}
		}

		private void wizard1_AfterSwitchPages(object sender, CristiPotlog.Controls.Wizard.AfterSwitchPagesEventArgs e)
		{
			PageLoaded(e);
		}

		/// <summary>
		/// Only prints a warning while the worker is busy; e.Cancel is not changed here.
		/// </summary>
		private void wizard1_Cancel(object sender, CancelEventArgs e)
		{
			if (backgroundWorker.IsBusy)
				Output(ResourceFiles.TalleTo.MSG_DONOTCANCEL);
		}

		private void CheckNextOnConnectForm()
		{
			// Next requires a selected device and at least one of the two task boxes.
			wizardControl.NextEnabled = (automatchicdata != null) && (chkFirmware.Checked || chkLanguage.Checked);
		}

		private void btnConnectDevices_Click(object sender, EventArgs e)
		{
			try
			{
				Cursor = Cursors.WaitCursor;
				var devices = Automatchic3.ListInstruments();
				// Binding a non-empty list selects its first item and raises SelectedIndexChanged,
				// which fills automatchicdata and the info labels.
				cboConnectedDevices.DataSource = devices;
				cboConnectedDevices.DisplayMember = "SerialNr";
			}
			catch (Exception ex)
			{
				// On any listing failure the device list, the selection and the info labels are
				// cleared, so Next on this page stays disabled.
				MessageBox.Show(ex.Message, ResourceFiles.TalleTo.MSG_ERROR, MessageBoxButtons.OK, MessageBoxIcon.Error);
				cboConnectedDevices.DataSource = null;
				automatchicdata = null;
				SetInstrumentInfo();
			}
			finally
			{
				Cursor = Cursors.Default;
			}
		}

		private void cboConnectedDevices_SelectedIndexChanged(object sender, EventArgs e)
		{
			// With no ValueMember set, SelectedValue is the bound item itself; the exact type
			// check leaves automatchicdata null for anything else.
			if (cboConnectedDevices.SelectedValue != null && cboConnectedDevices.SelectedValue.GetType() == typeof(Automatchic3Data))
			{
				automatchicdata = (Automatchic3Data)cboConnectedDevices.SelectedValue;
			}
			else
			{
				automatchicdata = null;
			}

			SetInstrumentInfo();
			CheckNextOnConnectForm();
		}

		private void SetInstrumentInfo()
		{
			// With no device all four labels show the same placeholder resource.
			lblInstrumentID.Text = (automatchicdata != null) ? automatchicdata.Id : ResourceFiles.TalleTo.lblInstrumentFirmwareText;
			lblInstrumentPort.Text = (automatchicdata != null) ? automatchicdata.UsbPort.ToString() : ResourceFiles.TalleTo.lblInstrumentFirmwareText;
			lblInstrumentFirmware.Text = (automatchicdata != null) ? automatchicdata.FirmwareVersion : ResourceFiles.TalleTo.lblInstrumentFirmwareText;
			lblInstrumentSerialNr.Text = (automatchicdata != null) ? automatchicdata.SerialNR.ToString() : ResourceFiles.TalleTo.lblInstrumentFirmwareText;
		}

		private void cboDeviceLanguages_SelectedIndexChanged(object sender, EventArgs e)
		{
			if (cboDeviceLanguages.SelectedValue == null)
				return;

			selectedLanguageFileCode = (LanguageFileCode)cboDeviceLanguages.SelectedValue;
		}

		/// <summary>
		/// Shared by both task check boxes, so either change re-evaluates Next.
		/// </summary>
		private void chkFirmware_CheckedChanged(object sender, EventArgs e)
		{
			CheckNextOnConnectForm();
		}

		private void chkConfig_CheckedChanged(object sender, EventArgs e)
		{
			wizardControl.NextEnabled = chkConfig.Checked;
		}

		/// <summary>
		/// Closing is not cancelled; a busy worker only gets a warning line in tbOutput.
		/// </summary>
		private void Wizard_FormClosing(object sender, FormClosingEventArgs e)
		{
			if (backgroundWorker.IsBusy)
				Output(ResourceFiles.TalleTo.MSG_DONOTCANCEL);
		}

		private void tbOutput_LinkClicked(object sender, LinkClickedEventArgs e)
		{
			try
			{
				Process.Start("notepad.exe", _logfile);
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message, ResourceFiles.TalleTo.MSG_ERROR, MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
		}

		private bool InitFirmwareDirectory()
		{
			var directoryPath = Path.Combine(Application.StartupPath, FIRMWAREDIR);
			firmwareDir = new DirectoryInfo(directoryPath);

			// Example: a Firmware folder holding exactly four files whose names start with
			// "0E0001" returns true; a missing folder or any other count returns false.
			return (firmwareDir != null && firmwareDir.Exists && firmwareDir.GetFiles(FIRMWAREFILEFILTER).Length == FIRMWAREFILES);
		}

		/// <summary>
		/// Returns the trimmed second line of the first *.HEX file in the directory listing. An
		/// empty string is returned when no such file exists or on any error, including a file with
		/// only one line, where the second ReadLine returns null.
		/// </summary>
		private string GetNewFirmwareVersion()
		{
			try
			{
				var files = firmwareDir.GetFiles("*.HEX");
				if (files.Length == 0)
					return string.Empty;

				var firmwareFile = files[0];
				var fileReader = firmwareFile.OpenText();
				string nextLine = fileReader.ReadLine();

				nextLine = fileReader.ReadLine().Trim();

				return nextLine;
			}
			catch
			{
				return string.Empty;
			}
		}

		private bool InitLanguageFileDirectory()
		{
			var directoryPath = Path.Combine(Application.StartupPath, LANGUAGEDIR);
			languageFilesDir = new DirectoryInfo(directoryPath);

			// True when the folder exists and holds at least one *.txt file.
			return (languageFilesDir != null && languageFilesDir.Exists && (languageFilesDir.GetFiles(LANGUAGEFILEFILTER).Length >
				  0));
		}

		/// <summary>
		/// Builds the language list from the text files: each file supplies one numeric code, and
		/// the file name is stored against that code.
		/// </summary>
		private void InitLanguageFiles()
		{
			var files = languageFilesDir.GetFiles(LANGUAGEFILEFILTER);

			languageCollection.Clear();
			filenameDictionary.Clear();

			foreach (var file in files)
			{
				string langCode = "";
				using (var reader = file.OpenText())
				{
					int maxLinesToRead = 1, linesRead = 0;
					// ReadLine runs before the count check, so the loop ends holding the second
					// line of the file (null for a one-line file), and that value is what gets
					// parsed below.
					while (((langCode = reader.ReadLine()) != null) && linesRead < maxLinesToRead)
					{
						linesRead++;
					}
				}

				int code;
				if (Int32.TryParse(langCode, out code))
				{
					// Enum.Parse on a numeric string yields a value even for numbers that no
					// member defines; only NotSet is filtered out below.
					object enumCode = Enum.Parse(typeof(LanguageFileCode), code.ToString());

					if (enumCode != null)
					{
						var c = (LanguageFileCode)enumCode;
						if (c != LanguageFileCode.NotSet)
						{
							languageCollection.Add(c);
							// Two files with the same code make Dictionary.Add throw an
							// ArgumentException.
							filenameDictionary.Add(c, file.Name);
						}
					}
				}
			}

			cboDeviceLanguages.DataSource = languageCollection;
			// Preselects the entry whose text is "English"; FindStringExact returns -1 when there
			// is none.
			cboDeviceLanguages.SelectedIndex = cboDeviceLanguages.FindStringExact("English");
		}

		private void cboApplicationLanguage_SelectedIndexChanged(object sender, EventArgs e)
		{
			// Saves the chosen culture name, then reapplies all texts under that culture. Texts
			// built in PageLoaded, such as the confirmation line, pick up the new language on the
			// next page visit.
			Properties.Settings.Default.Language = cboApplicationLanguage.SelectedValue.ToString();
			Properties.Settings.Default.Save();
			Application.DoEvents();
			Thread.CurrentThread.CurrentUICulture = new CultureInfo(Settings.Default.Language);
			InitializeLanguage();
			Thread.CurrentThread.CurrentUICulture = new CultureInfo(Settings.Default.Language);
			Refresh();
		}
		private void Wizard_Load(object sender, EventArgs e)
		{
			// Brings the form to the foreground when it first loads.
			Activate();
		}

		#endregion Private Methods
	}
}
