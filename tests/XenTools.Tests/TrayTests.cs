using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;
using XenToolsInfo;

namespace XenTools.Tests
{
    public class TrayTests : IDisposable
    {
        const string Base = @"Software\GalviTo\XenTools", Tray = @"SOFTWARE\GalviTo\XenTools\XenToolsTray";
        const string Install = @"SOFTWARE\GalviTo\XenTools\InstallAgent", Request = @"SYSTEM\CurrentControlSet\Services\xenbus_monitor\Request";
        /// <summary>
        /// With a base directory of repo\tests\XenTools.Tests\bin\Debug\ this resolves to repo\out.
        /// </summary>
        static readonly string Out = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../out"));

        /// <summary>
        /// Cleaning in the constructor as well means a test never inherits keys left by an aborted
        /// run.
        /// </summary>
        public TrayTests() => Dispose();

        public void Dispose()
        {
            Registry.LocalMachine.DeleteSubKeyTree(@"Software\GalviTo", false);
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\GalviTo", false);
            // Removes the driver request and display-name keys that MonitorDecisions writes.
            Registry.LocalMachine.DeleteSubKeyTree(@"SYSTEM\CurrentControlSet\Services", false);
        }

        /// <summary>Sets a value and closes the key, which makes Mono save it for other processes.</summary>
        internal static void Set(string key, string name, object value)
        {
            using (var k = Registry.LocalMachine.CreateSubKey(key))
                k.SetValue(name, value);
        }

        static void SetVersion()
        {
            // Each entry splits at the colon into value name and string value, giving the version
            // 9.6.1.16.
            foreach (var v in new[] { "MajorVersion:9", "MinorVersion:6", "MicroVersion:1", "BuildVersion:16" })
                Set(Base, v.Split(':')[0], v.Split(':')[1]);
        }

        /// <summary>
        /// The monitor's events are static, one set for the whole process, and a stopped monitor's thread
        /// disposes them when it ends, as the program needs only one tray; each test's tray therefore
        /// lives in an AppDomain of its own.
        /// </summary>
        static void InDomain(CrossAppDomainDelegate test)
        {
            // The child domain reuses this domain's setup, so it loads the same assemblies from
            // the same base directory.
            var domain = AppDomain.CreateDomain("tray", null, AppDomain.CurrentDomain.SetupInformation);
            try { domain.DoCallBack(test); }
            finally { AppDomain.Unload(domain); }
        }

        static T Field<T>(object o, string name) =>
            (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);

        static object Call(object o, string name, params object[] args) =>
            o.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(o, args);

        static MenuItem Item(BalloonTipInit tray, string text) =>
            Field<ContextMenu>(tray, "trayMenu").MenuItems.Cast<MenuItem>().First(m => m.Text == text);

        /// <summary>Clicks the item and returns the text of the box it opens, closing that box.</summary>
        static string Click(BalloonTipInit tray, string text)
        {
            string shown = null;
            // A WinForms timer ticks only while messages are pumped; the loop running while the
            // clicked item's box is open does that, every 200 ms.
            using (var timer = new Timer { Interval = 200 })
            {
                timer.Tick += (s, e) =>
                {
                    // Ticks that come before the box is visible do nothing and wait for the next
                    // one.
                    var form = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible);
                    if (form == null)
                        return;
                    // The message is taken from the first Label or RichTextBox on the box.
                    shown = form.Controls.Cast<Control>().First(c => c is Label || c is RichTextBox).Text;
                    form.Close();
                };
                timer.Start();
                Item(tray, text).PerformClick();
            }
            return shown;
        }

        [Fact]
        public void TrayStartsWithItsThreeMenuItems()
        {
            InDomain(() =>
            {
                using (var tray = new BalloonTipInit())
                {
                    Assert.Equal(new[] { "About...", "Check for Updates...", "-", "Exit" },
                                 Field<ContextMenu>(tray, "trayMenu").MenuItems.Cast<MenuItem>().Select(m => m.Text));
                    Assert.NotNull(Field<NotifyIcon>(tray, "trayIcon").Icon);

                    // The monitor starts again once its thread has stopped and disposed the events.
                    var monitor = Field<RegistryMonitor>(tray, "monitor");
                    var thread = Field<System.Threading.Thread>(monitor, "registryThread");
                    monitor.StopMonitoring();
                    // The monitor is restarted only after its old thread has ended, within 15
                    // seconds.
                    Assert.True(thread.Join(15000));
                    monitor.StartMonitoring();
                    Assert.True(Field<System.Threading.Thread>(monitor, "registryThread").IsAlive);
                }
            });
        }

