using System;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using Microsoft.Win32;
using Xunit;
using XenGuestLib;

namespace XenTools.Tests
{
    public class ReportFeatureTests : AgentStore
    {
        [Fact]
        public void ReportsAfterAdvertiseAndPVInfoGoesOnUnadvertise()
        {
            Advertise(x => new FeaturePVInfo(x), x => new FeatureMemoryInfo(x), x => new FeatureVolumeInfo(x),
                      x => new FeatureXenAppSessionInfo(x), x => new FeatureObrotroInfo(x), x => new FeatureRebootRequired(x));
            Assert.Equal(new[] { "9", "6", "1", "16", "1" },
                         new[] { "Major", "Minor", "Micro", "Build" }.Select(v => this["attr/PVAddons/" + v + "Version"]).Concat(new[] { this["attr/PVAddons/Installed"] }));
            Assert.Equal(Environment.MachineName, this["data/host_name"]);
            Assert.NotEmpty(this["data/os_name"]);
            string total = File.ReadAllLines("/proc/meminfo").First(l => l.StartsWith("MemTotal:")).Split(' ').Reverse().Skip(1).First();
            Assert.Equal(total, this["data/meminfo_total"]);
            var root = Enumerable.Range(0, 99).Select(n => "data/volumes/" + n + "/").First(v => this[v + "name"] == "/");
            Assert.Equal(new DriveInfo("/").TotalSize.ToString(), this[root + "size"]);
            Assert.Equal(new[] { "0", "0", "0", "1" },
                         new[] { this["data/xenapp_session_count"], this["data/xd/present"], this["data/reboot_required"], this["data/updated"] });

            Feature.Unadvertise();
            Assert.Null(this["attr/PVAddons"]);
        }

        [Fact]
        public void LaterRefreshesWriteOnlyWhatChanged()
        {
            Advertise(x => new FeatureRebootRequired(x), x => new FeatureXenAppSessionInfo(x), x => new FeatureObrotroInfo(x));
            Assert.False(Feature.RefreshAll(false));

            const string Driver = @"SYSTEM\CurrentControlSet\Services\xenbus_monitor\Request\xenvif";
            Registry.LocalMachine.CreateSubKey(Driver).SetValue("Reboot", 1, RegistryValueKind.DWord);
            Assert.True(Feature.RefreshAll(false));
            Assert.Equal("1", this["data/reboot_required"]);
            Assert.False(Feature.RefreshAll(false));
            Registry.LocalMachine.DeleteSubKeyTree(Driver);
            Assert.True(Feature.RefreshAll(false));
            Assert.Equal("0", this["data/reboot_required"]);

            Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Obrotro\Ica\Session\2");
            Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Obrotro\VirtualDesktopAgent").SetValue("Version", "7.1");
            Assert.True(Feature.RefreshAll(false));
            Assert.Equal(new[] { "1", "1", "7.1" }, new[] { this["data/xenapp_session_count"], this["data/xd/present"], this["data/xd/version"] });
        }

        [Fact]
        public void ResumeSetsTheGuestClockToTheHosts()
        {
            Advertise(x => new FeatureUpdateTime(x));
            Host("clock", "2030-01-02 03:04:05");
            Feature.Advertise();   // what XenService.OnResumed does, then OnResumeAll
            Feature.OnResumeAll();
            Assert.Equal(File.ReadAllText(Path.Combine(Root, ".host-clock")).Trim(), File.ReadAllText(Path.Combine(Root, ".guest-clock")));
        }
    }

    public class RequestFeatureTests : AgentStore
    {
        public RequestFeatureTests()
        {
            Advertise(x => new FeatureSetComputerName(x), x => new FeatureDomainJoin(x), x => new FeatureTerminalServices(x),
                      x => new FeatureTerminalServicesReset(x), x => new FeatureConfigureCrashdumps(x), x => new FeatureSysPrep(x),
                      x => new FeatureBugtool(x), x => new FeatureCheckForUpdates(x), x => new FeatureXSBatchCmd(x));
        }

        /// <summary>Writes the inputs, then action, and returns the state the agent ends with (state is cleared first).</summary>
        string Request(string folder, string action, params string[] inputs)
        {
            Host("rm", folder + "/state");
            for (int i = 0; i < inputs.Length; i += 2)
                Host("write", folder + "/" + inputs[i], inputs[i + 1]);
            Host("write", folder + "/action", action);
            Assert.True(Eventually(() => this[folder + "/action"] == null));
            return this[folder + "/state"];
        }

