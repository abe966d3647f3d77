using System;
using Microsoft.Win32;
using Xunit;
using XenGuestLib;

namespace XenTools.Tests
{
    /// <summary>The agent's classes joined as XenService joins them: a listed device bound to XenStore, features added and advertised.</summary>
    public class AgentStore : Store
    {
        protected readonly XenGuestLib.XenStore xenstore = new XenGuestLib.XenStore();

        public AgentStore()
        {
            xenstore.StartThread();
            xenstore.Device = Device;
        }

        protected void Advertise(params Func<XenGuestLib.XenStore, Feature>[] features)
        {
            foreach (var feature in features)
                Feature.Add(feature(xenstore));
            Feature.Advertise();
        }

        public override void Dispose()
        {
            Feature.CleanupAll();
            xenstore.StopThread();
            Registry.LocalMachine.DeleteSubKeyTree(@"Software\GalviTo", false);
            Registry.LocalMachine.DeleteSubKeyTree(@"SYSTEM", false);
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Obrotro", false);
            base.Dispose();
        }
    }

    public class AgentCoreTests : AgentStore
    {
        public AgentCoreTests()
        {
            Advertise(x => new FeaturePing(x), x => new FeatureGC(x));
        }

        [Fact]
        public void PingAndGarbageCollectAreAnsweredWhileAdvertised()
        {
            Host("write", "control/ping", "1");
            Host("write", "control/garbagecollect", "1");
            Assert.True(Eventually(() => this["control/ping"] == null && this["control/garbagecollect"] == null));

            Feature.Unadvertise();
            Host("write", "control/ping", "1");
            Assert.False(Eventually(() => this["control/ping"] == null));
        }

        [Fact]
        public void KickWritesUpdatedWhenForcedOrChanged()
        {
            Assert.Equal("1", this["data/updated"]);
            Host("rm", "data/updated");
            Assert.False(Feature.RefreshAll(false));
            xenstore.Kick(false);
            Assert.Null(this["data/updated"]);
            xenstore.Write("data/x", "1");
            xenstore.Kick(false);
            Assert.Equal("1", this["data/updated"]);
        }

        [Fact]
        public void ResumeRaisesResumed()
        {
            bool resumed = false;
            xenstore.Resumed += (sender, args) => resumed = true;
            Host("resume");
            Assert.True(Eventually(() => resumed));
        }

        [Fact]
        public void LogoffCheckSysModulesGetsTheHelperOnceAndLosesItAgain()
        {
            const string Twi = @"SYSTEM\CurrentControlSet\Control\Obrotro\wfshell\TWI";
            Registry.LocalMachine.CreateSubKey(Twi).SetValue("LogoffCheckSysModules", "a.exe,b.exe");
            AdditionalSettings.Add();
            AdditionalSettings.Add();
            Assert.Equal("a.exe,b.exe,xendpriv.exe", Registry.LocalMachine.OpenSubKey(Twi).GetValue("LogoffCheckSysModules"));
            AdditionalSettings.Remove();
            Assert.Equal("a.exe,b.exe", Registry.LocalMachine.OpenSubKey(Twi).GetValue("LogoffCheckSysModules"));
        }
    }
}
