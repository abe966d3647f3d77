using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using System.Diagnostics;
using System.IO;
using XenUpdater;
using Microsoft.Win32;

namespace XenToolsInfo
{
    /// <summary>
    /// Owns the tray icon, its menu and the registry monitor. The monitor reports install status,
    /// admin settings and warnings through the three callbacks passed to it.
    /// </summary>
    public class BalloonTipInit : IDisposable
    {
        private readonly Control uiSync = new Control();
        private NotifyIcon trayIcon;
        private ContextMenu trayMenu;
        private RegistryMonitor monitor;
        private MenuItem checkForUpdate;
        private bool disposed;
        private bool isVersionMsgOpen;
        private bool isUpdateMsgOpen = false;

        public BalloonTipInit()
        {
            trayIcon = new NotifyIcon()
            {
                Visible = true,
                Icon = GetTrayIcon(),
                Text = "GalviTo VM XenTools",
                BalloonTipIcon = ToolTipIcon.Info
            };
            monitor = new RegistryMonitor(ShowBalloonTip, DisableCheckForUpdateMenu, ShowWarningTrayIcon);

            trayMenu = new ContextMenu();
            var menuExit = new MenuItem("Exit", OnExit);
            var menuVersion = new MenuItem("About...", Version);
            checkForUpdate = new MenuItem("Check for Updates...", CheckForUpdate);

            // About xentools installed
            // Check for updates functionality
            trayMenu.MenuItems.Add(menuVersion);
            trayMenu.MenuItems.Add(checkForUpdate);        
            trayMenu.MenuItems.Add("-");
            trayMenu.MenuItems.Add(menuExit);

            // The menu starts disabled on PVS read-only or XD non-persistent machines, or when
            // admins set DisableCheckForUpdates to "1".
            if (IsNonPersistentXD() || DisableCheckForUpdates())
            {
                checkForUpdate.Enabled = false;
            }

            // Add menu to tray icon and display it.
            trayIcon.ContextMenu = trayMenu;
            // A handle must exist before monitoring starts. Without one, InvokeRequired returns
            // false on any thread and BeginInvoke throws, so monitor callbacks could not be
            // marshalled to the UI thread.
            if (!uiSync.IsHandleCreated)
            {
                _ = uiSync.Handle;
            }
            // start monitor for balloon tips and update notification
            monitor.StartMonitoring();
        }

        private bool IsNonPersistentXD()
        {
            if (WmiObjObrotroHelper.IsPVSReadOnly || WmiObjObrotroHelper.IsXDNonPersist)
            {
                return true;
            }
            return false;
        }

        private bool DisableCheckForUpdates()
        {
            var result = monitor.ReadRegistryValue("DisableCheckForUpdates", "SOFTWARE\\GalviTo\\XenTools\\XenToolsTray");
            // Only the exact string "1" disables update checks.
            return result == Constants.TRUE;
        }

        private void CheckForRegistry(bool MsgBox)
        {
            try
            {
                if (monitor != null)
                {
                    var version = monitor.ReadRegistryValue("XenToolsTrayVersion", "SOFTWARE\\GalviTo\\XenTools\\XenToolsTray");
                    version = version?.Trim();
                    // A null, blank or "Unknown" value counts as a failed check. The user then
                    // sees the version fallback box instead of an empty message.
                    if (!string.IsNullOrWhiteSpace(version) && !string.Equals(version, Constants.DefaultStatus))
                    {
                        if (MsgBox)
                            CustomMsgBox(version);
                        else
                        {
                            ShowInfoWithLinks(version);
                        }
                    }
                    else
                        XenFailureMessageBox();
                }
            }
            catch (Exception ex)
            {
                // Any error while reading the registry falls back to the generic failure box.
                if (TraceLevel.Error)
                    Trace.WriteLine("Registry XenToolsTrayVersion failed " + ex.Message);
                XenFailureMessageBox();
            }
        }

        private void XenFailureMessageBox()
        {
            CustomMsgBox("Unable to check for updates.\n" + VersionInfo());
        }

