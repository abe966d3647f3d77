using System;
using System.IO;
using System.Linq;
using Microsoft.VisualBasic.Devices;
using Microsoft.Win32;
using XenTools;

namespace XenGuestLib
{
    /// <summary>On advertise and resume: the tools' version and the guest's OS and host name.</summary>
    public class FeaturePVInfo : Feature
    {
        public FeaturePVInfo(XenStore xenstore) : base(xenstore)
        {
        }

        protected override bool Refresh(bool force)
        {
            if (!force)
                return false;
            string[] version = XenVersions.Version.Split('.');
            string[] names = { "MajorVersion", "MinorVersion", "MicroVersion", "BuildVersion" };
            for (int i = 0; i < names.Length; i++)
                Report(true, "attr/PVAddons/" + names[i], version[i]);
            Report(true, "attr/PVAddons/Installed", "1");
            Version os = Environment.OSVersion.Version;
            Report(true, "data/os_name", new ComputerInfo().OSFullName);
            Report(true, "attr/os/major", os.Major.ToString());
            Report(true, "attr/os/minor", os.Minor.ToString());
            Report(true, "attr/os/build", os.Build.ToString());
            Report(true, "data/host_name", Environment.MachineName);
            return true;
        }

        protected override void OnUnadvertise()
        {
            xenstore.Remove("attr/PVAddons");
        }
    }

    /// <summary>Total and free physical memory, in KiB.</summary>
    public class FeatureMemoryInfo : Feature
    {
        public FeatureMemoryInfo(XenStore xenstore) : base(xenstore)
        {
        }

        protected override bool Refresh(bool force)
        {
            var info = new ComputerInfo();
            return Report(force, "data/meminfo_total", (info.TotalPhysicalMemory / 1024).ToString()) |
                   Report(force, "data/meminfo_free", (info.AvailablePhysicalMemory / 1024).ToString());
        }
    }

    /// <summary>Name, file system, size and free bytes of each ready fixed volume.</summary>
    public class FeatureVolumeInfo : Feature
    {
        public FeatureVolumeInfo(XenStore xenstore) : base(xenstore)
        {
        }

        protected override bool Refresh(bool force)
        {
            DriveInfo[] volumes = DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed && d.IsReady).ToArray();
            bool changed = false;
            for (int n = 0; n < volumes.Length; n++)
            {
                string prefix = "data/volumes/" + n + "/";
                changed |= Report(force, prefix + "name", volumes[n].Name);
                changed |= Report(force, prefix + "filesystem", volumes[n].DriveFormat);
                changed |= Report(force, prefix + "size", volumes[n].TotalSize.ToString());
                changed |= Report(force, prefix + "free", volumes[n].TotalFreeSpace.ToString());
            }
            return RemoveStale("data/volumes/", Enumerable.Range(0, volumes.Length).Select(n => n.ToString()).ToList()) | changed;
        }
    }

    /// <summary>The number of sessions the application-delivery agent has registered.</summary>
    public class FeatureXenAppSessionInfo : Feature
    {
        public FeatureXenAppSessionInfo(XenStore xenstore) : base(xenstore)
        {
        }

        protected override bool Refresh(bool force)
        {
            using (RegistryKey sessions = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Obrotro\Ica\Session"))
                return Report(force, "data/xenapp_session_count", (sessions?.SubKeyCount ?? 0).ToString());
        }
    }

    /// <summary>Whether the virtual desktop agent is installed, and its version.</summary>
    public class FeatureObrotroInfo : Feature
    {
        public FeatureObrotroInfo(XenStore xenstore) : base(xenstore)
        {
        }

        protected override bool Refresh(bool force)
        {
            using (RegistryKey agent = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Obrotro\VirtualDesktopAgent"))
            {
                bool changed = Report(force, "data/xd/present", agent != null ? "1" : "0");
                string version = agent?.GetValue("Version")?.ToString();
                return version != null ? Report(force, "data/xd/version", version) | changed : changed;
            }
        }
    }

    /// <summary>1 while the installer or any monitored driver waits for a reboot.</summary>
    public class FeatureRebootRequired : Feature
    {
        public FeatureRebootRequired(XenStore xenstore) : base(xenstore)
        {
        }

        protected override bool Refresh(bool force)
        {
            bool required;
            using (RegistryKey install = Registry.LocalMachine.OpenSubKey(XenVersions.InstallAgentRegKey))
                required = (install?.GetValue("InstallStatus") as string) == "NeedsReboot";
            using (RegistryKey monitor = Registry.LocalMachine.OpenSubKey(XenVersions.XentoolsServicesMonitorRegKey))
            {
                foreach (string driver in monitor?.GetSubKeyNames() ?? new string[0])
                    using (RegistryKey key = monitor.OpenSubKey(driver))
                        required |= key?.GetValue("Reboot") is int reboot && reboot == 1;
            }
            return Report(force, "data/reboot_required", required ? "1" : "0");
        }
    }

    /// <summary>
    /// On advertise, and so on resume (the service advertises again then), sets the guest's clock to the host's.
    /// </summary>
    public class FeatureUpdateTime : Feature
    {
        public FeatureUpdateTime(XenStore xenstore) : base(xenstore)
        {
        }

        protected override bool Refresh(bool force)
        {
            if (!force)
                return false;
            DateTime now = xenstore.Device.GetTime();
            var time = new Native.SYSTEMTIME
            {
                Year = (ushort)now.Year, Month = (ushort)now.Month, DayOfWeek = (ushort)now.DayOfWeek, Day = (ushort)now.Day,
                Hour = (ushort)now.Hour, Minute = (ushort)now.Minute, Second = (ushort)now.Second, Milliseconds = (ushort)now.Millisecond
            };
            if (!Native.SetSystemTime(ref time))
                throw new System.ComponentModel.Win32Exception();
            return false;
        }
    }
}
