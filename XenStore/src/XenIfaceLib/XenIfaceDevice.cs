using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace XenIfaceLib
{
    public class XenIfaceDeviceList : DeviceList
    {
        public static readonly Guid InterfaceGuid = new Guid("b2cfb085-aa5e-47e1-8bf7-9793f3154565");

        public XenIfaceDeviceList() : base(InterfaceGuid)
        {
        }

        protected override Device CreateDevice(string path)
        {
            return new XenIfaceDevice(path);
        }
    }

    /// <summary>
    /// The XenIface device: xenstore, suspend notification, the host's clock and the device's log, each an
    /// IOCTL of the driver. Strings are 8-bit and NUL-terminated; a payload is at most 4096 bytes. A failed
    /// call throws Win32Exception, with NativeErrorCode 2 for a missing node.
    /// </summary>
    public class XenIfaceDevice : Device
    {
        public const int MaxPayload = 4096;

        public XenIfaceDevice(string path) : base(path)
        {
        }

        int Ioctl(uint function, byte[] input, byte[] output)
        {
            int returned;
            if (!Native.DeviceIoControl(Handle, (0x22u << 16) | (function << 2), input, input?.Length ?? 0,
                                        output, output?.Length ?? 0, out returned, IntPtr.Zero))
                throw new Win32Exception(Marshal.GetLastWin32Error());
            return returned;
        }

        static byte[] Strings(params string[] values)
        {
            return values.SelectMany(v => Encoding.Default.GetBytes(v).Concat(new byte[] { 0 })).ToArray();
        }

        static byte[] Pointer(IntPtr value)
        {
            return IntPtr.Size == 8 ? BitConverter.GetBytes(value.ToInt64()) : BitConverter.GetBytes(value.ToInt32());
        }

        static IntPtr Pointer(byte[] value)
        {
            return IntPtr.Size == 8 ? new IntPtr(BitConverter.ToInt64(value, 0)) : new IntPtr(BitConverter.ToInt32(value, 0));
        }

        public string Read(string name)
        {
            byte[] output = new byte[MaxPayload + 1];
            int length = Ioctl(0x800, Strings(name), output);
            return Encoding.Default.GetString(output, 0, Math.Max(length - 1, 0));
        }

        public void Write(string name, string value)
        {
            Ioctl(0x801, Strings(name, value), null);
        }

        public void Remove(string name)
        {
            Ioctl(0x803, Strings(name), null);
        }

        public string[] List(string name)
        {
            byte[] output = new byte[MaxPayload + 1];
            int length = Ioctl(0x802, Strings(name), output);
            return Encoding.Default.GetString(output, 0, Math.Max(length - 1, 0))
                           .Split(new[] { '\0' }, StringSplitOptions.RemoveEmptyEntries);
        }

        public void Log(string message)
        {
            Ioctl(0x84F, Strings(message), null);
        }

        /// <summary>
        /// Sets the event once now and again whenever the node or anything below it changes; returns the
        /// context that RemoveWatch takes.
        /// </summary>
        public IntPtr AddWatch(string name, IntPtr waitEvent)
        {
            byte[] path = Strings(name);
            IntPtr buffer = Marshal.AllocHGlobal(path.Length);
            try
            {
                Marshal.Copy(path, 0, buffer, path.Length);
                // { char* Path; ULONG PathLength; HANDLE Event }, the handle aligned to a pointer.
                byte[] input = Pointer(buffer).Concat(BitConverter.GetBytes(path.Length))
                                              .Concat(new byte[IntPtr.Size - 4]).Concat(Pointer(waitEvent)).ToArray();
                byte[] output = new byte[IntPtr.Size];
                Ioctl(0x805, input, output);
                return Pointer(output);
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }

        public void RemoveWatch(IntPtr context)
        {
            Ioctl(0x806, Pointer(context), null);
        }

        /// <summary>
        /// Sets the event after each resume; returns the context that SuspendDeregister takes.
        /// </summary>
        public IntPtr SuspendRegister(IntPtr waitEvent)
        {
            byte[] output = new byte[IntPtr.Size];
            Ioctl(0x831, Pointer(waitEvent), output);
            return Pointer(output);
        }

        public void SuspendDeregister(IntPtr context)
        {
            Ioctl(0x832, Pointer(context), null);
        }

        /// <summary>
        /// The host's wall clock from the shared info page, as UTC.
        /// </summary>
        public DateTime GetTime()
        {
            byte[] output = new byte[12];
            Ioctl(0x840, null, output);
            DateTime time = DateTime.FromFileTimeUtc(BitConverter.ToInt64(output, 0));
            return output[8] != 0 ? DateTime.SpecifyKind(time, DateTimeKind.Local).ToUniversalTime() : time;
        }
    }
}