        private string VersionInfo()
        {
            var versionInfo = new System.Text.StringBuilder("Installed XenTools version is ");

            try
            {
                if (monitor != null)
                {
                    var majorVersion = monitor.ReadRegistryValue("MajorVersion", "Software\\GalviTo\\XenTools");
                    var minorVersion = monitor.ReadRegistryValue("MinorVersion", "Software\\GalviTo\\XenTools");
                    var microVersion = monitor.ReadRegistryValue("MicroVersion", "Software\\GalviTo\\XenTools");
                    var buildVersion = monitor.ReadRegistryValue("BuildVersion", "Software\\GalviTo\\XenTools");

                    if (!(string.Equals(majorVersion, Constants.DefaultStatus) ||
                        string.Equals(minorVersion, Constants.DefaultStatus) ||
                        string.Equals(microVersion, Constants.DefaultStatus) ||
                        string.Equals(buildVersion, Constants.DefaultStatus)))
                    {
                        versionInfo.Append(majorVersion + "." + minorVersion + "." + microVersion + "." + buildVersion);
                        return versionInfo.ToString();
                    }
                }
            }

            catch (Exception ex)
            {
                if (TraceLevel.Error) Trace.WriteLine($"[VersionInfo] Error reading registry: {ex}");
            }

            versionInfo.Append("Couldn’t retrieve version. Verify XenTools is installed.");

            return versionInfo.ToString();
        }

        // Show Tray notification
        public void ShowBalloonTip(string bTipText)
        {
            // Monitor callbacks can arrive on a worker thread. BeginInvoke queues the call on the
            // UI thread and returns at once, so the caller never waits for the balloon.
            if (uiSync.InvokeRequired)
            {
                uiSync.BeginInvoke(new Action<string>(ShowBalloonTip), new object[] { bTipText });
                return;
            }
            if (trayIcon != null)
            {
                trayIcon.BalloonTipTitle = "XenTools Installer";
                trayIcon.BalloonTipText = bTipText;
                trayIcon.ShowBalloonTip(Constants.BalloonTipTimeout);
            }
        }

        // Disable Menu Item "Check for Updates"
        public void DisableCheckForUpdateMenu()
        {
            if (uiSync.InvokeRequired)
            {
                uiSync.BeginInvoke(new Action(DisableCheckForUpdateMenu));
                return;
            }
            if (checkForUpdate == null)
            {
                if (TraceLevel.Error) Trace.WriteLine("checkForUpdate MenuItem is null.");
                return;
            }
            // This re-reads the admin flag each time the monitor reports a change. A value of "1",
            // like a PVS read-only or XD non-persistent machine, disables the item, and any other
            // value enables it.
            checkForUpdate.Enabled = !(IsNonPersistentXD() || DisableCheckForUpdates());
        }

        //XenTools tray icon
        public static Icon GetTrayIcon()
        {
            var iconStandard = "XenToolsTray.xen.ico";
            // The resource name is the assembly's default namespace plus the file name. A missing
            // resource returns null, and the system information icon is used.
            using (var icon = Assembly.GetExecutingAssembly().GetManifestResourceStream(iconStandard))
            {
                if (icon != null)
                {
                    return new Icon(icon);
                }
            }
            return SystemIcons.Information;
        }

        // Change the Tray Icon with a warning symbol if install version mismatch
        public void ShowWarningTrayIcon(bool Warn)
        {
            if (uiSync.InvokeRequired)
            {
                uiSync.BeginInvoke(new Action<bool>(ShowWarningTrayIcon), new object[] { Warn });
                return;
            }

            // The status is read even when Warn is false, so the trace below always records it.
            var status = monitor.ReadRegistryValue("InstallStatus", "SOFTWARE\\GalviTo\\XenTools\\InstallAgent");
            if (trayIcon != null)
            {
                // If Warn is set but the status is neither "Failed" nor "NeedsReboot", only the
                // icon changes and the tooltip text stays as it was.
                if (Warn)
                {
                    trayIcon.Icon = GetTrayWarningIcon();
                    if (string.Equals(status, "Failed", StringComparison.OrdinalIgnoreCase))
                    {
                        // NotifyIcon.Text must stay under 64 characters or setting it throws.
                        trayIcon.Text = "GalviTo VM XenTools - Installation failed.";
                    }
                    else if (string.Equals(status, "NeedsReboot", StringComparison.OrdinalIgnoreCase))
                    {
                        trayIcon.Text = "GalviTo VM XenTools - Installed reboot required.";
                    }
                }
                else
                {
                    trayIcon.Icon = GetTrayIcon();
                    trayIcon.Text = "GalviTo VM XenTools";
                }
            }
            if (TraceLevel.Info) Trace.WriteLine("ShowWarningTrayIcon: " + status);
        }


