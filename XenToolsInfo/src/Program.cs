/*
 * Runs a tray program as a single instance, or, when started with "-stop", ends the other running
 * copies of it instead. The stop path kills every other process named XenToolsTray, waits for each
 * to exit and then deletes the per-user registry key under Software\GalviTo\XenTools. The normal
 * path claims a named mutex, sets up tracing, creates the BalloonTipInit object and runs a message
 * loop with no form. Cleanup disposes that object and exits the loop, and the mutex is released
 * only by the instance that created it.
 */
using System;
using System.Windows.Forms;
using System.Diagnostics;
using System.Threading;
using Microsoft.VisualBasic.ApplicationServices;
using Microsoft.Win32;

namespace XenToolsInfo
{
    public static class Program
    {
        /// <summary>
        /// Stays null until Main assigns it, which is why CleanupResources uses a null-conditional
        /// call.
        /// </summary>
        static BalloonTipInit balloonTipInit;

        static void InitializeLogging()
        {
            try
            {
                // The listener is added only when the flag is set, but the start-up message is
                // still written to whatever listeners already exist.
                if (TraceLevel.EnableLogFile)
                {
                    // Create XenToolsTray log file
                    TimeDateTraceListener timeDateListener = new TimeDateTraceListener("XenToolsTray");
                    Trace.Listeners.Add(timeDateListener);
                }
                Trace.WriteLine("XenToolsTray logging Initialized");
            }
            catch (Exception e)
            {
                Trace.WriteLine("Failed to create XenToolsTray debug log: " + e.ToString());
            }
        }
        public static void CleanupResources()
        {
            try
            {
                // Application.Exit sits in finally so the message loop is told to stop even if
                // Dispose throws.
                balloonTipInit?.Dispose();
            }
            catch (Exception e)
            {
                if (TraceLevel.Error)
                    Trace.WriteLine("Error during cleanup: " + e.ToString());
            }
            finally
            {
                System.Windows.Forms.Application.Exit();
            }
        }

        static void TrayLastNotifyDelete()
        {
            // The key is opened writable, and the open also serves as an existence check, because
            // a null result means there is nothing to delete.
            using (RegistryKey getLastTrayNotifyKey = Registry.CurrentUser.OpenSubKey(@"Software\GalviTo\XenTools", true))
            {
                if (getLastTrayNotifyKey != null)
                {
                    getLastTrayNotifyKey.Close();
                    // Passing false means no exception is raised if the key tree is already gone.
                    Registry.CurrentUser.DeleteSubKeyTree(@"Software\GalviTo\XenTools", false);
                }
            }
        }

        static void KillXenToolsTrayProcess(string processName)
        {
            // Get the current process ID so we don't kill ourselves
            var currentProcess = Process.GetCurrentProcess();
            var processesByName = Process.GetProcessesByName(processName);
            
            // A failure on one process is logged and the loop moves on to the next.
            foreach (var process in processesByName)
            {
                // Don't kill our own process
                if (process.Id != currentProcess.Id)
                {
                    // Kill the process
                    try
                    {
                        process.Kill();
                        // Waiting for each exit means the registry key is deleted only after the
                        // processes have ended.
                        process.WaitForExit();  // Wait for the process to exit
                    }
                    catch (Exception ex)
                    {
                        if (TraceLevel.Error)
                            Trace.WriteLine($"Failed to kill process: {ex.Message}");
                    }
                }
            }
            
            // Delete the tray notification registry key after closing
            TrayLastNotifyDelete();
        }

        [STAThread]
        public static void Main(string[] args)
        {
            Mutex mutex = null;
            bool createdNew = false;

            // Only the first argument is checked, as an exact case-sensitive match, and this path
            // never takes the mutex, so it works while the tray instance is running.
            if (args.Length > 0 && args[0] == "-stop")
            {
                KillXenToolsTrayProcess("XenToolsTray");
                return;
            }

            // Single instance check
            try
            {
                // Passing true asks to own the mutex; createdNew comes back false when another
                // process already holds the name, and this instance then quits.
                mutex = new Mutex(true, "XenToolsTrayMutex", out createdNew);
                if (!createdNew)
                {
                    Trace.WriteLine("Another instance of XenToolsTray is already running.");
                    return;
                }

                // Run the application with error handling
                try
                {
                    // Initialize logging and notifications before starting the main application
                    InitializeLogging();
                    balloonTipInit = new BalloonTipInit();
                    System.Windows.Forms.Application.EnableVisualStyles();
                    // With no form given, the loop runs until Application.Exit is called.
                    System.Windows.Forms.Application.Run();
                }
                catch (Exception e)
                {
                    if (TraceLevel.Error)
                        Trace.WriteLine("Exception in Main: " + e.ToString());
                }
                finally
                {
                    CleanupResources();
                }
            }
            catch (Exception ex)
            {
                // Log any unexpected exceptions during mutex initialization
                if (TraceLevel.Error)
                    Trace.WriteLine("Exception in single instance check: " + ex.ToString());
            }
            finally
            {
                // Calling ReleaseMutex on a mutex this thread does not own throws, so the second
                // instance must skip it.
                if (createdNew)
                {
                    // Release the mutex only if this instance created it
                    mutex?.ReleaseMutex();
                }
            }
        }
    }
}