        [Fact]
        public void AboutShowsTheInstalledVersionOrTheFallback()
        {
            InDomain(() =>
            {
                SetVersion();
                using (var tray = new BalloonTipInit())
                {
                    Assert.Equal("Installed XenTools version is 9.6.1.16", Click(tray, "About..."));
                    // One missing version part is enough for About to show the fallback text.
                    Registry.LocalMachine.OpenSubKey(Base, true).DeleteValue("MicroVersion");
                    Assert.Equal("Installed XenTools version is Couldn’t retrieve version. Verify XenTools is installed.",
                                 Click(tray, "About..."));
                }
            });
        }

        [Fact]
        public void CheckForUpdatesShowsWhatTheUpdaterWrote()
        {
            InDomain(() =>
            {
                SetVersion();
                Set(Base, "InstallDir", Out);
                string feed = Path.GetTempFileName();
                File.WriteAllText(feed, "9.7.0.1\n");
                Set(Tray, "UpdateFeed", feed);
                using (var tray = new BalloonTipInit())
                {
                    Assert.Equal("A newer version 9.7.0.1 of XenTools is available. To update, please visit https://www.vendor.example/downloads",
                                 Click(tray, "Check for Updates..."));
                    File.WriteAllText(feed, "9.6.1.16\n");
                    Assert.Equal("XenTools is up to date. Current version is 9.6.1.16", Click(tray, "Check for Updates..."));
                    // The updater fails without a feed: the tray takes its non-zero branch and the failure box.
                    File.Delete(feed);
                    Assert.StartsWith("Unable to check for updates.\nInstalled XenTools version is 9.6.1.16", Click(tray, "Check for Updates..."));
                }
            });
        }

        [Fact]
        public void DisableCheckForUpdatesGreysTheItemAtStartAndOnChange()
        {
            InDomain(() =>
            {
                Set(Tray, "DisableCheckForUpdates", "1");
                using (var tray = new BalloonTipInit())
                {
                    Assert.False(Item(tray, "Check for Updates...").Enabled);
                    // Changing the value alone is not awaited; the test calls the handler
                    // directly.
                    Set(Tray, "DisableCheckForUpdates", "0");
                    tray.DisableCheckForUpdateMenu();
                    Assert.True(Item(tray, "Check for Updates...").Enabled);
                }
            });
        }

        [Fact]
        public void ExitRemovesTheIcon()
        {
            InDomain(() =>
            {
                // Not disposed here: Exit is expected to dispose the icon and monitor and clear
                // both fields.
                var tray = new BalloonTipInit();
                Item(tray, "Exit").PerformClick();
                Assert.Null(Field<NotifyIcon>(tray, "trayIcon"));
                Assert.Null(Field<RegistryMonitor>(tray, "monitor"));
            });
        }

        [Fact]
        public void StopEndsTheRunningTrayAndDeletesTheUserKey()
        {
            // The user key is created first so the test can see -stop remove it.
            Registry.CurrentUser.CreateSubKey(Tray).SetValue("XenToolsTrayLastNotify", "Installed");
            // This tray runs in its own process, so -stop below has another process to end.
            var running = Process.Start(new ProcessStartInfo(Path.Combine(Out, "XenToolsTray"), Path.Combine(Out, "XenToolsTray.exe"))
                                        { UseShellExecute = false });
            // Gives the tray time to start before it is told to stop.
            System.Threading.Thread.Sleep(2000);
            Program.Main(new[] { "-stop" });
            Assert.True(running.WaitForExit(5000));
            // The whole Base key under CurrentUser is gone, not only the tray's subkey.
            Assert.Null(Registry.CurrentUser.OpenSubKey(Base));
        }

        /// <summary>
        /// These tests call the monitor's decision methods directly by reflection, with callbacks
        /// that record their results.
        /// </summary>
        public class MonitorDecisions : IDisposable
        {
            readonly List<string> balloons = new List<string>();
            bool? warning;
            readonly RegistryMonitor monitor;

            public MonitorDecisions()
            {
                // Only the constructor's cleanup is wanted; the instance is dropped.
                new TrayTests();
                // Balloon texts go into the list and the last warning flag into warning; the
                // second callback is ignored.
                monitor = new RegistryMonitor(balloons.Add, () => { }, w => warning = w);
                // "Unknown" makes the first evaluated status differ from the last notified one.
                Registry.CurrentUser.CreateSubKey(Tray).SetValue("XenToolsTrayLastNotify", "Unknown");
            }

            public void Dispose() => new TrayTests().Dispose();