        // XenTools install warning tray icon
        public static Icon GetTrayWarningIcon()
        {
            var iconWarning = "XenToolsTray.xenwarn.ico";
            using (var icon = Assembly.GetExecutingAssembly().GetManifestResourceStream(iconWarning))
            {
                if (icon != null)
                {
                    return new Icon(icon);
                }
            }
            // Without the warning resource, the standard tray icon is shown.
            return GetTrayIcon();
        }

        //XenUpdater tool installed path.
        private static string XenUpdater
        {
            get
            {
                var installDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "GalviTo\\XenTools");
                // Registry.GetValue returns the default when the value is missing and null when
                // the key is missing. In both cases the result falls back to the Program Files
                // path.
                var registryDir = (string)Registry.GetValue("HKEY_LOCAL_MACHINE\\Software\\GalviTo\\XenTools", "InstallDir", installDir);
                if (!string.IsNullOrEmpty(registryDir))
                    installDir = registryDir;
                return Path.Combine(installDir, "managementagentupdater.exe");
            }
        }

        // Message box with rich text box for version upgrade.
        public static void ShowInfoWithLinks(string message)
        {
            const int RichBoxHeight = 125;
            const int RichBoxWidth = 425;
            const int Padding = 12;
            const int ButtonHeight = 20;
            const int ButtonWidth = 70;

            Form form = new Form
            {
                Icon = GetTrayIcon(),
                Text = "GalviTo XenTools",
                Size = new Size(RichBoxWidth, RichBoxHeight),
                StartPosition = FormStartPosition.CenterScreen,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false,
                MinimizeBox = false
            };

            RichTextBox richTextBox = new RichTextBox
            {
                Text = message,
                ReadOnly = true,
                DetectUrls = true,
                BackColor = SystemColors.Control,
                BorderStyle = BorderStyle.None,
                Location = new Point(Padding, Padding),
                Size = new Size(form.ClientSize.Width - 2 * Padding, form.ClientSize.Height - ButtonHeight - 2 * Padding - Padding),
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right
            };

            richTextBox.LinkClicked += (s, e) =>
            {
                try
                {
                    // With shell execute, a detected link opens in the default handler for its
                    // scheme. Any failure shows a message instead of ending the tray process.
                    Process.Start(new ProcessStartInfo(e.LinkText)
                    {
                        UseShellExecute = true
                    });
                }
                catch
                {
                    CustomMsgBox("Unable to open the link. Please try again later.");
                }
            };

            Button okButton = new Button
            {
                Text = "OK",
                Size = new Size(ButtonWidth, ButtonHeight),
                Location = new Point(form.ClientSize.Width - ButtonWidth - Padding, form.ClientSize.Height - ButtonHeight - Padding),
                Anchor = AnchorStyles.Bottom | AnchorStyles.Right,
                TabIndex = 1,
                TabStop = true
            };

            okButton.Click += (s, e) => form.Close();


            form.Controls.Add(richTextBox);
            form.Controls.Add(okButton);
            form.AcceptButton = okButton;

            form.ShowDialog();
            form.Dispose();
        }

        private static void CustomMsgBox(string MsgBody)  
        {
            const int Padding = 12;
            const int MaxWidth = 400;
            const int ButtonHeight = 20;
            const int ButtonWidth = 70;

            using (Form form = new Form())
            {
                form.Icon = GetTrayIcon();
                form.Text = "GalviTo XenTools";
                form.FormBorderStyle = FormBorderStyle.FixedDialog;
                form.StartPosition = FormStartPosition.CenterScreen;
                form.MaximizeBox = false;
                form.MinimizeBox = false;
                form.ShowInTaskbar = false;          

                Label label = new Label
                {
                    Text = MsgBody,
                    MaximumSize = new Size(MaxWidth, 0),
                    AutoSize = true,
                    TextAlign = ContentAlignment.MiddleLeft,
                    Location = new Point(Padding, Padding)                                     
                };
                form.Controls.Add(label);

                var okButton = new Button
                {
                    Text = "OK",
                    DialogResult = DialogResult.OK,
                    Size = new Size(ButtonWidth, ButtonHeight)
                };
                form.Controls.Add(okButton);
                form.AcceptButton = okButton;

                // The label's size is only known after layout, so the form is sized once it is
                // shown. For example, a 300x40 label gives a client area of 324x96, with the
                // button at (242, 64).
                form.Shown += (s, e) =>
                {
                    int newWidth = Math.Max(label.Width + 2 * Padding, ButtonWidth + 2 * Padding);
                    int newHeight = label.Height + ButtonHeight + 2 * Padding + Padding;
                    form.ClientSize = new Size(newWidth, newHeight);
                    okButton.Location = new Point(form.ClientSize.Width - ButtonWidth - Padding, form.ClientSize.Height - ButtonHeight - Padding);
                    okButton.Focus();
                };

                form.ShowDialog();
            }
        }

