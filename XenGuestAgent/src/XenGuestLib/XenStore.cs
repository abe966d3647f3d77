using System;
using System.ComponentModel;
using System.Threading;
using XenIfaceLib;

namespace XenGuestLib
{
    /// <summary>
    /// The agent's view of xenstore through the bound device (none while Device is null: reads give null,
    /// writes do nothing). Its thread runs the features' watches and the device's resume notification.
    /// </summary>
    public class XenStore
    {
        const int ERROR_FILE_NOT_FOUND = 2;

        readonly XenIfaceWatchList watches = new XenIfaceWatchList(-1);
        Thread thread;
        volatile XenIfaceDevice device;
        volatile bool changed;

        public event EventHandler Resumed;

        public XenStore()
        {
            watches.Add(new ResumeWatch((sender, args) => Resumed?.Invoke(this, EventArgs.Empty)));
        }

        public XenIfaceDevice Device
        {
            get { return device; }
            set { device = value; watches.Device = value; }
        }

        public void StartThread()
        {
            thread = new Thread(watches.WatchThread) { IsBackground = true, Name = "XenStore" };
            thread.Start();
        }

        public void StopThread()
        {
            watches.Stop();
            thread?.Join();
            thread = null;
        }

        /// <summary>The node's value, or null when it or the device is absent.</summary>
        public string Read(string name)
        {
            try
            {
                return device?.Read(name);
            }
            catch (Win32Exception e) when (e.NativeErrorCode == ERROR_FILE_NOT_FOUND)
            {
                return null;
            }
        }

        public void Write(string name, string value)
        {
            XenIfaceDevice current = device;
            if (current == null)
                return;
            if (value.Length > XenIfaceDevice.MaxPayload)
                value = value.Substring(0, XenIfaceDevice.MaxPayload);
            current.Write(name, value);
            changed = true;
        }

        public void Remove(string name)
        {
            try
            {
                device?.Remove(name);
                changed = true;
            }
            catch (Win32Exception e) when (e.NativeErrorCode == ERROR_FILE_NOT_FOUND)
            {
            }
        }

        /// <summary>The names of the node's children; none when it is absent.</summary>
        public string[] List(string name)
        {
            try
            {
                return device?.List(name) ?? new string[0];
            }
            catch (Win32Exception e) when (e.NativeErrorCode == ERROR_FILE_NOT_FOUND)
            {
                return new string[0];
            }
        }

        /// <summary>Calls the handler once now and whenever the node or anything below it changes.</summary>
        public XenIfaceWatch Watch(string name, Action handler)
        {
            var watch = new XenIfaceWatch(name, (sender, args) => handler());
            watches.Add(watch);
            return watch;
        }

        public void Unwatch(XenIfaceWatch watch)
        {
            watches.Remove(watch);
        }

        /// <summary>
        /// Tells the toolstack that the guest's data changed: writes data/updated when forced, or when
        /// anything was written or removed since the last kick.
        /// </summary>
        public void Kick(bool force)
        {
            if (force || changed)
                Write("data/updated", "1");
            changed = false;
        }

        /// <summary>The device's suspend registration, whose event is set after each resume.</summary>
        class ResumeWatch : XenIfaceWatch
        {
            public ResumeWatch(EventHandler<XenIfaceWatchEventArgs> handler) : base("suspend", handler)
            {
            }

            protected override IntPtr Register(XenIfaceDevice device, IntPtr waitEvent)
            {
                return device.SuspendRegister(waitEvent);
            }

            protected override void Deregister(XenIfaceDevice device, IntPtr context)
            {
                device.SuspendDeregister(context);
            }
        }
    }
}