        string Batch(string script)
        {
            Host("write", "control/batcmd/script", script);
            Host("write", "control/batcmd/state", "READY");
            Assert.True(Eventually(() => this["control/batcmd/state"] == "SUCCESS" || this["control/batcmd/state"] == "FAILURE"));
            return this["control/batcmd/state"];
        }

        [Fact]
        public void EachAdvertIsPresent()
        {
            foreach (var advert in new[] { "setcomputername", "domainjoin", "ts", "ts-reset", "crashdump", "sysprep", "bugtool", "checkforupdates", "xs-batcmd" })
                Assert.Equal("1", this["control/feature-" + advert]);
        }

        [Fact]
        public void ComputerNameAndDomainJoin()
        {
            Assert.Equal("Succeeded", Request("control/setcomputername", "set", "name", "guest-7"));
            Assert.Equal("NoChange", Request("control/setcomputername", "set", "name", "guest-7"));
            Assert.Equal("Failed", Request("control/setcomputername", "set", "name", ""));
            Assert.Equal("Failed", Request("control/setcomputername", "rename", "name", "x"));

            Assert.Equal("Succeeded", Request("control/domainjoin", "join", "domainname", "corp.example", "user", "admin", "password", "secret"));
            Assert.Equal("corp.example", File.ReadAllText(Path.Combine(Root, ".domain")));
            Assert.Null(this["control/domainjoin/password"]);
            Assert.Equal("Failed", Request("control/domainjoin", "join", "domainname", "corp.example", "user", "admin"));
            Assert.Contains("password", this["control/domainjoin/error"]);
        }

