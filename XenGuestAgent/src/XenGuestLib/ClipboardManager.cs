using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using XenTools;

namespace XenGuestLib
{
    /// <summary>
    /// Syncs the clipboard of the console session's user with the host. It starts the helper xendpriv.exe
    /// in that session, as that user, with a one-time secret, and serves it one named pipe; lines on the pipe
    /// are Base64 text (the first one from the helper is the secret). Host to guest: data/set_clipboard, removed
    /// once handed on. Guest to host: data/report_clipboard, written once the host has removed the last one.
    /// </summary>
    public class ClipboardManager
    {
        readonly XenStore xenstore;
        readonly object sync = new object();
        NamedPipeServerStream pipe;
        StreamWriter helper;
        string pending;

        public ClipboardManager(XenStore xenstore)
        {
            this.xenstore = xenstore;
        }

        static bool Disabled
        {
            get { return Tools.Value(XenVersions.BaseRegKey + XenVersions.XenGuestAgentSubKey, XenVersions.DisableClipboardValName) == "1"; }
        }

        public void Run()
        {
            xenstore.Watch("data/set_clipboard", SetClipboard);
            xenstore.Watch("data/report_clipboard", ReportClipboard);
            StartHelper();
        }

        public void HandleSessionChange(SessionChangeReason reason, uint session)
        {
            if ((reason == SessionChangeReason.ConsoleConnect || reason == SessionChangeReason.SessionLogon) &&
                session == Native.WTSGetActiveConsoleSessionId())
                StartHelper();
            else if (reason == SessionChangeReason.ConsoleDisconnect || reason == SessionChangeReason.SessionLogoff)
                Disconnect();
        }

        void Disconnect()
        {
            lock (sync)
            {
                pipe?.Dispose();
                pipe = null;
                helper = null;
            }
        }

        void StartHelper()
        {
            try
            {
                Disconnect();
                uint session = Native.WTSGetActiveConsoleSessionId();
                if (Disabled || session == 0xFFFFFFFF)
                    return;
                string name = "xendpriv-" + Guid.NewGuid().ToString("N"), secret = Guid.NewGuid().ToString("N");
                var server = new NamedPipeServerStream(name, PipeDirection.InOut, 1);
                IntPtr token;
                if (!Native.WTSQueryUserToken(session, out token))
                    throw new System.ComponentModel.Win32Exception();
                try
                {
                    var startup = new Native.STARTUPINFO { cb = Marshal.SizeOf(typeof(Native.STARTUPINFO)), Desktop = @"winsta0\default" };
                    Native.PROCESS_INFORMATION process;
                    string command = "\"" + Path.Combine(Tools.InstallDir, XenVersions.XenDPrivFileName) + "\" " + name + " " + secret;
                    if (!Native.CreateProcessAsUserA(token, null, command, IntPtr.Zero, IntPtr.Zero, false, 0, IntPtr.Zero, null, ref startup, out process))
                        throw new System.ComponentModel.Win32Exception();
                    Native.CloseHandle(process.Process);
                    Native.CloseHandle(process.Thread);
                }
                finally
                {
                    Native.CloseHandle(token);
                }
                lock (sync) pipe = server;
                new Thread(() => Serve(server, secret)) { IsBackground = true, Name = "Clipboard" }.Start();
            }
            catch (Exception e)
            {
                Trace.WriteLine("ClipboardManager: unable to start the helper: " + e.Message);
            }
        }

        void Serve(NamedPipeServerStream server, string secret)
        {
            try
            {
                server.WaitForConnection();
                var reader = new StreamReader(server);
                if (reader.ReadLine() != secret)
                {
                    Trace.WriteLine("ClipboardManager: helper refused, wrong secret");
                    return;
                }
                lock (sync)
                {
                    if (pipe == server)
                        helper = new StreamWriter(server) { AutoFlush = true };
                }
                SetClipboard();
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    if (Disabled)
                        continue;
                    lock (sync) pending = Encoding.UTF8.GetString(Convert.FromBase64String(line));
                    ReportClipboard();
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine("ClipboardManager: " + e.Message);
            }
            finally
            {
                lock (sync)
                {
                    if (pipe == server)
                        helper = null;
                }
                server.Dispose();
            }
        }

        void SetClipboard()
        {
            lock (sync)
            {
                string text = helper != null && !Disabled ? xenstore.Read("data/set_clipboard") : null;
                if (text == null)
                    return;
                helper.WriteLine(Convert.ToBase64String(Encoding.UTF8.GetBytes(text)));
                xenstore.Remove("data/set_clipboard");
            }
        }

        void ReportClipboard()
        {
            lock (sync)
            {
                if (pending == null || xenstore.Read("data/report_clipboard") != null)
                    return;
                xenstore.Write("data/report_clipboard", pending);
                pending = null;
            }
        }
    }
}
