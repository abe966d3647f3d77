using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using XenIfaceLib;

namespace XenGuestLib
{
    /// <summary>
    /// A ServiceBase whose own control handler (RegisterServiceCtrlHandlerEx, registered in OnStart) also
    /// delivers device events, session changes and power events; stop and shutdown still reach ServiceBase.
    /// </summary>
    public class ServiceBaseEx : ServiceBase
    {
        const int SERVICE_CONTROL_STOP = 1, SERVICE_CONTROL_SHUTDOWN = 5, SERVICE_CONTROL_DEVICEEVENT = 11;
        const int SERVICE_CONTROL_POWEREVENT = 13, SERVICE_CONTROL_SESSIONCHANGE = 14;

        delegate int HandlerEx(int control, int eventType, IntPtr eventData, IntPtr context);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Ansi)]
        static extern IntPtr RegisterServiceCtrlHandlerExA(string serviceName, HandlerEx handler, IntPtr context);

        /// <summary>Rooted for the process's life: a control handler cannot be unregistered.</summary>
        static HandlerEx handler;
        IntPtr serviceHandle;

        /// <summary>Start and stop hint, in milliseconds, reported to the service control manager.</summary>
        public int WaitHint { get; set; }

        /// <summary>The status handle of the control handler, which device notifications are sent to.</summary>
        public new IntPtr ServiceHandle
        {
            get { return serviceHandle; }
        }

        void ReportWaitHint()
        {
            try
            {
                RequestAdditionalTime(WaitHint);
            }
            catch (NotImplementedException)
            {
                // Mono's service host has no service control manager to tell.
            }
        }

        protected override void OnStart(string[] args)
        {
            ReportWaitHint();
            handler = Control;
            serviceHandle = RegisterServiceCtrlHandlerExA(ServiceName, handler, IntPtr.Zero);
            if (serviceHandle == IntPtr.Zero)
                throw new Win32Exception(Marshal.GetLastWin32Error());
        }

        protected override void OnStop()
        {
            ReportWaitHint();
        }

        protected virtual void OnDeviceEvent(int eventType, DeviceEventArgs args)
        {
        }

        protected virtual void OnSessionChange(SessionChangeReason reason, int session)
        {
        }

        int Control(int control, int eventType, IntPtr eventData, IntPtr context)
        {
            switch (control)
            {
                case SERVICE_CONTROL_STOP:
                    Stop();
                    break;
                case SERVICE_CONTROL_SHUTDOWN:
                    OnShutdown();
                    break;
                case SERVICE_CONTROL_DEVICEEVENT:
                    OnDeviceEvent(eventType, new DeviceEventArgs(eventData));
                    break;
                case SERVICE_CONTROL_POWEREVENT:
                    OnPowerEvent((PowerBroadcastStatus)eventType);
                    break;
                case SERVICE_CONTROL_SESSIONCHANGE:
                    // WTSSESSION_NOTIFICATION { DWORD cbSize; DWORD dwSessionId; }
                    OnSessionChange((SessionChangeReason)eventType, Marshal.ReadInt32(eventData, 4));
                    break;
            }
            return 0;
        }
    }
}