        [Fact]
        public void TerminalServicesAndCrashDumps()
        {
            Host("write", "control/ts", "1");
            Assert.True(Eventually(() => this["data/ts"] == "1" && this["control/ts"] == null));
            Assert.Equal(0, Registry.GetValue(FeatureTerminalServices.Key, "fDenyTSConnections", null));
            Host("rm", "data/ts");
            Assert.True(Feature.RefreshAll(false));
            Assert.Equal("1", this["data/ts"]);

            Host("write", "control/crashdump", "kernel");
            Assert.True(Eventually(() => this["data/crashdump"] == "kernel" && this["control/crashdump"] == null));
            Assert.Equal(2, Registry.GetValue(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\CrashControl", "CrashDumpEnabled", null));
            Host("write", "control/crashdump", "bogus");
            Assert.True(Eventually(() => this["data/crashdump_error"] != null));
            Assert.Equal("kernel", this["data/crashdump"]);
        }

        [Fact]
        public void SysprepBugtoolAndCheckForUpdates()
        {
            TrayTests.Set(@"Software\GalviTo\XenTools", "InstallDir", Out);
            Assert.Equal("Succeeded", Request("control/sysprep", "sysprep", "unattend", "/tmp/unattend.xml"));
            Assert.Equal(@"/generalize /oobe /shutdown /quiet /unattend:/tmp/unattend.xml", File.ReadAllLines("/tmp/sysprep.log").Last());

            Assert.Equal("Succeeded", Request("control/bugtool", "run"));
            Assert.EndsWith("Diagnostics/xtbugtool.ps1", this["control/bugtool/output"]);

            foreach (var v in new[] { "MajorVersion:9", "MinorVersion:6", "MicroVersion:1", "BuildVersion:16" })
                TrayTests.Set(@"Software\GalviTo\XenTools", v.Split(':')[0], v.Split(':')[1]);
            File.WriteAllText(Path.Combine(Root, "feed"), "9.7.0.1");
            const string Tray = @"SOFTWARE\GalviTo\XenTools\XenToolsTray";
            TrayTests.Set(Tray, "UpdateFeed", Path.Combine(Root, "feed"));
            Assert.Equal("Succeeded", Request("control/checkforupdates", "check"));
            Assert.Equal("A new version of XenTools 9.7.0.1 is now available for installation.", Registry.LocalMachine.OpenSubKey(Tray).GetValue("AutoUpdateCheck"));
            TrayTests.Set(Tray, "DisableCheckForUpdates", "1");
            Assert.Equal("Failed", Request("control/checkforupdates", "check"));
        }

        [Fact]
        public void BatchCommands()
        {
            Assert.Equal("SUCCESS", Batch("@echo off\r\necho hi\r\n"));
            Assert.Equal(new[] { "hi", "0" }, new[] { this["control/batcmd/stdout"], this["control/batcmd/return"] });
            Assert.Equal("FAILURE", Batch("exit /b 3"));
            Assert.Equal("3", this["control/batcmd/return"]);
            Registry.SetValue(@"HKEY_LOCAL_MACHINE\Software\GalviTo\XenTools", "NoRemoteExecution", 1);
            Assert.Equal("FAILURE", Batch("echo hi"));
            Assert.Contains("NoRemoteExecution", this["control/batcmd/stderr"]);
        }
    }

    public class NetworkFeatureTests : AgentStore
    {
        readonly NetworkInterface nic = NetworkInterface.GetAllNetworkInterfaces().First(n => n.GetPhysicalAddress().ToString().Trim('0') != "" &&
            n.GetIPProperties().UnicastAddresses.Any(a => a.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork));
        string Mac => string.Join(":", Enumerable.Range(0, 6).Select(i => nic.GetPhysicalAddress().ToString().Substring(2 * i, 2)));

        [Fact]
        public void VifAndVfInfo()
        {
            Host("write", "device/vif/0/mac", Mac.ToLowerInvariant());
            Host("write", "device/vif/1/mac", "00:16:3e:00:00:01");
            Host("write", "device/net-sriov-vf/0/mac", Mac);
            Advertise(x => new FeatureVifInfo(x), x => new FeatureSriovInfo(x));
            string v4 = nic.GetIPProperties().UnicastAddresses.First(a => a.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork).Address.ToString();
            Assert.Equal(new[] { nic.Name, v4, "2", null }, new[] { this["attr/vif/0/name"], this["attr/vif/0/ipv4/0"], this["data/num_vif"], this["attr/vif/1"] });
            Assert.Equal(new[] { nic.Name, Mac, v4 }, new[] { this["attr/net-sriov-vf/0/name"], this["attr/net-sriov-vf/0/mac"], this["attr/net-sriov-vf/0/ipv4/0"] });
        }

        [Fact]
        public void StaticIpSettingsGoToNetsh()
        {
            Advertise(x => new FeatureStaticIpVif(x), x => new FeatureStaticIpSriov(x));
            Assert.Equal("1", this["control/feature-static-ip-setting"]);
            const string Vif = "device/vif/0/static-ip-setting/", Vf = "device/net-sriov-vf/0/static-ip-setting/";
            const string log = "/tmp/netsh.log";
            Func<string, string, bool> applied = (setting, enabled) => Eventually(() => this[setting + enabled] == null && this[setting + "error-code"] != null);

            Host("write", Vif + "mac", Mac);
            Host("write", Vif + "address", "10.1.2.3/24");
            Host("write", Vif + "gateway", "10.1.2.1");
            Host("write", Vif + "enabled", "1");
            Assert.True(applied(Vif, "enabled"));
            Assert.Equal("0", this[Vif + "error-code"]);
            Assert.Equal($"interface ipv4 set address name={nic.Name} static 10.1.2.3 255.255.255.0 10.1.2.1", File.ReadAllLines(log).Last());

            Host("write", Vif + "enabled", "0");
            Assert.True(applied(Vif, "enabled"));
            Assert.Equal($"interface ipv4 set address name={nic.Name} dhcp", File.ReadAllLines(log).Last());

            Host("write", Vif + "address6", "fd00::3/64");
            Host("write", Vif + "enabled6", "1");
            Assert.True(applied(Vif, "enabled6"));
            Assert.Equal($"interface ipv6 add address interface={nic.Name} address=fd00::3/64", File.ReadAllLines(log).Last());

            Host("write", Vf + "mac", "00:16:3e:00:00:01");
            Host("write", Vf + "enabled", "1");
            Assert.True(applied(Vf, "enabled"));
            Assert.NotEqual("0", this[Vf + "error-code"]);
            Assert.NotEmpty(this[Vf + "error-msg"]);
        }
    }
}