        private void Version(object sender, EventArgs e)
        {
            // ShowDialog runs a nested message loop, so the tray menu can still be clicked. This
            // flag stops a second About box from opening while one is already shown.
            if (isVersionMsgOpen) { return; }
            isVersionMsgOpen = true;
            CustomMsgBox(VersionInfo());
            isVersionMsgOpen = false;
        }

        // Run ManagementAgentUpdater
        private void CheckForUpdate(object sender, EventArgs e)
        {
            // The same guard applies here. WaitForExit below blocks the UI thread, and the message
            // box that follows it pumps messages again.
            if (isUpdateMsgOpen) { return; }
            isUpdateMsgOpen = true;

            Process p = new Process();
            p.StartInfo.FileName = XenUpdater;
            p.StartInfo.Arguments = "version";
            p.StartInfo.UseShellExecute = true;
            // "runas" with UseShellExecute raises the UAC prompt. Declining it makes Start throw,
            // which is handled by the catch below.
            p.StartInfo.Verb = "runas";
            p.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;

            try
            {
                p.Start();
                p.WaitForExit();
                // Exit code 0 shows the registry text with clickable links. Any other code shows
                // it in a plain box. In both cases the text comes from XenToolsTrayVersion.
                if (p.ExitCode == 0)
                {
                    // Success
                    CheckForRegistry(false);
                }
                else
                {
                    CheckForRegistry(true);
                }
            }
            catch (Exception ex)
            {
                if (TraceLevel.Error) Trace.WriteLine("Failed to start XenUpdater with UAC: " + ex.Message);
                XenFailureMessageBox();
            }
            finally
            {
                // The guard is reset even when starting or waiting on the updater throws.
                isUpdateMsgOpen = false;
                p.Dispose();
            }
        }

        // Exit the application on Exit context menu item
        private void OnExit(object sender, EventArgs e)
        {
            if (TraceLevel.Warning) Trace.WriteLine("XenToolsTray: User exited the application.");
            // Disposing first hides the tray icon. Otherwise the icon can remain in the
            // notification area after exit until the mouse passes over it.
            Dispose();
            Application.Exit();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // A second call does nothing, so OnExit followed by any later Dispose, even one from
            // another thread while the first is still running, is harmless.
            lock (uiSync) { if (disposed) { return; } disposed = true; }
            if (disposing)
            {
                if (monitor != null)
                {
                    monitor.StopMonitoring();
                    monitor = null;
                }

                if (trayIcon != null)
                {
                    // Hiding the icon before Dispose removes it from the tray straight away.
                    trayIcon.Visible = false;
                    trayIcon.Dispose();
                    trayIcon = null;
                }

                if (trayMenu != null)
                {
                    trayMenu.Dispose();
                    trayMenu = null;
                }

                if (uiSync != null)
                {
                    uiSync.Dispose();
                }
            }
        }

        ~BalloonTipInit()
        {
            // From the finalizer, only the flag is set. Managed members may already be finalized
            // and are not touched.
            Dispose(false);
        }

        // XenToolsTray constant values
        public static class Constants
        {
            public const int BalloonTipTimeout = 5000;
            /// <summary>
            /// Used as the "value not available" marker in the registry comparisons.
            /// </summary>
            public const string DefaultStatus = "Unknown";
            public const int Millisec = 1000;
            public const int RichBoxHeight = 125;
            public const int RichBoxWidth = 425;
            public const int Padding = 12;
            public const int MaxWidth = 400;
            public const int ButtonHeight = 20;
            public const int ButtonWidth = 70;
            /// <summary>
            /// Registry flags are compared as the string "1".
            /// </summary>
            public const string TRUE = "1";         
        }
    }
}
