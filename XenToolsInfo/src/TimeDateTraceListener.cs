using Microsoft.VisualBasic.Logging;
using System;
using System.IO;

namespace XenToolsInfo
{
    /// <summary>
    /// File trace listener that puts the local time at the start of every line and writes one file
    /// per day under LocalAppData\GalviTo\XenToolsTray.
    /// </summary>
    internal class TimeDateTraceListener : Microsoft.VisualBasic.Logging.FileLogTraceListener
    {
        public TimeDateTraceListener(string name) : base(name)
        {
            // Override default settings
            this.Append = true;
            this.AutoFlush = true;
            // Caps each file at 1 MiB (1024 * 1024 bytes); writes past that make base.WriteLine
            // throw, and the overrides below ignore the error.
            this.MaxFileSize = 1024 * 1024;
            // Daily scheduling adds the date to BaseFileName, giving one log file per day.
            this.LogFileCreationSchedule = Microsoft.VisualBasic.Logging.LogFileCreationScheduleOption.Daily;
            this.Location = Microsoft.VisualBasic.Logging.LogFileLocation.Custom;
            var AppLocalDataPath = Path.Combine(
                       Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                       "GalviTo",
                       "XenToolsTray");
            var LogName = "XenToolsTray.9.6.1.16";
            // Created beforehand because FileLogTraceListener does not create a custom location.
            Directory.CreateDirectory(AppLocalDataPath);    //ensure path exists.
            this.CustomLocation = AppLocalDataPath;
            this.BaseFileName = LogName; //Results in <apppath>\XenToolsTray.9.6.1.16

        }

        public override void WriteLine(object o)
        {
            try
            {
                // A null object would throw here; it is dropped silently along with other write
                // errors.
                base.WriteLine(DateTime.Now.ToString() + " : " + o.ToString());
            }
            catch
            {
                // ignore tracing errors
            }
        }

        /// <summary>
        /// Errors are swallowed so that failed logging never ends the monitor thread.
        /// </summary>
        public override void WriteLine(string message)
        {
            try
            {
                base.WriteLine(DateTime.Now.ToString() + " : " + message);
            }
            catch
            {
                // ignore tracing errors
            }
        }
    }
}
