using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace XenIfaceLib
{
    public class XenIfaceWatchEventArgs : EventArgs
    {
        public XenIfaceDevice Device { get; }
        public string Name { get; }

        public XenIfaceWatchEventArgs(XenIfaceDevice device, string name)
        {
            Device = device;
            Name = name;
        }
    }

    /// <summary>
    /// A watch on a node and everything below it. Start registers its event with a device; the handler
    /// runs on the watch list's thread each time the event is set.
    /// </summary>
    public class XenIfaceWatch
    {
        public string Name { get; }
        public EventHandler<XenIfaceWatchEventArgs> Handler { get; }
        internal readonly AutoResetEvent Event = new AutoResetEvent(false);
        internal XenIfaceDevice Device { get; private set; }
        IntPtr context;

        public XenIfaceWatch(string name, EventHandler<XenIfaceWatchEventArgs> handler)
        {
            Name = name;
            Handler = handler;
        }

        protected virtual IntPtr Register(XenIfaceDevice device, IntPtr waitEvent)
        {
            return device.AddWatch(Name, waitEvent);
        }

        protected virtual void Deregister(XenIfaceDevice device, IntPtr context)
        {
            device.RemoveWatch(context);
        }

        internal void Start(XenIfaceDevice device)
        {
            Device = device;
            context = Register(device, Event.SafeWaitHandle.DangerousGetHandle());
        }

        internal void Stop()
        {
            XenIfaceDevice device = Device;
            Device = null;
            try
            {
                if (device != null)
                    Deregister(device, context);
            }
            catch (Exception e)
            {
                Trace.WriteLine("XenIfaceWatch.Stop(" + Name + "): " + e.Message);
            }
        }
    }

    /// <summary>
    /// Watches, registered with Device while WatchThread runs; the device and the watches may change
    /// while it runs. Timeout is in ms (-1 waits forever); with StopOnTimeout, WatchThread returns after
    /// that long without an event.
    /// </summary>
    public class XenIfaceWatchList : IDisposable
    {
        readonly List<XenIfaceWatch> watches = new List<XenIfaceWatch>();
        readonly ManualResetEvent stop = new ManualResetEvent(false);
        readonly AutoResetEvent changed = new AutoResetEvent(false);
        XenIfaceDevice device;

        public int Timeout { get; set; }
        public bool StopOnTimeout { get; set; }

        public XenIfaceWatchList(int timeout)
        {
            Timeout = timeout;
        }

        public int Count
        {
            get { lock (watches) return watches.Count; }
        }

        public XenIfaceDevice Device
        {
            get { return device; }
            set { device = value; changed.Set(); }
        }

        public void Add(XenIfaceWatch watch)
        {
            lock (watches) watches.Add(watch);
            changed.Set();
        }

        public void Remove(XenIfaceWatch watch)
        {
            lock (watches) watches.Remove(watch);
            changed.Set();
        }

        public void WatchThread()
        {
            var started = new List<XenIfaceWatch>();
            stop.Reset();
            while (true)
            {
                XenIfaceDevice current = device;
                XenIfaceWatch[] wanted;
                lock (watches) wanted = watches.ToArray();
                foreach (var watch in started.Where(w => !wanted.Contains(w) || w.Device != current).ToList())
                {
                    watch.Stop();
                    started.Remove(watch);
                }
                foreach (var watch in wanted.Where(w => current != null && !started.Contains(w)))
                {
                    try
                    {
                        watch.Start(current);
                        started.Add(watch);
                    }
                    catch (Exception e)
                    {
                        Trace.WriteLine("XenIfaceWatch.Start(" + watch.Name + "): " + e.Message);
                    }
                }

                int index = WaitHandle.WaitAny(new WaitHandle[] { stop, changed }.Concat(started.Select(w => w.Event)).ToArray(), Timeout);
                if (index == WaitHandle.WaitTimeout ? StopOnTimeout : index == 0)
                    break;
                if (index < 2 || index == WaitHandle.WaitTimeout)
                    continue;
                XenIfaceWatch fired = started[index - 2];
                try
                {
                    fired.Handler(this, new XenIfaceWatchEventArgs(fired.Device, fired.Name));
                }
                catch (Exception e)
                {
                    Trace.WriteLine("XenIfaceWatch(" + fired.Name + "): " + e.Message);
                }
            }
            started.ForEach(w => w.Stop());
        }

        public void Stop()
        {
            stop.Set();
        }

        public void Dispose()
        {
            Stop();
        }
    }
}
