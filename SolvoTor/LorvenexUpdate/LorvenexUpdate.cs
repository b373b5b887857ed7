using System;
using System.IO;

namespace SolvoTor
{
    /// <summary>
    /// LorvenexUpdate.exe, started by the TalleTo wizard. Its seven positional arguments are the
    /// firmware folder, the language folder, the process log path, the language file name (or
    /// "empty"), the date format (an InstrumentDateFormat name), the task (0 firmware, 1 language,
    /// 2 both) and the USB port. Each transfer writes one result line to the process log.
    /// </summary>
    public static class LorvenexUpdate
    {
        public static int Main(string[] args)
        {
            if (args.Length != 7)
            {
                Console.Error.WriteLine("Usage: LorvenexUpdate <firmware dir> <language dir> <process log> <language file|empty> <date format> <task 0|1|2> <usb port>");
                return 1;
            }

            var format = (InstrumentDateFormat)Enum.Parse(typeof(InstrumentDateFormat), args[4]);
            var task = Int32.Parse(args[5]);
            var port = Int32.Parse(args[6]);

            using (var log = new StreamWriter(args[2], false))
            {
                if (task == 0 || task == 2)
                    log.WriteLine("Firmware update: " + Result(TalleToHandler.UpdateFirmware(port, args[0])));
                if (task == 1 || task == 2)
                    log.WriteLine("Language update: " + Result(TalleToHandler.UploadLanguageFile(port, args[1], args[3], format)));
            }
            return 0;
        }

        private static ErrorCode Result(bool succeeded)
        {
            return succeeded ? ErrorCode.NoError : TalleToHandler.GetLastErrorCode();
        }
    }
}
