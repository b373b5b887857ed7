using System;

namespace SolvoTor
{
    /// <summary>
    /// Class sending the Instrument languagefile to a conntected Instrument. 
    /// </summary>
    public static class TalleToHandler
    {


        /// <summary>
        /// Updates firmware and language of Bykert Instrument.
        /// </summary>
        /// <param name="portNumber">Valid COM port number</param>
        /// <param name="fwPath">
        /// Path to the directory containing the "Firmware_Bykert.b96"-file.
        /// Example: "C:\\FirmwareDir\\Firmware_Bykert.b96"
        /// </param>
        /// <param name="lngPath">
        /// Path to the directory containing the language files (.csv).
        /// </param>
        /// <param name="defaultLng">
        /// The default language index of the instrument.
        /// </param>
        /// <returns>true if update succeeded, else false</returns>
        public static bool UpdateFirmware(
            System.Int32 portNumber,
            System.String fwPath,
            System.String lngPath,
            LanguageFileCode defaultLng)
        {
            // Any exception from the native call, including a missing library or entry point, is
            // reported as false, so a false result alone does not say whether the transfer ran.
            try
            {
                // The last argument is always false here, so the native GUI option is never turned
                // on from this class.
                return TalleToShell.lorvenexEFWUpdate(portNumber, fwPath, lngPath, (short)defaultLng, false);
            }
            catch (Exception e)
            {
                return false;
            }
        }

        /// <summary>
        /// Updates the firmware to latest version.
        /// </summary>
        /// <param name="portNumber">Valid COM port number</param>
        /// <param name="path">
        /// Path to the directory containing the "Firmware_Bykert.b96"-file.
        /// Example: "C:\\FirmwareDir\\Firmware_Bykert.b96"
        /// </param>
        /// <returns>true if update succeeded, else false</returns>
        public static bool UpdateFirmware(
            System.Int32 portNumber,
            System.String path)
        {
            try
            {
                // As above, the GUI flag is always false.
                return TalleToShell.lorvenexFWUpdate(portNumber, path, false);
            }
            catch (Exception e)
            {
                return false;
            }
        }

        /// <summary>
        /// Updates the language file of Bykert Instrument.
        /// </summary>
        /// <param name="portNumber">Valid COM port.</param>
        /// <param name="languageDir">Full path to the directory containg the language files (.csv)</param>
        /// <param name="languageCode">
        /// The three digit language code of the language that will be uploaded.
        /// </param>
        /// <param name="defaultLanguage">
        /// The three digit language code of the new default language of the intrument.
        /// </param>
        /// <param name="format">
        /// Date format (0=German, 1=USA, 2=Japanese) 
        /// selecting correct date representation of instrument in language menu.
        /// </param>
        /// <returns>true if succeeded, else false</returns>
        /// <remarks>
        /// Only the selected language will be uploaded to the connected LORVENEX-instrument. 
        /// Other language settings will not be effected by this function.
        /// Remember to call GetLastErrorCode() if function fails. 
        /// </remarks>
        public static bool UploadLanguageFile(
            System.Int32 portNumber,
            System.String languageDir,
            LanguageFileCode languageCode,
            LanguageFileCode defaultLanguage,
            InstrumentDateFormat format)
        {
            try
            {
                // Both language codes are narrowed to short and the date format to byte to match
                // the native signature.
                return TalleToShell.lorvenexNLngUpdate(portNumber, languageDir, (short)languageCode, (short)defaultLanguage, (byte)format);
            }
            catch (Exception e)
            {
                return false;
            }
        }

        /// <summary>
        /// Updates the language file of Bykert Instrument.
        /// </summary>
        /// <param name="portNumber">Valid COM port.</param>
        /// <param name="languageDir">Full path to the directory containg the language files (.csv)</param>
        /// <param name="fileName">
        /// The name of the language file which will be uploaded.
        /// </param>
        /// <param name="format">
        /// Date format (0=German, 1=USA, 2=Japanese) 
        /// selecting correct date representation of instrument in language menu.
        /// </param>
        /// <returns>true if succeeded, else false</returns>
        public static bool UploadLanguageFile(
            System.Int32 portNumber,
            System.String languageDir,
            System.String fileName,
            InstrumentDateFormat format)
        {
            try
            {
                // The file name is passed through as given, without checks; checking is left to
                // the native library.
                return TalleToShell.lorvenexSLngUpdate(portNumber, languageDir, fileName, (byte)format);
            }
            catch (Exception e)
            {
                return false;
            }
        }
  

        /// <summary>
        /// Gets the error code of the last executed transfer operation.
        /// </summary>
        /// <returns>Error code</returns>
        public static ErrorCode GetLastErrorCode()
        {
            try
            {
                // The native byte is turned into its decimal text and parsed by name or number, so
                // a value with no matching member still parses as that raw number and is not
                // mapped to Other. Only a native failure or an exception lands on Other.
                return (ErrorCode) Enum.Parse(typeof(ErrorCode), TalleToShell.lorvenexECode().ToString());
            }
            catch (Exception e)
            {
                return ErrorCode.Other;
            }
        }
    }

    /// <summary>
    /// Values are passed to the native library as short, so every member must stay within short
    /// range; the leading zeros are only formatting and the values are decimal, e.g. 031 is 31.
    /// The codes follow the international dialling codes (English is 001, the US code). NotSet
    /// is no language file's code: no language chosen.
    /// </summary>
    public enum LanguageFileCode
    {
        NotSet = -1,
        Original = 0,
        English = 001,
        Russia = 007,
        Dutch = 031,
        French = 033,
        Spanish = 034,
        Hungarian = 036,
        Italian = 039,
        Danish = 045,
        Swedish = 046,
        Norwegian = 047,
        Polish = 048,
        German = 049,
        Peruvian = 051,
        Turkish = 090,
        Finnish = 358,
        Portuguese = 351
    }

    /// <summary>
    /// GetLastErrorCode maps native byte values to members by position, so NoError is 0 and Other
    /// is 7; inserting or reordering members changes that mapping.
    /// </summary>
    public enum ErrorCode
    {
        NoError,
        NoValidPortNumber,
        NoInstrumentConnected,
        FileError,
        SetBaudRateFailed,
        FileTransferError,
        InvalidParameter,
        Other
    }

    /// <summary>
    /// The member order fixes the byte sent to the instrument: German 0, USA 1, Japanese 2.
    /// </summary>
    public enum InstrumentDateFormat
    {
        German,
        USA,
        Japanese
    }
}
