/*
 * Declares the native entry points of lorvenexInstrMod.dll that TalleToHandler wraps. Each
 * transfer call returns a success flag, and lorvenexECode afterwards reports the byte error code
 * of the last transfer, which the handler parses into ErrorCode.
 */
using System;
using System.Runtime.InteropServices;

namespace SolvoTor
{
    /// <summary>
    /// Holds the raw P/Invoke declarations; a private constructor keeps it from being instantiated,
    /// and callers go through TalleToHandler.
    /// </summary>
    internal sealed class TalleToShell
    {
        /// <summary>
        /// The DLL is loaded by name on the first call, so a missing library raises
        /// DllNotFoundException, which the handler's catch blocks turn into false.
        /// </summary>
        private const string DllPath="lorvenexInstrMod.dll";

        /// <summary>
        /// With ExactSpelling false, the runtime may also try the entry name with an A suffix when
        /// it binds these ANSI-marshalled string functions.
        /// </summary>
        [DllImport(DllPath, ExactSpelling = false)]
        public static extern bool lorvenexEFWUpdate(
            System.Int32 aPort, 
            System.String aFw, 
            System.String aLng, 
            System.Int16 aDef,
            System.Boolean aGUI);

        [DllImport(DllPath,ExactSpelling=false)]
        public static extern bool lorvenexFWUpdate(
            System.Int32 aPort,
            System.String aDir,
            System.Boolean aGUI);

        [DllImport(DllPath,ExactSpelling=false)]
        public static extern bool lorvenexNLngUpdate(
            System.Int32 aPort,
            System.String aDir, 
            System.Int16 aLng, 
            System.Int16 aDef, 
            System.Byte aDate);

        [DllImport(DllPath, ExactSpelling=false)]
        public static extern bool lorvenexSLngUpdate(
            System.Int32 aPort, 
            System.String aDir, 
            System.String aLng,
            System.Byte aDate);


        [DllImport(DllPath, ExactSpelling = false)]
        public static extern System.Byte lorvenexECode();

        private TalleToShell() { }

    }


}
