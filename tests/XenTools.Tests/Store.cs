using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Reflection;
using XenIfaceLib;

namespace XenTools.Tests
{
    /// <summary>
    /// A fresh store of the XenIface stand-in for each test, and the device on it as XenIfaceDeviceList finds it.
    /// </summary>
    public class Store : IDisposable
    {
        public readonly string Root = Path.Combine(Path.GetTempPath(), "xenstore-" + Guid.NewGuid().ToString("N"));
        public readonly XenIfaceDeviceList Devices = new XenIfaceDeviceList { OpenDevice = true };

        public Store(bool create = true)
        {
            if (create)
                Directory.CreateDirectory(Root);
            Environment.SetEnvironmentVariable("XENIFACE_STORE", Root);
        }

        public XenIfaceDevice Device
        {
            get
            {
                if (Devices.First == null)
                    Devices.Enumerate();
                return (XenIfaceDevice)Devices.First;
            }
        }

        /// <summary>The value of a node, or null when it is absent.</summary>
        public string this[string name]
        {
            get
            {
                string file = Path.Combine(Root, "local/domain/1", name, ".value");
                return Directory.Exists(Path.GetDirectoryName(file)) ? (File.Exists(file) ? File.ReadAllText(file) : "") : null;
            }
        }

        /// <summary>Runs XenStore.exe's Main with the arguments and returns its exit code and what it printed.</summary>
        public static (int, string) XenStoreTool(params string[] args)
        {
            var main = Assembly.LoadFrom(Path.Combine(Out, "XenStore.exe")).GetType("XenStore.Program")
                               .GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic);
            var output = new StringWriter();
            var console = Console.Out;
            Console.SetOut(output);
            try
            {
                int code = (int)main.Invoke(null, new object[] { args });
                return (code, output.ToString().Replace("\r", ""));
            }
            catch (TargetInvocationException e)
            {
                throw e.InnerException;
            }
            finally
            {
                Console.SetOut(console);
            }
        }

        /// <summary>Runs the host's stand-in command, stubs/host, on this store.</summary>
        public void Host(params string[] args)
        {
            var start = new ProcessStartInfo("sh", "\"" + Path.Combine(Out, "../stubs/host") + "\" \"" + string.Join("\" \"", args) + "\"")
                        { UseShellExecute = false };
            using (var host = Process.Start(start))
                host.WaitForExit();
        }

        /// <summary>Waits up to ten seconds for the condition.</summary>
        public static bool Eventually(Func<bool> condition)
        {
            for (int i = 0; i < 100 && !condition(); i++)
                Thread.Sleep(100);
            return condition();
        }

        public static readonly string Out = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../out"));

        public virtual void Dispose()
        {
            Devices.Dispose();
            if (Directory.Exists(Root))
                Directory.Delete(Root, true);
        }
    }
}