            static string LastNotified() => (string)Registry.CurrentUser.OpenSubKey(Tray).GetValue("XenToolsTrayLastNotify");

            static void Driver(string name, string display, int reboot)
            {
                // Reboot is stored as an integer value.
                Set(Request + @"\" + name, "Reboot", reboot);
                // The display name has the "@inf,%key%;text" form; the balloons show the text
                // after the semicolon.
                Set(@"SYSTEM\CurrentControlSet\Services\" + name, "DisplayName", "@oem1.inf,%desc%;" + display);
            }

            [Fact]
            public void InstallStatusOfFullInstalls()
            {
                Call(monitor, "EvaluateInstallStatus", "FULL", "Installed", false);
                Call(monitor, "EvaluateInstallStatus", "FULL", "Installed", false);   // unchanged: no second balloon
                Assert.Equal(new[] { "XenTools was installed successfully." }, balloons);
                Assert.Equal(false, warning);
                Assert.Equal("Installed", LastNotified());

                Call(monitor, "EvaluateInstallStatus", "FULL", "Failed", false);
                Assert.Equal("XenTools installation failed.", balloons.Last());
                Assert.Equal(true, warning);

                // Installing is recorded and clears the warning, but shows no balloon.
                Call(monitor, "EvaluateInstallStatus", "FULL", "Installing", false);
                Assert.Equal(2, balloons.Count);
                Assert.Equal(false, warning);
                Assert.Equal("Installing", LastNotified());

                Call(monitor, "EvaluateInstallStatus", "FULL", "NeedsReboot", false);
                Assert.Equal("XenTools was installed. A system reboot is required.", balloons.Last());
                Assert.Equal(true, warning);

                // An unknown status shows nothing and leaves the last notified status as it was.
                Call(monitor, "EvaluateInstallStatus", "FULL", "Bogus", false);
                Assert.Equal(3, balloons.Count);
                Assert.Equal("NeedsReboot", LastNotified());

                Call(monitor, "EvaluateInstallStatus", "PARTIAL", "Installed", false);   // recorded, not shown
                Assert.Equal(3, balloons.Count);
                Assert.Equal("Installed", LastNotified());
            }

            [Fact]
            public void RebootDriversOneThenTwo()
            {
                Driver("xenvif", "Xen PV Network", 1);
                Driver("xenvbd", "Xen PV Storage", 0);
                Assert.True((bool)Call(monitor, "EvaluateRebootDrivers"));
                Assert.Equal("The following driver needs a reboot:\nXen PV Network" + Environment.NewLine, balloons.Last());
                Assert.False((bool)Call(monitor, "EvaluateRebootDrivers"));   // already notified

                // A second driver needing a reboot changes the set, so the monitor notifies again
                // with the plural heading.
                Driver("xenvbd", "Xen PV Storage", 1);
                Assert.True((bool)Call(monitor, "EvaluateRebootDrivers"));
                Assert.StartsWith("The following drivers need a reboot:\n", balloons.Last());
                Assert.Contains("Xen PV Network", balloons.Last());
                Assert.Contains("Xen PV Storage", balloons.Last());

                // With a driver's balloon shown, NeedsReboot shows no generic balloon of its own.
                Driver("xennet", "Xen Net Class", 1);
                Call(monitor, "EvaluateInstallStatus", "FULL", "NeedsReboot", false);
                Assert.Contains("Xen Net Class", balloons.Last());
            }

            [Fact]
            public void OnStartRepeatsFailuresButNotWhatWasAlreadyNotified()
            {
                Set(Install, "InstallMode", "FULL");
                Set(Install, "InstallStatus", "Installed");
                Registry.CurrentUser.CreateSubKey(Tray).SetValue("XenToolsTrayLastNotify", "Installed");
                // A status equal to the last notified one is not shown again on start.
                Call(monitor, "CheckRegistryOnStart");
                Assert.Empty(balloons);

                Set(Install, "InstallStatus", "Failed");
                Call(monitor, "CheckRegistryOnStart");
                Assert.Equal(new[] { "XenTools installation failed." }, balloons);
                Assert.Equal("Failed", LastNotified());
                Call(monitor, "CheckRegistryOnStart");   // still failed: shown again
                Assert.Equal(2, balloons.Count);

                // Without InstallMode, the check on start shows nothing.
                Registry.LocalMachine.OpenSubKey(Install, true).DeleteValue("InstallMode");
                Call(monitor, "CheckRegistryOnStart");
                Assert.Equal(2, balloons.Count);
            }
        }
    }
}
