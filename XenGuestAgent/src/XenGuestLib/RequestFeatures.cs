using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Win32;
using XenTools;

namespace XenGuestLib
{
    static class Tools
    {
        /// <summary>InstallDir under the product's key, else Program Files\GalviTo\XenTools.</summary>
        public static string InstallDir
        {
            get
            {
                string fallback = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), XenVersions.BaseInstallDir);
                string dir = Registry.GetValue(@"HKEY_LOCAL_MACHINE\" + XenVersions.BaseRegKey, "InstallDir", fallback) as string;
                return string.IsNullOrEmpty(dir) ? fallback : dir;
            }
        }

        public static string Value(string key, string name)
        {
            using (RegistryKey reg = Registry.LocalMachine.OpenSubKey(key))
                return reg?.GetValue(name)?.ToString();
        }

        /// <summary>Runs a program with no window and returns its exit code, output and error output.</summary>
        public static int Run(string file, string arguments, out string output, out string error)
        {
            var start = new ProcessStartInfo(file, arguments)
            {
                UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true
            };
            using (Process process = Process.Start(start))
            {
                var errorText = process.StandardError.ReadToEndAsync();
                output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                error = errorText.Result;
                return process.ExitCode;
            }
        }

        public static void Succeed(int code, string what)
        {
            if (code != 0)
                throw new Exception(what + " exited with " + code);
        }
    }

    public class FeatureSetComputerName : RequestFeature
    {
        public FeatureSetComputerName(XenStore xenstore) : base(xenstore, "control/feature-setcomputername", "control/setcomputername")
        {
        }

        protected override string Act(string action)
        {
            Expect(action, "set");
            string name = Required("name");
            var current = new StringBuilder(256);
            int size = current.Capacity;
            if (Native.GetComputerNameExA(Native.ComputerNamePhysicalDnsHostname, current, ref size) &&
                string.Equals(current.ToString(), name, StringComparison.OrdinalIgnoreCase))
                return "NoChange";
            if (!Native.SetComputerNameExA(Native.ComputerNamePhysicalDnsHostname, name))
                throw new Win32Exception();
            return "Succeeded";
        }
    }

    public class FeatureDomainJoin : RequestFeature
    {
        public FeatureDomainJoin(XenStore xenstore) : base(xenstore, "control/feature-domainjoin", "control/domainjoin")
        {
        }

        protected override string Act(string action)
        {
            try
            {
                int result;
                if (action == "join")
                    result = Native.NetJoinDomain(null, Required("domainname"), null, Required("user"), Required("password"),
                                                  Native.NETSETUP_JOIN_DOMAIN | Native.NETSETUP_ACCT_CREATE);
                else if (action == "unjoin")
                    result = Native.NetUnjoinDomain(null, Input("user"), Input("password"), 0);
                else
                    throw new Exception("unknown action " + action);
                if (result != 0)
                    throw new Win32Exception(result);
                return "Succeeded";
            }
            finally
            {
                xenstore.Remove(folder + "/user");
                xenstore.Remove(folder + "/password");
            }
        }
    }

    /// <summary>control/ts = 1 allows remote desktop connections, 0 denies them.</summary>
    public class FeatureTerminalServices : Feature
    {
        public const string Key = @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\Terminal Server";

        public FeatureTerminalServices(XenStore xenstore) : base(xenstore, "control/feature-ts", "control/ts")
        {
        }

        protected override void OnControl(string value)
        {
            if (value == null)
                return;
            Registry.SetValue(Key, "fDenyTSConnections", value == "1" ? 0 : 1, RegistryValueKind.DWord);
            xenstore.Remove("control/ts");
            xenstore.Write("data/ts", value == "1" ? "1" : "0");
        }
    }

    /// <summary>Writes data/ts again from the registry whenever it is missing or differs.</summary>
    public class FeatureTerminalServicesReset : Feature
    {
        public FeatureTerminalServicesReset(XenStore xenstore) : base(xenstore, "control/feature-ts-reset")
        {
        }

        protected override bool Refresh(bool force)
        {
            string value = Registry.GetValue(FeatureTerminalServices.Key, "fDenyTSConnections", 1) is int deny && deny == 0 ? "1" : "0";
            if (!force && xenstore.Read("data/ts") == value)
                return false;
            xenstore.Write("data/ts", value);
            return true;
        }
    }

    public class FeatureConfigureCrashdumps : Feature
    {
        static readonly string[] Types = { "none", "complete", "kernel", "small", null, null, null, "automatic" };

        public FeatureConfigureCrashdumps(XenStore xenstore) : base(xenstore, "control/feature-crashdump", "control/crashdump")
        {
        }

        protected override void OnControl(string value)
        {
            if (value == null)
                return;
            int type = Array.IndexOf(Types, value);
            if (type < 0)
            {
                xenstore.Write("data/crashdump_error", "unknown crash dump type " + value);
            }
            else
            {
                Registry.SetValue(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\CrashControl", "CrashDumpEnabled", type, RegistryValueKind.DWord);
                xenstore.Write("data/crashdump", value);
            }
            xenstore.Remove("control/crashdump");
        }
    }

    public class FeatureSysPrep : RequestFeature
    {
        public FeatureSysPrep(XenStore xenstore) : base(xenstore, "control/feature-sysprep", "control/sysprep")
        {
        }

        protected override string Act(string action)
        {
            Expect(action, "sysprep");
            string unattend = Input("unattend");
            string output, error;
            Tools.Succeed(Tools.Run("sysprep.exe", "/generalize /oobe /shutdown /quiet" + (unattend != null ? " /unattend:" + unattend : ""),
                                    out output, out error), "sysprep");
            return "Succeeded";
        }
    }

    /// <summary>Runs the bug report script; output is the last line it prints, the archive it made.</summary>
    public class FeatureBugtool : RequestFeature
    {
        public FeatureBugtool(XenStore xenstore) : base(xenstore, "control/feature-bugtool", "control/bugtool")
        {
        }

        protected override string Act(string action)
        {
            Expect(action, "run");
            string script = Path.Combine(Tools.InstallDir, XenVersions.BugtoolScript), output, error;
            int code = Tools.Run("powershell.exe", "-NoProfile -ExecutionPolicy Bypass -File \"" + script + "\"", out output, out error);
            xenstore.Write(folder + "/output", output.Split('\n').Select(l => l.Trim()).LastOrDefault(l => l != "") ?? "");
            Tools.Succeed(code, "bugtool");
            return "Succeeded";
        }
    }

    public class FeatureCheckForUpdates : RequestFeature
    {
        public FeatureCheckForUpdates(XenStore xenstore) : base(xenstore, "control/feature-checkforupdates", "control/checkforupdates")
        {
        }

        protected override string Act(string action)
        {
            Expect(action, "check");
            if (Tools.Value(XenVersions.XenToolsTrayRegKey, "DisableCheckForUpdates") == "1")
                throw new Exception("check for updates is disabled");
            string output, error;
            Tools.Succeed(Tools.Run(Path.Combine(Tools.InstallDir, XenVersions.XenUpdaterShort + ".exe"), "check", out output, out error),
                          XenVersions.XenUpdaterShort);
            return "Succeeded";
        }
    }

    /// <summary>
    /// Runs control/batcmd/script as a batch file when the host sets control/batcmd/state to READY, unless
    /// NoRemoteExecution forbids it.
    /// </summary>
    public class FeatureXSBatchCmd : Feature
    {
        const string Folder = "control/batcmd/";

        public FeatureXSBatchCmd(XenStore xenstore) : base(xenstore, "control/feature-xs-batcmd", Folder + "state")
        {
        }

        protected override void OnControl(string value)
        {
            if (value != "READY")
                return;
            string refusal = Tools.Value(XenVersions.BaseRegKey, "NoRemoteExecution");
            if (refusal != null && refusal != "0")
            {
                xenstore.Write(Folder + "stderr", "remote execution is disabled by NoRemoteExecution");
                xenstore.Write(Folder + "state", "FAILURE");
                return;
            }
            xenstore.Write(Folder + "state", "IN PROGRESS");
            string batch = Path.Combine(Path.GetTempPath(), "xsbatcmd-" + Guid.NewGuid().ToString("N") + ".bat"), output, error;
            int code = -1;
            try
            {
                File.WriteAllText(batch, xenstore.Read(Folder + "script") ?? "");
                code = Tools.Run("cmd.exe", "/Q /C \"" + batch + "\"", out output, out error);
            }
            catch (Exception e)
            {
                output = "";
                error = e.Message;
            }
            finally
            {
                File.Delete(batch);
            }
            xenstore.Write(Folder + "return", code.ToString());
            xenstore.Write(Folder + "stdout", output.TrimEnd());
            xenstore.Write(Folder + "stderr", error.TrimEnd());
            xenstore.Write(Folder + "state", code == 0 ? "SUCCESS" : "FAILURE");
        }
    }
}
