using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using Xunit;
using XenGuestLib;

namespace XenTools.Tests
{
    /// <summary>The clipboard manager on a bound store, with the helper started on this Xvfb display.</summary>
    public class ClipboardTests : AgentStore
    {
        readonly ClipboardManager clipboard;

        public ClipboardTests()
        {
            TrayTests.Set(@"Software\GalviTo\XenTools", "InstallDir", Out);
            clipboard = new ClipboardManager(xenstore);
            clipboard.Run();
        }

        public override void Dispose()
        {
            clipboard.HandleSessionChange(SessionChangeReason.SessionLogoff, 1);
            base.Dispose();
        }

        static bool HelperRunning => Xclip("pgrep", "-f xendpriv.exe") != "";

        static string Xclip(string file = "xclip", string arguments = "-o -selection clipboard", string input = null)
        {
            var start = new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = input == null, RedirectStandardInput = input != null };
            using (var process = Process.Start(start))
            {
                if (input != null)
                {
                    process.StandardInput.Write(input);
                    process.StandardInput.Close();
                }
                string output = input == null ? process.StandardOutput.ReadToEnd() : "";
                process.WaitForExit();
                return output;
            }
        }

        void LogOn(bool helper = true)
        {
            File.WriteAllText(Path.Combine(Root, ".console"), "1");   // the console session, as "host logon 1" sets it
            clipboard.HandleSessionChange(SessionChangeReason.SessionLogon, 1);
            Assert.Equal(helper, Eventually(() => HelperRunning));
        }

        [Fact]
        public void HostToGuest()
        {
            LogOn();
            Host("write", "data/set_clipboard", "hello");
            Assert.True(Eventually(() => this["data/set_clipboard"] == null));
            Assert.True(Eventually(() => Xclip() == "hello"));
        }

        [Fact]
        public void GuestToHostOnceTheHostTookTheLast()
        {
            LogOn();
            Thread.Sleep(1000);
            Xclip(arguments: "-selection clipboard", input: "copied");
            Assert.True(Eventually(() => this["data/report_clipboard"] == "copied"));
            Xclip(arguments: "-selection clipboard", input: "copied again");
            Thread.Sleep(1500);
            Assert.Equal("copied", this["data/report_clipboard"]);
            Host("rm", "data/report_clipboard");
            Assert.True(Eventually(() => this["data/report_clipboard"] == "copied again"));

            clipboard.HandleSessionChange(SessionChangeReason.SessionLogoff, 1);
            Assert.True(Eventually(() => !HelperRunning));
        }

        [Fact]
        public void DisabledSyncAndAWrongSecret()
        {
            TrayTests.Set(@"Software\GalviTo\XenTools\XenGuestAgent", "DisableClipboardSync", "1");
            LogOn(helper: false);
            Host("write", "data/set_clipboard", "hello");
            Assert.False(Eventually(() => this["data/set_clipboard"] == null));

            Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree(@"Software\GalviTo");
            using (var server = new NamedPipeServerStream("xendpriv-test", PipeDirection.InOut, 1))
            using (var client = new NamedPipeClientStream(".", "xendpriv-test", PipeDirection.InOut))
            {
                var serve = typeof(ClipboardManager).GetMethod("Serve", BindingFlags.NonPublic | BindingFlags.Instance);
                var thread = new Thread(() => serve.Invoke(clipboard, new object[] { server, "right" }));
                thread.Start();
                client.Connect(5000);
                new StreamWriter(client) { AutoFlush = true }.WriteLine("wrong");
                Assert.Null(new StreamReader(client).ReadLine());
                Assert.True(thread.Join(5000));
            }
            Assert.NotNull(this["data/set_clipboard"]);
        }
    }
}
