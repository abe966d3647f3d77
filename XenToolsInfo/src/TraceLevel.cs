/*
 * Holds process-wide switches for trace levels and the log file, set once by the static
 * constructor from defaults and then from an optional machine-wide registry value read as bit
 * flags.
 */
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using System.Diagnostics;

namespace XenToolsInfo
{
    internal static class TraceLevel
    {
        public static bool Error { get; private set; }
        public static bool Warning { get; private set; }
        public static bool Info { get; private set; }
        public static bool Verbose { get; private set; }
        public static bool EnableLogFile { get; private set; }
        static TraceLevel()
        {
            // Default values
            Error = true;
            Warning = true;
            Info = true;
            Verbose = false;
            EnableLogFile = true;

            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey("Software\\GalviTo\\XenTools\\XenToolsTray"))
                {
                    if (key != null)
                    {
                        // Bits 1, 2, 4 and 8 enable Error, Warning, Info and Verbose, so the
                        // default 7 enables all but Verbose; a value that isn't a DWORD makes the
                        // cast throw, and the empty catch keeps the defaults.
                        int traceValueInt = (int)key.GetValue("TraceLevel", 7); // Default to all levels if not found

                        Error = (traceValueInt & 1) != 0;
                        Warning = (traceValueInt & 2) != 0;
                        Info = (traceValueInt & 4) != 0;
                        Verbose = (traceValueInt & 8) != 0;

                        EnableLogFile = ((int)key.GetValue("EnableLogFile", EnableLogFile ? 1 : 0) != 0);
                    }
                }
            }
            catch { }
        }
    }
}
