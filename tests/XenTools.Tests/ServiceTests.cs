using System.Reflection;
using System.ServiceProcess;
using Microsoft.Win32;
using Xunit;

namespace XenTools.Tests
{
    public class ServiceTests : Store
    {
        static void Call(ServiceBase service, string name, params object[] args) =>
            typeof(ServiceBase).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(service, args);

        [Fact]
        public void StartAnswerDeviceRemovalAndStop()
        {
            var service = (ServiceBase)System.Activator.CreateInstance(Assembly.Load("XenGuestAgent").GetType("XenGuestAgent.XenService"), true);
            Call(service, "OnStart", (object)new string[0]);
            Assert.Equal(new[] { "1", "1", "9" }, new[] { this["control/feature-ts"], this["data/updated"], this["attr/PVAddons/MajorVersion"] });

            Host("write", "control/ping", "1");
            Assert.True(Eventually(() => this["control/ping"] == null));

            Host("device-remove");
            Assert.True(Eventually(() => this["control/feature-ts"] == null && this["attr/PVAddons"] == null));

            Call(service, "OnStop");
            Assert.DoesNotContain("xendpriv.exe", (string)Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Obrotro\wfshell\TWI").GetValue("LogoffCheckSysModules"));
        }
    }
}
