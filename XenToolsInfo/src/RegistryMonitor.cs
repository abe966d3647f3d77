/*
 * Watches machine registry keys on a background thread and turns install-status and driver-reboot
 * changes into tray callbacks: a balloon message, a warning icon and disabling update checks.
 * StartMonitoring launches the thread, which opens the keys and then loops. Each pass re-arms
 * asynchronous RegNotifyChangeKeyValue calls on static auto-reset events and waits on them
 * together with a manual-reset terminate event. The last announced status is cached in a field and
 * persisted in the current user's hive, so a restart repeats a message only when the status
 * changed or still needs attention. StopMonitoring signals terminate; both it and the thread's
 * exit path dispose the static events, and StartMonitoring recreates them.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using System.Runtime.InteropServices;
using System.Diagnostics;

namespace XenToolsInfo
{
    public class RegistryMonitor
    {
        /// <summary>
        /// Win32 call that arms a one-shot notification: with asynchronous true it returns at once
        /// and signals hEvent on the next change, so it must be called again after every signal; a
        /// nonzero result is an error code.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern int RegNotifyChangeKeyValue(
            IntPtr hKey, bool watchSubtree, int notifyFilter, IntPtr hEvent, bool asynchronous);

        /// <summary>
        /// Notifies on values added, changed or deleted in the key, and with watchSubtree also in
        /// its subkeys.
        /// </summary>
        private const int REG_NOTIFY_CHANGE_LAST_SET = 0x00000004;
        /// <summary>
        /// Receives the text to show; besides status and reboot messages, the base-key branch also
        /// passes the AutoUpdateCheck value through it.
        /// </summary>
        private readonly Action<string> onRegistryChanged;
        /// <summary>
        /// Invoked after every base-key change, whatever value changed.
        /// </summary>
        private readonly Action onDisableCheckForUpdate;
        /// <summary>
        /// true shows the warning icon (Failed, NeedsReboot); false clears it (Installed,
        /// Installing).
        /// </summary>
        private readonly Action<bool> onShowWarningIcon;
        
        /// <summary>
        /// Set by StartMonitoring; cleared by the thread's own cleanup, or by StopMonitoring after
        /// a successful join.
        /// </summary>
        private Thread registryThread;
        /// <summary>
        /// Ends the outer retry loop in StartMonitorRegistry; set by StopMonitoring, by the
        /// terminate branch and when event handles can't be prepared.
        /// </summary>
        private bool stopRequested = false;
        /// <summary>
        /// Chooses which second key is armed each pass: true watches the whole Services key until
        /// the monitor Request key can be opened, false watches that Request key directly.
        /// </summary>
        private bool waitonServicesRegKey = true;
        /// <summary>
        /// Drivers already announced as needing a reboot, so each is reported once until its Reboot
        /// flag clears; touched only on the monitor thread.
        /// </summary>
        private List<string> notifiedDrivers = new List<string>();

        /// <summary>
        /// Static, so shared by every instance; the IntPtr fields cache raw handles of the three
        /// notify events for the native call and stay valid only while the matching EventWaitHandle
        /// is alive.
        /// </summary>
        private static class ThreadEvents
        {
            /// <summary>
            /// Auto-reset, so WaitAny consumes the signal and the next change needs a fresh
            /// RegNotifyChangeKeyValue.
            /// </summary>
            public static EventWaitHandle eventNotifyBaseReg = new EventWaitHandle(false, EventResetMode.AutoReset); 
            public static EventWaitHandle eventNotifyServicesReg = new EventWaitHandle(false, EventResetMode.AutoReset);
            public static EventWaitHandle eventNotifyServicesMonitorReg = new EventWaitHandle(false, EventResetMode.AutoReset);
            /// <summary>
            /// Manual-reset so it stays set: the loop's WaitOne(0) poll and WaitAny both see it,
            /// and StartMonitoring has to Reset it.
            /// </summary>
            public static EventWaitHandle eventTerminate = new EventWaitHandle(false, EventResetMode.ManualReset);
            public static IntPtr eventHandleBaseRegKey = IntPtr.Zero;
            public static IntPtr eventHandleServicesRegKey = IntPtr.Zero;
            public static IntPtr eventHandleServicesMonitorRegKey = IntPtr.Zero;
        }
        public static class Constants
        {
            public const int ERROR_FILE_NOT_FOUND = 2;
            /// <summary>
            /// Delay between retry passes in StartMonitorRegistry; a failed key open sleeps it
            /// twice, so 10 s pass between attempts.
            /// </summary>
            public const int RetryIntervalMs = 5000;
            /// <summary>
            /// Milliseconds StopMonitoring waits for the thread before leaving cleanup to the
            /// thread itself.
            /// </summary>
            public const int ThreadJoin = 1000;
            public const int Millisec = 1000;
        }
        /// <summary>
        /// Order must match the array passed to WaitAny, since its return value is compared against
        /// these values.
        /// </summary>
        public enum EventSignalIndex
        {
            RegNotifyBaseReg = 0,
            RegNotifyServicesReg = 1,
            RegNotifyServicesMonitorReg = 2,
            TerminateEvent = 3
        }
        public static class RegistryKeys
        {
            public const string InstallModeKey = "InstallMode";
            public const string InstallStatusKey = "InstallStatus";
            public const string XenToolsTrayLastNotify = "XenToolsTrayLastNotify";
            /// <summary>
            /// Returned by the readers for a missing key, a missing or empty value, or an error;
            /// callers treat it as not present.
            /// </summary>
            public const string DefaultStatus = "Unknown";
        }

        /// <summary>
        /// Raw handles of the open RegistryKey objects below, passed to RegNotifyChangeKeyValue and
        /// zeroed together with their key on dispose.
        /// </summary>
        private IntPtr xenToolsBaseRegKey = IntPtr.Zero;
        private IntPtr xenToolsServicesRegKey = IntPtr.Zero;
        private IntPtr xenToolsServicesMonitorRegKey = IntPtr.Zero;
        /// <summary>
        /// Last status acted on; loaded from the persisted value at thread start and compared
        /// case-insensitively in EvaluateInstallStatus.
        /// </summary>
        private string installStatus = null;
        private RegistryKey TrayBaseRegKey;
        private RegistryKey TrayServicesRegKey;
        private RegistryKey TrayServicesMonitorRegKey;

        /// <summary>
        /// Stores the callbacks only; any of them may be null, since every call site uses ?. or a
        /// null check.
        /// </summary>
        public RegistryMonitor(Action<string> ShowBalloon, Action DisableUpdates, Action<bool> ShowWarningIcon)
        {
            onRegistryChanged = ShowBalloon;
            onDisableCheckForUpdate = DisableUpdates;
            onShowWarningIcon = ShowWarningIcon;
        }

        public void StartMonitoring()
        {
            // Creates again the events that an earlier stop disposed, and clears a terminate
            // signal left from it; otherwise a restarted thread would exit at once.
            ThreadEvents.eventNotifyBaseReg ??= new EventWaitHandle(false, EventResetMode.AutoReset);
            ThreadEvents.eventNotifyServicesReg ??= new EventWaitHandle(false, EventResetMode.AutoReset);
            ThreadEvents.eventNotifyServicesMonitorReg ??= new EventWaitHandle(false, EventResetMode.AutoReset);
            ThreadEvents.eventTerminate ??= new EventWaitHandle(false, EventResetMode.ManualReset);
            ThreadEvents.eventTerminate.Reset();
            stopRequested = false;
            // While an earlier thread is still alive, for example after a timed-out join, no
            // second thread is started.
            if (registryThread == null || !registryThread.IsAlive)
            {
                // Background thread, so it doesn't keep the process alive on exit.
                registryThread = new Thread(StartMonitorRegistry) { IsBackground = true };
                registryThread.Start();
            }
        }

        public void StopMonitoring()
        {
            if (registryThread != null && registryThread.IsAlive)
            {
                // Set before signaling so the outer retry loop ends too; the thread may be in a 5
                // s retry sleep, in which case the 1 s join times out.
                stopRequested = true;
                ThreadEvents.eventTerminate.Set();
                // A thread still running after the join disposes the events itself on its way out.
                if (!registryThread.Join(Constants.ThreadJoin))
                    return;
            }
            // The static events are disposed and set to null here; StartMonitoring creates them
            // again.
            DisposeThreadEvents();
            registryThread = null;

        }
        /// <summary>
        /// Creates the per-user tray key with the given value only when the key is absent; an
        /// existing key returns at once and keeps whatever value it holds, or none. This gives
        /// TrayLastNotifyWrite, which only opens, a key to write to.
        /// </summary>
        private void TrayLastNotifyCreateOpen(string value)
        {
            //ensure base path exist
            using (RegistryKey baseKey = Registry.CurrentUser.OpenSubKey("SOFTWARE\\GalviTo\\XenTools\\XenToolsTray", false))
            {
                if(baseKey!=null)
                {
                    return;
                }
            }
            using (RegistryKey baseKey = Registry.CurrentUser.CreateSubKey("SOFTWARE\\GalviTo\\XenTools\\XenToolsTray", true))
            {
                if (baseKey != null)
                {
                    baseKey.SetValue(RegistryKeys.XenToolsTrayLastNotify, value, RegistryValueKind.String);
                }
            }
        }
        private string TrayLastNotifyRead()
        {

            using (RegistryKey baseKey = Registry.CurrentUser.OpenSubKey("SOFTWARE\\GalviTo\\XenTools\\XenToolsTray", false))
            {
                
                if (baseKey != null)
                {
                    // Any stored type is read as text; a missing key, a missing value or empty
                    // text traces an error and yields Unknown.
                    string readValue = baseKey.GetValue(RegistryKeys.XenToolsTrayLastNotify)?.ToString();
                    if (!string.IsNullOrEmpty(readValue))
                    {
                        return readValue;
                    }
                }
                if (TraceLevel.Error) Trace.WriteLine("Registry not present: " + RegistryKeys.XenToolsTrayLastNotify);
                return RegistryKeys.DefaultStatus;
            }
        }
        /// <summary>
        /// Opens for writing without creating, so it does nothing until TrayLastNotifyCreateOpen
        /// has made the key.
        /// </summary>
        private void TrayLastNotifyWrite(string value)
        {
            using (RegistryKey baseKey = Registry.CurrentUser.OpenSubKey("SOFTWARE\\GalviTo\\XenTools\\XenToolsTray", true))
            {
                if (baseKey != null)
                {
                    baseKey.SetValue(RegistryKeys.XenToolsTrayLastNotify, value, RegistryValueKind.String);
                }
            }
        }
        /// <summary>
        /// Caches the raw OS handle of an event once; a non-zero handle is returned as it is, so
        /// DisposeThreadEvent must zero it when the event is disposed, or a stale handle would be
        /// reused.
        /// </summary>
        private bool EnsureEventHandle(ref IntPtr handle, EventWaitHandle waitHandle, string name)
        {
            if (handle != IntPtr.Zero) return true;
            if (waitHandle == null || waitHandle.SafeWaitHandle == null || waitHandle.SafeWaitHandle.IsInvalid)
            {
                if (TraceLevel.Error) Trace.WriteLine(name + " error");
                return false;
            }
            // DangerousGetHandle adds no reference; the value stays usable only while the event is
            // alive.
            handle = waitHandle.SafeWaitHandle.DangerousGetHandle();
            return true;
        }
        /// <summary>
        /// Prepares all three notify handles in order and stops at the first failure; the terminate
        /// event needs no raw handle because only WaitAny uses it.
        /// </summary>
        private bool EventNotifyHandle()
        {
            try
            {
                if (!EnsureEventHandle(ref ThreadEvents.eventHandleBaseRegKey, ThreadEvents.eventNotifyBaseReg, "eventNotifyBaseReg"))
                    return false;

                if (!EnsureEventHandle(ref ThreadEvents.eventHandleServicesRegKey, ThreadEvents.eventNotifyServicesReg, "eventNotifyServicesReg"))
                    return false;

                if (!EnsureEventHandle(ref ThreadEvents.eventHandleServicesMonitorRegKey, ThreadEvents.eventNotifyServicesMonitorReg, "eventNotifyServicesMonitorReg"))
                    return false;

                return true;
            }
            catch (Exception ex)
            {
                if (TraceLevel.Error) Trace.WriteLine("EventNotifyHandle exception: " + ex);
                return false;
            }

        }
        /// <summary>
        /// Opens an HKLM key read-only once and caches it with its raw handle; an already open key
        /// returns true unchecked, and an absent key returns false without tracing, which is the
        /// normal case for the optional monitor key.
        /// </summary>
        private bool EnsureRegistryKeyHandle(ref RegistryKey regKey, string regPath, ref IntPtr handle, string name)
        {
            if (regKey != null) return true;
            regKey = Registry.LocalMachine.OpenSubKey(regPath, false);
            if (regKey == null) { return false; }
            var safeHandle = regKey.Handle;
            if (safeHandle == null || safeHandle.IsInvalid)
            {
                if (TraceLevel.Error) Trace.WriteLine(name + " Handle error");
                return false;
            }
            // The raw handle is valid only while regKey is open; DisposeRegistryKey zeroes it on
            // close.
            handle = safeHandle.DangerousGetHandle();
            return true;
        }
        private bool RegOpenHandleRegistryKeys()
        {
            try
            {

                // The base and Services keys are required, and if either is missing the pass
                // fails; the monitor Request key is optional, and opening it switches watching
                // from Services to it. If it is missing, waitonServicesRegKey keeps its current
                // value.
                if (!EnsureRegistryKeyHandle(ref TrayBaseRegKey, "Software\\GalviTo\\XenTools", ref xenToolsBaseRegKey, nameof(TrayBaseRegKey)))
                    return false;

                if (!EnsureRegistryKeyHandle(ref TrayServicesRegKey, "SYSTEM\\CurrentControlSet\\Services", ref xenToolsServicesRegKey, nameof(TrayServicesRegKey)))
                    return false;

                if (EnsureRegistryKeyHandle(ref TrayServicesMonitorRegKey, "SYSTEM\\CurrentControlSet\\Services\\xenbus_monitor\\Request", ref xenToolsServicesMonitorRegKey, nameof(TrayServicesMonitorRegKey)))
                    waitonServicesRegKey = false;

                return true;
            }
            catch (Exception ex)
            {
                if (TraceLevel.Error) Trace.WriteLine("RegOpenHandleRegistryKeys exception: " + ex);
                return false;
            }
        }

        public string ReadRegistryValue(string valueName,string registryPath)
        {
            try
            {
                // Reads from HKLM only and converts any value type to text, so a DWORD 1 comes
                // back as "1"; a missing key, a missing or empty value and any exception all give
                // Unknown, so the result is never null.
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(registryPath, false))
                {
                    if (key == null) return RegistryKeys.DefaultStatus;
                    string readValue = key.GetValue(valueName)?.ToString();
                    return string.IsNullOrEmpty(readValue) ? RegistryKeys.DefaultStatus : readValue;
                }  
            }
            catch (Exception ex)
            {
                if (TraceLevel.Error) Trace.WriteLine($"Error reading registry: " + ex.Message);
                return RegistryKeys.DefaultStatus;
            }

        }
        // Compares new RegistryKeys.InstallStatusKey to current installStatus -> change to ensure event handling and driver checks.
        // Extra handling for possible changes of RegistryKeys.InstallStatusKey without involvement of this program.
        private void EvaluateInstallStatus(string installMode, string newStatus, bool notify)
        {
            // Acts when the status differs from the cached one, ignoring case, or when notify
            // forces it. Example: cached Installing, new Installed, mode Full: the warning icon
            // clears, the success message is sent, and Installed is cached and persisted. In any
            // other mode no message or icon change happens, but the new status is still cached.
            if (!string.Equals(newStatus, installStatus, StringComparison.OrdinalIgnoreCase)||notify)
            { 
                if (string.Equals(installMode, "FULL", StringComparison.OrdinalIgnoreCase)) 
                {
                    if (TraceLevel.Info) Trace.WriteLine("EvaluateInstallStatus " + newStatus);
                    string message = "XenTools installation status unknown.";
                    // newStatus comes from ReadRegistryValue and is never null here; the cases
                    // that return early skip the generic message below.
                    switch (newStatus.ToLowerInvariant())
                    {
                        case "installed":
                            onShowWarningIcon?.Invoke(false);
                            message = "XenTools was installed successfully.";
                            break;
                        // Installing clears the icon and caches the status without any message.
                        case "installing":
                            onShowWarningIcon?.Invoke(false);
                            UpdateInstallStatus(newStatus);
                            return;
                        case "failed":
                            message = "XenTools installation failed.";
                            onShowWarningIcon?.Invoke(true);
                            break;
                        case "needsreboot":
                            message = "XenTools was installed. A system reboot is required.";
                            onShowWarningIcon?.Invoke(true);
                            // When a driver list was just shown it replaces the generic reboot
                            // message; with no new driver or no display names, the generic message
                            // follows instead.
                            if (EvaluateRebootDrivers()) { 
                                UpdateInstallStatus(newStatus);
                                return;
                            }
                            break;
                        // An unrecognised status, Unknown included, returns without caching, so
                        // the next change evaluates it again.
                        default:
                            if (TraceLevel.Error) Trace.WriteLine("Invalid InstallStatus: " + newStatus);
                            return;
                    }
                    onRegistryChanged?.Invoke(message);
                }
                UpdateInstallStatus(newStatus);
            }
        }

        private void UpdateInstallStatus(string status)
        {
            // Persisting lets CheckRegistryOnStart tell on the next run whether this status was
            // already announced.
            installStatus = status;
            TrayLastNotifyWrite(status);
        }

        private string ExtractDisplayName(string fullName)
        {
            // Keeps the text after the last semicolon, trimmed: "@drv.inf,%Desc%;Bus Driver" gives
            // "Bus Driver". Text with no semicolon comes back whole but trimmed; null or empty is
            // returned unchanged.
            if (string.IsNullOrEmpty(fullName)) return fullName;

            // Split by semicolon
            string[] segments = fullName.Split(new[] { ';' });

            // Last segment
            return segments[segments.Length - 1].Trim();
        }
        private string GetDisplayNameDriver(string drivername)
        {
            try
            {
                using (RegistryKey monitorKey = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Services", false))
                {
                    if (monitorKey == null)
                    {
                        if (TraceLevel.Error) Trace.WriteLine("Monitor registry key not found!");
                        return RegistryKeys.DefaultStatus;
                    }

                    using (RegistryKey driverKey = monitorKey.OpenSubKey(drivername))
                    {
                        if (driverKey == null)
                        {
                            if (TraceLevel.Error) Trace.WriteLine("Driver registry key not found: " + drivername);
                            return RegistryKeys.DefaultStatus;
                        }
                        // Only a string DisplayName counts; a missing or non-string value falls
                        // through to Unknown, which EvaluateRebootDrivers skips.
                        if (driverKey.GetValue("DisplayName") is string DisplayName)
                        {
                            return ExtractDisplayName(DisplayName);
                        }

                    }
                }

            }
            catch (Exception ex)
            {
                if (TraceLevel.Error) Trace.WriteLine("GetDisplayNameDriver exception: " + ex);
            }
            return RegistryKeys.DefaultStatus;
        }

        private bool EvaluateRebootDrivers()
        {
            // Traces reboot values and calls main app to generate a pop-up notification listing the driver names.
            StringBuilder driversList = new StringBuilder();
            int driversCount = 0;
            // Drivers flagged in this scan; used afterwards to drop names from notifiedDrivers
            // whose flag has cleared.
            List<string> currentRebootDrivers = new List<string>();
            bool newDriversDetected = false;

            try
            {
                using (RegistryKey monitorKey = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Services\\xenbus_monitor\\Request", false))
                {
                    if (monitorKey == null)
                    {
                        if (TraceLevel.Error) Trace.WriteLine("Monitor registry key not found!");
                        return false;
                    }

                    // Iterate through all driver subkeys
                    string[] driverKeys = monitorKey.GetSubKeyNames();

                    foreach (string driverKeyName in driverKeys)
                    {
                        using (RegistryKey driverKey = monitorKey.OpenSubKey(driverKeyName))
                        {
                            if (driverKey == null) continue;

                            object rebootValue = driverKey.GetValue("Reboot");
                            // Only a DWORD equal to 1 counts; other types or values, such as a
                            // string "1", are ignored.
                            if (rebootValue is int && (int)rebootValue == 1)
                            {
                                currentRebootDrivers.Add(driverKeyName);

                                // Each driver is announced once while it stays flagged.
                                if (!notifiedDrivers.Contains(driverKeyName))
                                {
                                    notifiedDrivers.Add(driverKeyName);
                                    newDriversDetected = true;
                                    if (TraceLevel.Info) Trace.WriteLine($"Following driver needs reboot " + driverKeyName);
                                }
                            }
                        }
                    }
                    // Remove drivers that are no longer in the registry from notifiedDrivers
                    notifiedDrivers.RemoveAll(item => !currentRebootDrivers.Contains(item));
                }

                // A driver whose flag cleared has just been dropped, so a later flag announces it
                // again. Nothing new means no message and false, even if drivers are still
                // flagged.
                if (!newDriversDetected) return false;
                // Generates a list of display names to show, with a counter.
                foreach (var driver in notifiedDrivers)
                {
                    // The list covers every driver still flagged, not only the new ones. Example:
                    // A already announced and B newly flagged: both names are listed, the count is
                    // 2, and the plural wording is used.
                    string driverName = GetDisplayNameDriver(driver);
                    if (!string.IsNullOrEmpty(driverName) && !(driverName == RegistryKeys.DefaultStatus))
                    {
                        driversList.AppendLine(driverName);
                        driversCount++;
                    }

                }

                // If no flagged driver has a display name, no message is sent, and false makes
                // EvaluateInstallStatus fall back to its generic reboot message.
                if (driversCount > 0)
                {
                    var displayMessage = $"The {(driversCount == 1 ? "following driver needs" : "following drivers need")} a reboot:\n{driversList.ToString()}";
                    
                    if (onRegistryChanged != null)
                    {
                        onRegistryChanged(displayMessage);
                        // true tells EvaluateInstallStatus that the driver list was shown.
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                if (TraceLevel.Error) Trace.WriteLine("EvaluateRebootDrivers exception: " + ex);
            }
            return false;
        }

        /// <summary>
        /// Disposes the event and zeroes its cached raw handle together, so EnsureEventHandle
        /// fetches a fresh one after StartMonitoring recreates the event; the ref parameters clear
        /// the static fields themselves.
        /// </summary>
        private void DisposeThreadEvent(ref EventWaitHandle waitHandle, ref IntPtr handle)
        {
            if (waitHandle != null)
            {
                try { waitHandle.Dispose(); }
                catch (Exception ex) { if (TraceLevel.Error) Trace.WriteLine("DisposeThreadEvent exception: " + ex); }
                finally
                {
                    waitHandle = null;
                    handle = IntPtr.Zero;
                }
            }
        }

        private void DisposeThreadEvents()
        {
            DisposeThreadEvent(ref ThreadEvents.eventNotifyBaseReg, ref ThreadEvents.eventHandleBaseRegKey);
            DisposeThreadEvent(ref ThreadEvents.eventNotifyServicesReg, ref ThreadEvents.eventHandleServicesRegKey);
            DisposeThreadEvent(ref ThreadEvents.eventNotifyServicesMonitorReg, ref ThreadEvents.eventHandleServicesMonitorRegKey);
            // The terminate event has no cached raw handle, so it is disposed separately.
            if (ThreadEvents.eventTerminate != null)
            {
                try { ThreadEvents.eventTerminate.Dispose(); }
                catch (Exception ex) { if (TraceLevel.Error) Trace.WriteLine("DisposeThreadEvent exception: " + ex); }
                finally
                {
                    ThreadEvents.eventTerminate = null;
                }
            }
        }

        /// <summary>
        /// Nulling the key makes EnsureRegistryKeyHandle reopen it on the next pass; the raw handle
        /// is zeroed so no closed handle stays cached.
        /// </summary>
        private void DisposeRegistryKey(ref RegistryKey key, ref IntPtr handle)
        {
            if (key == null) return;
            try
            {
                key.Dispose();
            }
            catch (Exception ex)
            {
                if (TraceLevel.Error) Trace.WriteLine("DisposeRegistryKey exception: " + ex);
            }
            finally
            {
                key = null;
                handle = IntPtr.Zero;
            }
        }

        private void DisposeRegistryKeys()
        {
            DisposeRegistryKey(ref TrayBaseRegKey, ref xenToolsBaseRegKey);
            DisposeRegistryKey(ref TrayServicesRegKey, ref xenToolsServicesRegKey);
            DisposeRegistryKey(ref TrayServicesMonitorRegKey, ref xenToolsServicesMonitorRegKey);
        }

        // At start -> evaluate InstallStatus  and execute UI notification (notify:true)
        private void CheckRegistryOnStart()
        {
            string installMode = ReadRegistryValue(RegistryKeys.InstallModeKey, "SOFTWARE\\GalviTo\\XenTools\\InstallAgent");
            // This local shadows the installStatus field, which StartMonitorRegistry already
            // loaded from the persisted value.
            string installStatus = ReadRegistryValue(RegistryKeys.InstallStatusKey, "SOFTWARE\\GalviTo\\XenTools\\InstallAgent");

            // Without both values nothing is evaluated.
            if ((string.Equals(installStatus, RegistryKeys.DefaultStatus, StringComparison.OrdinalIgnoreCase))||
                (string.Equals(installMode, RegistryKeys.DefaultStatus, StringComparison.OrdinalIgnoreCase)))
            {
                return;
            }
            bool skipcheck = false;
            // A status different from the last one announced is evaluated once. Example: persisted
            // Installing, current NeedsReboot: the field also holds Installing, so
            // EvaluateInstallStatus sees a change and shows the warning and a reboot message.
            if (!string.Equals(TrayLastNotifyRead(), installStatus, StringComparison.OrdinalIgnoreCase))
            {
                skipcheck = true;
                EvaluateInstallStatus(installMode, installStatus, false);
            }
            if (!skipcheck)
            {
                // An unchanged NeedsReboot or Failed is forced with notify true, so the warning
                // icon and message reappear on every start while the condition lasts; an unchanged
                // Installed stays silent.
                if (string.Equals(installStatus, "NeedsReboot", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(installStatus, "Failed", StringComparison.OrdinalIgnoreCase))
                {
                    EvaluateInstallStatus(installMode, installStatus, true);
                }
            }
        }

        // Monitors base and xenbus (install Monitoring and Upate) registry-> It executes  evaluations of the notifications and drivers
        private void MonitorRegistry()
        {
            CheckRegistryOnStart();   // Check registry on start 
            // WaitOne(0) polls without blocking; terminate is manual-reset, so once set it ends
            // both this loop and the WaitAny below.
            while (!ThreadEvents.eventTerminate.WaitOne(0))
            {
                try
                {
                    // Re-armed every pass because each registration signals only once;
                    // watchSubtree covers the InstallAgent and tray subkeys under the base key. A
                    // failure disposes the key and returns to StartMonitorRegistry, which reopens
                    // it after a delay.
                    if (RegNotifyChangeKeyValue(
                        xenToolsBaseRegKey, true, REG_NOTIFY_CHANGE_LAST_SET, ThreadEvents.eventHandleBaseRegKey, true) != 0)
                    { if (TraceLevel.Error) Trace.WriteLine("RegNotifyChangeKeyValue BaseKey removed?");
                        DisposeRegistryKey(ref TrayBaseRegKey, ref xenToolsBaseRegKey);
                        break;
                    }
                    if (waitonServicesRegKey)    // Initialize registry notify for Services key
                    {
                        if (RegNotifyChangeKeyValue(xenToolsServicesRegKey, true, REG_NOTIFY_CHANGE_LAST_SET, ThreadEvents.eventHandleServicesRegKey, true) != 0)
                        {
                            if (TraceLevel.Error) Trace.WriteLine("RegNotifyChangeKeyValue Services removed?");
                            DisposeRegistryKey(ref TrayServicesRegKey, ref xenToolsServicesRegKey);
                            break;
                        }
                    }
                    else // Initialize registry notify for Monitor key
                    {
                        // If the Request key vanished, its drivers are forgotten and watching
                        // falls back to Services; continue re-arms right away without leaving the
                        // method.
                        if (RegNotifyChangeKeyValue(xenToolsServicesMonitorRegKey, true, REG_NOTIFY_CHANGE_LAST_SET, ThreadEvents.eventHandleServicesMonitorRegKey, true) != 0)
                        {
                            if (TraceLevel.Error) Trace.WriteLine("RegNotifyChangeKeyValue Monitor removed?");
                            DisposeRegistryKey(ref TrayServicesMonitorRegKey, ref xenToolsServicesMonitorRegKey);                      
                            notifiedDrivers.Clear();
                            waitonServicesRegKey = true;
                            continue;
                        }
                    }
                    
                    // Blocks with no timeout; the result indexes this array, whose order matches
                    // EventSignalIndex, and the auto-reset event it returns is reset by the wait.
                    int index = WaitHandle.WaitAny(new WaitHandle[] { ThreadEvents.eventNotifyBaseReg, ThreadEvents.eventNotifyServicesReg,ThreadEvents.eventNotifyServicesMonitorReg,ThreadEvents.eventTerminate });

                    if (index == (int)EventSignalIndex.RegNotifyBaseReg)        // Base key changed
                    {
                        string installMode = ReadRegistryValue(RegistryKeys.InstallModeKey, "SOFTWARE\\GalviTo\\XenTools\\InstallAgent");
                        string installStatus = ReadRegistryValue(RegistryKeys.InstallStatusKey, "SOFTWARE\\GalviTo\\XenTools\\InstallAgent");
                        // Evaluate install Status Change
                        EvaluateInstallStatus(installMode, installStatus, false);

                        // Base XenToolsTray settings Monitoring - AutoUpdateCheck
                        string xenToolsTrayAutoUpdateCheck = ReadRegistryValue("AutoUpdateCheck", "SOFTWARE\\GalviTo\\XenTools\\XenToolsTray");
                        // The AutoUpdateCheck value, when present, is passed as text to the
                        // message callback; the disable callback runs after every base-key change.
                        if (!string.Equals(xenToolsTrayAutoUpdateCheck, RegistryKeys.DefaultStatus, StringComparison.OrdinalIgnoreCase))
                        {
                            onRegistryChanged?.Invoke(xenToolsTrayAutoUpdateCheck);
                        }
                        onDisableCheckForUpdate?.Invoke();
                    }
                    else if (index == (int)EventSignalIndex.RegNotifyServicesReg)    // Services key changed
                    {
                        string installStatus = ReadRegistryValue(RegistryKeys.InstallStatusKey, "SOFTWARE\\GalviTo\\XenTools\\InstallAgent");
                        string installMode = ReadRegistryValue(RegistryKeys.InstallModeKey, "SOFTWARE\\GalviTo\\XenTools\\InstallAgent");

                        // A Services change counts only once the Request key can be opened; until
                        // then the loop keeps watching Services. Once it opens, watching switches
                        // to the Request key and Services is no longer re-armed.
                        if (EnsureRegistryKeyHandle(ref TrayServicesMonitorRegKey, "SYSTEM\\CurrentControlSet\\Services\\xenbus_monitor\\Request", ref xenToolsServicesMonitorRegKey, nameof(TrayServicesMonitorRegKey)))
                        {
                            // Reboot flags are evaluated here only for a full install already
                            // reported as Installed.
                            if (string.Equals(installStatus, "Installed", StringComparison.OrdinalIgnoreCase) &&
                                string.Equals(installMode, "FULL", StringComparison.OrdinalIgnoreCase))
                            {
                                EvaluateRebootDrivers();
                            }
                            waitonServicesRegKey = false;   // xenbus_monitor should have been installed after "Services"
                        }
                    }
                    else if (index == (int)EventSignalIndex.RegNotifyServicesMonitorReg)   // Services Monitoring reboot keys changed
                    {
                        string installStatus = ReadRegistryValue(RegistryKeys.InstallStatusKey, "SOFTWARE\\GalviTo\\XenTools\\InstallAgent");
                        string installMode = ReadRegistryValue(RegistryKeys.InstallModeKey, "SOFTWARE\\GalviTo\\XenTools\\InstallAgent");
                        if (string.Equals(installStatus, "Installed", StringComparison.OrdinalIgnoreCase) &&
                            string.Equals(installMode, "FULL", StringComparison.OrdinalIgnoreCase))
                        {
                            EvaluateRebootDrivers();
                        }
                    }
                    else if (index == (int)EventSignalIndex.TerminateEvent)       // App is shutting down
                    {
                        if (TraceLevel.Info) Trace.WriteLine("Stop MonitorRegistry.");
                        // Also ends the outer loop in StartMonitorRegistry, which then skips its
                        // retry sleep and cleans up.
                        stopRequested = true;
                        break;
                    }
                }
                catch (Exception ex)
                {
                    // The loop goes on after an error and re-arms the notifications on the next
                    // pass.
                    if (TraceLevel.Error) Trace.WriteLine("MonitorRegistry exception: " + ex);
                }
            }
        }
        // Main thread for Registry Monitoring
        private void StartMonitorRegistry()
        {
            // Prepare one time event handles
            if (!EventNotifyHandle())
            {
                if (TraceLevel.Error) Trace.WriteLine("EventNotifyHandle failed.");
                // Without event handles the retry loop is skipped and the thread goes straight to
                // cleanup.
                stopRequested = true;
            }

            // Cleared so drivers flagged before a restart are announced again.
            notifiedDrivers.Clear();
            installStatus = TrayLastNotifyRead();         // Gets last logged notified install status
            TrayLastNotifyCreateOpen(RegistryKeys.DefaultStatus);   // creates logged value with DefaultStatus if missing

            // Each pass opens any missing keys and monitors until a key vanishes; a failed open
            // waits 10 s (two sleeps) before the next try, and a returned MonitorRegistry waits 5
            // s.
            while (!stopRequested)   
            {
                try
                {
                    // Openening Registry Keys and if xenbus... is available obtaining waithandles.
                    bool openkeys = RegOpenHandleRegistryKeys();
                    if (openkeys) { MonitorRegistry(); }
                    else if (!openkeys)
                    {
                        if (TraceLevel.Info) Trace.WriteLine("RegOpenHandleBaseKey failed to open retry:  ");
                        Thread.Sleep(Constants.RetryIntervalMs); // Retry after delay
                    }
                }
                catch (Exception ex)
                {
                    if (TraceLevel.Error) Trace.WriteLine("Failed to open registry: " + ex.Message);
                }
                if (stopRequested) break;  // clean-up when the thread terminated
                if (TraceLevel.Info) Trace.WriteLine("Retrying to monitor registry");
                Thread.Sleep(Constants.RetryIntervalMs); // Retry after delay
            }

            // Cleanup thread resources
            try
            {
                DisposeThreadEvents();
                DisposeRegistryKeys();
            }
            catch (Exception ex)
            {
                if (TraceLevel.Error) Trace.WriteLine("Error closing registry key: " + ex);
            }
            finally
            {
                // Runs even if disposal threw, so StartMonitoring sees no thread and the next run
                // starts from the persisted value again.
                registryThread = null;
                installStatus = RegistryKeys.DefaultStatus;
                Program.CleanupResources();
            }
        }
    }
}
