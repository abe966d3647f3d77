using System;
using System.IO;
using System.Reflection;
using System.ServiceProcess;
using Microsoft.Win32;
using Xunit;

namespace XenTools.Tests
{
    public class ServiceTests : Store
    {
        /// <summary>
        /// OnStart and OnStop are protected; invoking the base declaration still runs the service's
        /// override.
        /// </summary>
        static void Call(ServiceBase service, string name, params object[] args) =>
            typeof(ServiceBase).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(service, args);

        [Theory]
        [InlineData(false)]
        [InlineData(true)]   // a file stands where the log folder goes, so the service starts without its log listener
        public void StartAnswerDeviceRemovalAndStop(bool logFolderBlocked)
        {
            // The folder is created under CommonApplicationData so the blocked case has a
            // directory to move aside.
            string logs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "GalviTo", "XenGuestAgent");
            Directory.CreateDirectory(logs);
            if (logFolderBlocked)
            {
                // A file at the folder's path keeps the service from opening its log folder during
                // construction.
                Directory.Move(logs, logs + ".aside");
                File.Create(logs).Dispose();
            }
            ServiceBase service;
            try { service = (ServiceBase)Activator.CreateInstance(Assembly.Load("XenGuestAgent").GetType("XenGuestAgent.XenService"), true); }
            finally
            {
                // Restored in finally, so the folder is back even when construction throws and
                // later tests find it.
                if (logFolderBlocked)
                {
                    File.Delete(logs);
                    Directory.Move(logs + ".aside", logs);
                }
            }
            // The cast makes the empty array a single argument; passed uncast it would fill params
            // itself, and OnStart would get no arguments.
            Call(service, "OnStart", (object)new string[0]);
            Assert.Equal(new[] { "1", "1", "9" }, new[] { this["control/feature-ts"], this["data/updated"], this["attr/PVAddons/MajorVersion"] });

            Host("write", "control/ping", "1");
            // The service is expected to answer the host's ping by clearing the node.
            Assert.True(Eventually(() => this["control/ping"] == null));

            Host("device-remove");
            Assert.True(Eventually(() => this["control/feature-ts"] == null && this["attr/PVAddons"] == null));

            Call(service, "OnStop");
            Assert.DoesNotContain("xendpriv.exe", (string)Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Obrotro\wfshell\TWI").GetValue("LogoffCheckSysModules"));
        }
    }
}
