/*
 * Runs a Windows service that binds the first XenIface device to arrive to a XenStore connection
 * and the file log, then advertises the registered features and refreshes them on a timer. The
 * constructor sets up trace logging, wires the device, refresh and resume events, registers
 * features and starts the clipboard manager. OnStart launches the xenstore thread and device
 * enumeration, and OnStop or OnShutdown tear these down again. Refresher fires its callback from a
 * timer under a mutex, so stopping it also waits for a refresh that is still running. TraceLevel
 * reads a registry bitmask that gates error tracing in Refresher.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Threading;
using System.ServiceProcess;
using Microsoft.Win32;
using Microsoft.VisualBasic.Logging;
using XenIfaceLib;
using XenGuestLib;

namespace XenGuestAgent
{
    static class TraceLevel
    {
        public static bool Error { get; private set; }
        public static bool Warning { get; private set; }
        public static bool Info { get; private set; }
        public static bool Verbose { get; private set; }

        /// <summary>
        /// Error and Warning start on. The registry value is a bitmask where 1 is Error, 2 Warning,
        /// 4 Info and 8 Verbose. The default 3 keeps only Error and Warning, and 12 would turn on
        /// just Info and Verbose.
        /// </summary>
        static TraceLevel()
        {
            Error = true;
            Warning = true;
            Info = false;
            Verbose = false;

            try
            {
                RegistryKey reg = Registry.LocalMachine.OpenSubKey(@"Software\GalviTo\XenTools\XenGuestAgent");
                // A missing key leaves the defaults in place.
                if (reg == null)
                    return;

                // A value that is not an int makes this cast throw. The empty catch then keeps the
                // defaults, because no flag has been reassigned yet.
                int level = (int)reg.GetValue("TraceLevel", 3);
                Error = (level & 1) != 0;
                Warning = (level & 2) != 0;
                Info = (level & 4) != 0;
                Verbose = (level & 8) != 0;
            }
            catch
            {
            }
        }
    }

    class XenService : ServiceBaseEx
    {
        [MTAThread]
        public static int Main(string[] args)
        {
            XenService service = new XenService();

            // Main always returns 0, whatever happens inside Run.
            XenService.Run(service);

            return 0;
        }

        /// <summary>
        /// Can stay null if creating the listener failed; the device handlers then bind the device
        /// to xenstore alone.
        /// </summary>
        private readonly TimeDateTraceListener logger;
        readonly Refresher refresher = new Refresher();
        /// <summary>
        /// Shared by every feature, the clipboard manager and the device handlers. Its Device stays
        /// null until OnDeviceAdded binds one.
        /// </summary>
        readonly XenStore xenstore = new XenStore();
        readonly XenIfaceDeviceList devices = new XenIfaceDeviceList();
        readonly ClipboardManager Clipboard;

        /// <summary>
        /// The listener is added to Trace first, so every later Trace.WriteLine in the constructor
        /// reaches the file. If creating it throws, the error goes to the event log and logger
        /// stays null.
        /// </summary>
        public XenService()
        {
            /* create and register early, and also keep a reference to quickly log device addition or removal */
            try
            {
                logger = new TimeDateTraceListener("guest");
                Trace.Listeners.Add(logger);
                Trace.WriteLine("XenGuestAgent logging initialized");
            }
            catch (Exception e)
            {
                WriteEventLog("Failed to create management agent debug log : " + e.ToString());
            }

            ServiceName = "XenSvc";
            CanStop = true;
            CanHandleSessionChangeEvent = true;
            CanHandlePowerEvent = true;
            AutoLog = true;
            WaitHint = 15000;

            devices.OpenDevice = true;
            devices.DeviceAdded += OnDeviceAdded;
            devices.DeviceRemoved += OnDeviceRemoved;
            refresher.OnRefresh += OnRefresh;
            xenstore.Resumed += OnResumed;

            // Features go into the static Feature collection. Advertise, RefreshAll, OnResumeAll,
            // Unadvertise and CleanupAll later act on everything added here.
            Feature.Add(new FeaturePVInfo(xenstore));
            Feature.Add(new FeaturePing(xenstore));
            Feature.Add(new FeatureCheckForUpdates(xenstore));
            Feature.Add(new FeatureBugtool(xenstore));
            Feature.Add(new FeatureGC(xenstore));
            Feature.Add(new FeatureUpdateTime(xenstore));
            Feature.Add(new FeatureSetComputerName(xenstore));
            Feature.Add(new FeatureDomainJoin(xenstore));
            Feature.Add(new FeatureTerminalServices(xenstore));
            Feature.Add(new FeatureTerminalServicesReset(xenstore));
            Feature.Add(new FeatureRebootRequired(xenstore));
            Feature.Add(new FeatureXenAppSessionInfo(xenstore));
            Feature.Add(new FeatureStaticIpVif(xenstore));
            Feature.Add(new FeatureStaticIpSriov(xenstore));
            Feature.Add(new FeatureMemoryInfo(xenstore));
            Feature.Add(new FeatureVolumeInfo(xenstore));
            Feature.Add(new FeatureVifInfo(xenstore));
            Feature.Add(new FeatureSriovInfo(xenstore));
            Feature.Add(new FeatureXSBatchCmd(xenstore));
            Feature.Add(new FeatureConfigureCrashdumps(xenstore));
            Feature.Add(new FeatureObrotroInfo(xenstore));
            Feature.Add(new FeatureSysPrep(xenstore));

            // The clipboard manager starts in the constructor, before OnStart. OnSessionChange
            // feeds it session events from then on.
            Clipboard = new ClipboardManager(xenstore);
            Clipboard.Run();
        }

        /// <summary>
        /// Failures are swallowed, so logging never throws back into the constructor.
        /// </summary>
        void WriteEventLog(string str)
        {
            try
            {
                Trace.WriteLine(str);
                EventLog.WriteEntry(str);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Waits at most 5000 ms. Disposing the Process object does not end the child process, so a
        /// slow tool keeps running. Start or argument errors are traced together with the comment
        /// text.
        /// </summary>
        void RunProcess(string name, string args, string comment)
        {
            try
            {
                using (Process process = new Process())
                {
                    process.StartInfo.UseShellExecute = false;
                    process.StartInfo.FileName = name;
                    process.StartInfo.Arguments = args;
                    process.StartInfo.CreateNoWindow = true;
                    process.Start();
                    process.WaitForExit(5000);
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine("Process: unable to " + comment);
                Trace.WriteLine(e.ToString());
            }
        }

        protected override bool OnPowerEvent(PowerBroadcastStatus powerStatus)
        {
            Trace.WriteLine("OnPowerEvent(" + powerStatus.ToString() + ")");
            // Returning true accepts every power event unchanged.
            return true;
        }

        protected override void OnSessionChange(SessionChangeReason reason, int session)
        {
            Trace.WriteLine("OnSessionChange(" + reason.ToString() + ", " + session.ToString() + ")");
            // The session id is cast to uint for the clipboard manager.
            Clipboard.HandleSessionChange(reason, (uint)session);
        }

        protected override void OnStart(string[] args)
        {
            Trace.WriteLine("OnStart(...)");
            base.OnStart(args);

            RunProcess("wmiadap", "/f", "Refresh WMI ADAP");
            RunProcess("diskperf", "-y", "Enable disk perf counters");
            // The xenstore thread starts before registration and enumeration. A device found
            // during Enumerate therefore reaches a running thread through OnDeviceAdded.
            xenstore.StartThread();
            devices.Register(ServiceHandle, true);
            devices.Enumerate();

            // Undone by Remove in OnStop, but OnShutdown does not call Remove.
            AdditionalSettings.Add();
        }

        protected override void OnStop()
        {
            Trace.WriteLine("OnStop()");
            // The refresher stops first, and Stop waits for any refresh still running. No refresh
            // can then run while devices are unregistered and the xenstore thread stops.
            refresher.Stop();
            devices.Unregister();
            devices.Cleanup();
            xenstore.StopThread();
            AdditionalSettings.Remove();
            Unsubscribe();
            base.OnStop();
        }

        protected override void OnShutdown()
        {
            Trace.WriteLine("OnShutdown()");
            // Same teardown as OnStop, without AdditionalSettings.Remove.
            refresher.Stop();
            devices.Unregister();
            devices.Cleanup();
            xenstore.StopThread();
            Unsubscribe();
            base.OnShutdown();
        }

        protected override void OnDeviceEvent(int wParam, DeviceEventArgs lParam)
        {
            devices.DeviceEvent((uint)wParam, lParam);
        }

        /// <summary>
        /// Only the first device is bound, and later arrivals are ignored while xenstore.Device is
        /// set. Binding the logger too mirrors every trace line to the device before features are
        /// advertised and refreshing starts.
        /// </summary>
        void OnDeviceAdded(object sender, DeviceChangeEventArgs args)
        {
            try
            {
                XenIfaceDevice device = args.Device as XenIfaceDevice;
                if (device == null)
                    return;

                Trace.WriteLine("OnDeviceAdded(" + device.Path + ")");

                if (xenstore.Device != null)
                    return;

                if (logger != null)
                    logger.Device = device;
                xenstore.Device = device;

                Feature.Advertise();
                refresher.Start();
            } catch (Exception e)
            {
                Trace.WriteLine("Exception: " + e.ToString());
            }
        }

        void OnDeviceRemoved(object sender, DeviceChangeEventArgs args)
        {
            try
            {
                XenIfaceDevice device = args.Device as XenIfaceDevice;
                if (device == null)
                    return;

                Trace.WriteLine("OnDeviceRemoved(" + device.Path + ")");

                /* only process our current device */
                if (xenstore.Device != device)
                    return;

                // Removal undoes OnDeviceAdded in reverse order. Stop waits out a running refresh
                // before the features are unadvertised and Device is cleared, so no refresh sees a
                // null device.
                refresher.Stop();
                Feature.Unadvertise();

                if (logger != null)
                    logger.Device = null;
                xenstore.Device = null;
            } catch (Exception e)
            {
                Trace.WriteLine("Exception: " + e.ToString());
            }
        }

        /// <summary>
        /// Runs on a timer thread while the Refresher mutex is held. xenstore is kicked only when
        /// RefreshAll reports true.
        /// </summary>
        void OnRefresh()
        {
            try
            {
                if (Feature.RefreshAll(false))
                    xenstore.Kick(false);
            } catch (Exception e)
            {
                Trace.WriteLine("Exception: " + e.ToString());
            }
        }

        /// <summary>
        /// After a resume, the features are advertised again and told about the resume, and
        /// refreshing restarts. Start only resets the timer schedule if it is already running.
        /// </summary>
        void OnResumed(object sender, EventArgs args)
        {
            try
            {
                Trace.WriteLine("OnResumed()");
                Feature.Advertise();
                Feature.OnResumeAll();
                refresher.Start();
            }
            catch (Exception e)
            {
                Trace.WriteLine("Exception: " + e.ToString());
            }
        }

        /// <summary>
        /// Called from both OnStop and OnShutdown. It detaches every handler wired in the
        /// constructor before cleaning up the features.
        /// </summary>
        void Unsubscribe()
        {
            devices.DeviceAdded -= OnDeviceAdded;
            devices.DeviceRemoved -= OnDeviceRemoved;
            refresher.OnRefresh -= OnRefresh;
            xenstore.Resumed -= OnResumed;

            Feature.CleanupAll();
        }
    }

    class Refresher : IDisposable
    {
        /// <summary>
        /// The period is 4500 ms, and Start schedules the first tick 10 ms after it is called.
        /// </summary>
        private const int RefreshTime = 4500;

        private readonly System.Threading.Mutex mutex;
        private readonly System.Threading.Timer timer;
        /// <summary>
        /// Starts true, so a tick before Start does nothing. Being volatile, a Stop is seen at once
        /// by timer threads.
        /// </summary>
        private volatile bool stopped = true;

        public Refresher()
        {
            mutex = new Mutex();
            // The single-argument Timer has no due time, so it stays idle until Start calls
            // Change.
            timer = new Timer(Refresh);
        }

        public void Start()
        {
            try
            {
                stopped = false;
                timer.Change(10, RefreshTime);
            } catch (Exception e)
            {
                if (TraceLevel.Error) Trace.WriteLine("Refresher.Start Exception: " + e.ToString());
            }
        }

        public void Stop()
        {
            try
            {
                stopped = true;
                timer.Change(-1, -1);

                // Taking and releasing the mutex does nothing by itself except wait for a Refresh
                // that holds it. When Stop returns, no callback is running, and any later one sees
                // stopped and exits.
                bool lockTaken = false;
                try
                {
                    lockTaken = mutex.WaitOne();
                }
                finally
                {
                    if (lockTaken)
                        mutex.ReleaseMutex();
                }
            } catch (Exception e)
            {
                if (TraceLevel.Error) Trace.WriteLine("Refresher.Stop Exception: " + e.ToString());
            }
        }

        public delegate void RefreshCallback();
        public event RefreshCallback OnRefresh;

        /// <summary>
        /// Timer callbacks can overlap if a refresh takes longer than 4500 ms, so the mutex
        /// serializes them. The check is repeated after the wait because Stop may have run while
        /// this thread was blocked.
        /// </summary>
        private void Refresh(object state)
        {
            if (stopped)
                return;

            bool lockTaken = false;
            try
            {
                lockTaken = mutex.WaitOne();

                if (stopped)
                    return;

                if (OnRefresh != null)
                    OnRefresh();
            }
            catch (Exception e)
            {
                if (TraceLevel.Error) Trace.WriteLine("Refresher.Refresh Exception: " + e.ToString());
            }
            finally
            {
                if (lockTaken)
                    mutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Stop comes first, so neither the timer nor the mutex is disposed while a callback still
        /// uses them.
        /// </summary>
        public void Dispose()
        {
            Stop();
            timer.Dispose();
            mutex.Dispose();
        }
    }

    class TimeDateTraceListener : FileLogTraceListener
    {
        public XenIfaceDevice Device { get; set; }

        public TimeDateTraceListener(string name) : base(name)
        {
            this.Append = true;
            this.AutoFlush = true;
            // Each file is capped at 1048576 bytes (1 MiB), and a new file is started daily.
            // Appends are flushed on every write.
            this.MaxFileSize = 1048576;
            this.LogFileCreationSchedule = LogFileCreationScheduleOption.Daily;
            this.Location = LogFileLocation.Custom;

            String programData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            // The folder sits under the common application data path and is created if it is
            // missing. CreateDirectory does nothing when it already exists.
            String xenToolsLogPath = Path.Combine(programData, "GalviTo", "XenGuestAgent");
            String fileName = "xenguestagent" + "." + XenTools.XenVersions.Version;
            System.IO.Directory.CreateDirectory(xenToolsLogPath);
            this.CustomLocation = xenToolsLogPath;
            this.BaseFileName = fileName;
        }

        /// <summary>
        /// Sends objects to the string overload. A null object becomes the literal text instead of
        /// a null reference.
        /// </summary>
        public override void WriteLine(object o)
        {
            if (o == null)
            {
                this.WriteLine("object == null");
            }
            else
            {
                this.WriteLine(o.ToString());
            }
        }

        /// <summary>
        /// The device gets the message without a timestamp, and the file gets local time plus " :
        /// ". If Device.Log throws, the file write is skipped and the empty catch hides the error.
        /// </summary>
        public override void WriteLine(string message)
        {
            try
            {
                if (this.Device != null)
                    this.Device.Log(message);
                base.WriteLine(DateTime.Now.ToString() + " : " + message);
            }
            catch {}
        }
    }
}
