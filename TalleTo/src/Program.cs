using System;
using System.Windows.Forms;
using System.IO;
using System.Threading;
using System.Globalization;
using System.Management;
using TalleTo.Exceptions;
using TalleTo.ResourceFiles;

namespace TalleTo
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            // apply settings to the application according to user preferences
            bool createdNew;

            // The mutex is held for the whole using block, so it stays owned while the wizard
            // runs; createdNew is false when another process already holds the name.
            using (Mutex mutex = new Mutex(true, "TalleTo", out createdNew))
            {
                if (!createdNew)
                    return;

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);                

                try
                {                                            
                    // An unknown culture name throws here and is reported through the catch below.
                    Thread.CurrentThread.CurrentUICulture = new CultureInfo(TalleTo.Properties.Settings.Default.Language);

                    var driverFile = Path.Combine(Environment.SystemDirectory, "FTD2XX.dll");

                    if (!File.Exists(driverFile))
                        throw new InvalidDriverException("Application cannot be executed. Missing required FTDI drivers.");
                                            
                    SplashScreen.ShowSplashScreen();
                    Application.DoEvents();
                    SplashScreen.SetStatus("Initializing core components...");

                    using (var searcher = new ManagementObjectSearcher(@"root\CIMV2", "SELECT * FROM Win32_PnPSignedDriver WHERE DriverProviderName = 'FTDI'"))
                    {
                        var objCollection = searcher.Get();
                        SplashScreen.SetStatus(ResourceFiles.TalleTo.MSG_Splash);

                        foreach (var obj in objCollection)
                        {
                            // A driver entry lacking either field stops startup rather than being
                            // skipped.
                            if (obj["DriverProviderName"] == null || obj["DriverVersion"] == null)
                                throw new InvalidDriverException("TalleTo application cannot be executed. Missing required FTDI drivers.");

                            if (obj["DriverProviderName"].ToString() == "FTDI" && new Version(obj["DriverVersion"].ToString()) < new Version("1.5.0.0"))
                                throw new InvalidDriverException("FTDI driver may not be compatible with TalleTo application.");
                        }
                    }
                }
                catch (Exception ex)
                {
                    SplashScreen.CloseForm();
                    MessageBox.Show(Form.ActiveForm, ex.Message, "Automatchic TalleTo " + ResourceFiles.TalleTo.MSG_ERROR, MessageBoxButtons.OK, MessageBoxIcon.Error);  
                    return;
                }
                SplashScreen.CloseForm();
				Application.Run(new Wizard());                             
			}	
        }       
    }
}
