// Stand-in for the product's updater, ManagementAgentUpdater.exe, which is not in this repository. It has only
// the two verbs this product calls: "version" (the tray's Check for Updates) and "check" (the agent's
// FeatureCheckForUpdates). The newest version comes from an update feed file on this machine, named by the
// registry value UpdateFeed under XenVersions.XenToolsTrayRegKey; its first line is a version such as 9.7.0.1.
using System;
using System.IO;
using Microsoft.Win32;
using XenTools;

static class ManagementAgentUpdater
{
    static int Main(string[] args)
    {
        string verb = args.Length > 0 ? args[0].ToLowerInvariant() : "";
        using (RegistryKey tray = Registry.LocalMachine.CreateSubKey(XenVersions.XenToolsTrayRegKey))
        {
            Version installed = InstalledVersion();
            string feed = tray.GetValue("UpdateFeed") as string;
            if (installed == null || feed == null || !File.Exists(feed) || (verb != "version" && verb != "check"))
            {
                Console.Error.WriteLine("ManagementAgentUpdater: no installed version, no update feed or unknown verb");
                if (verb == "version")
                    tray.DeleteValue("XenToolsTrayVersion", false);
                return 1;
            }
            Version newest = new Version(File.ReadAllLines(feed)[0].Trim());
            bool newer = newest > installed;
            if (verb == "version")
            {
                tray.SetValue("XenToolsTrayVersion", newer
                    ? XenVersions.NotifyBody + newest + XenVersions.NotifyDownload + XenVersions.XenSrvDlUrlPath
                    : XenVersions.NoUpdatesMsg + installed);
            }
            else if (newer)
            {
                tray.SetValue("AutoUpdateCheck", XenVersions.NotifyRegKeyBody + newest + XenVersions.NotifyRegKeyBody1);
            }
            Console.WriteLine(newer ? "update available: " + newest : "up to date: " + installed);
            return 0;
        }
    }

    static Version InstalledVersion()
    {
        using (RegistryKey key = Registry.LocalMachine.OpenSubKey(XenVersions.BaseRegKey))
        {
            try
            {
                return new Version(key.GetValue("MajorVersion") + "." + key.GetValue("MinorVersion") + "." +
                                   key.GetValue("MicroVersion") + "." + key.GetValue("BuildVersion"));
            }
            catch
            {
                return null;
            }
        }
    }
}
