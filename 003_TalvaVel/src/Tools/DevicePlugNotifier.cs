/*
 * Watches for hardware being plugged in or removed and turns the window messages Windows sends
 * about it into .NET events. The constructor registers the given form's window handle for
 * device-interface notifications of every interface class. After that the form must pass each
 * message it receives to ProcessMessage, for example from its WndProc override. ProcessMessage
 * raises DeviceChanged for arrival and removal messages that carry a broadcast header, and
 * NoDataDeviceChanged for device-change messages that carry none.
 */
using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace TalvaVel.Tools
{
    class DevicePlugEventArgs : EventArgs
    {
        public DevicePlugEventArgs(Boolean added)
        {
            this.Added = added;
        }

        public Boolean Added { get; private set; }
    }

    class DevicePlugNotifier
    {
        private const Int32 DBT_DEVTYP_DEVICEINTERFACE = 5;
        private const UInt32 DEVICE_NOTIFY_ALL_INTERFACE_CLASSES = 4;
        private const Int32 WM_DEVICECHANGE = 0x0219;
        private const Int32 DBT_DEVICEARRIVAL = 0x8000;
        private const Int32 DBT_DEVICEREMOVECOMPLETE = 0x8004;

        private Form form;

        [StructLayout(LayoutKind.Sequential)]
        private struct DEV_BROADCAST_HEADER
        {
            public Int32 dbch_size;
            public Int32 dbch_devicetype;
            public Int32 dbch_reserved;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct DEV_BROADCAST_DEVICEINTERFACE
        {
            public Int32 dbch_size;
            public Int32 dbch_devicetype;
            private Int32 dbch_reserved;
            public Guid dbcc_classguid;
            /// <summary>
            /// A one-char slot standing for the variable-length device name that Windows appends
            /// after the GUID.
            /// </summary>
            public Char dbcc_name;

            public DEV_BROADCAST_DEVICEINTERFACE(Guid classGuid)
            {
                // Windows reads dbch_size to know how large the filter is, so it holds the
                // marshalled size of this whole struct, name slot included.
                dbch_size = Marshal.SizeOf(typeof(DEV_BROADCAST_DEVICEINTERFACE));
                dbch_devicetype = DBT_DEVTYP_DEVICEINTERFACE;
                dbch_reserved = 0;
                dbcc_classguid = classGuid;
                dbcc_name = (char)0;
            }
        }

        public DevicePlugNotifier(Form form)
        {
            this.form = form;

            // With DEVICE_NOTIFY_ALL_INTERFACE_CLASSES the class GUID in the filter is not used to
            // narrow the classes, so Guid.Empty only fills the slot.
            DEV_BROADCAST_DEVICEINTERFACE dbdi
                = new DEV_BROADCAST_DEVICEINTERFACE(Guid.Empty);

            // dbdi is a stack local, so its address stays fixed for the call; taking that address
            // needs an unsafe block.
            unsafe
            {
                NativeMethods.RegisterDeviceNotificationW(form.Handle,
                    (IntPtr)(&dbdi),
                    DEVICE_NOTIFY_ALL_INTERFACE_CLASSES);
            }
        }

        public event EventHandler<DevicePlugEventArgs> DeviceChanged;
        public event EventHandler NoDataDeviceChanged;

        /// <summary>
        /// Raises the events from a WM_DEVICECHANGE message that the form received
        /// </summary>
        public void ProcessMessage(ref Message m)
        {
            if (m.Msg != WM_DEVICECHANGE)
                return;

            if (m.LParam == IntPtr.Zero) // e.g. DBT_DEVNODES_CHANGED: no broadcast header
            {
                if (NoDataDeviceChanged != null)
                    NoDataDeviceChanged(this, EventArgs.Empty);
                return;
            }

            // Only the common header is marshalled first. Its dbch_size is checked below, so a
            // header reporting fewer bytes than three Int32 fields raises nothing.
            DEV_BROADCAST_HEADER header = (DEV_BROADCAST_HEADER)Marshal.PtrToStructure(m.LParam, typeof(DEV_BROADCAST_HEADER));
            int evt = m.WParam.ToInt32();
            // Only DBT_DEVICEARRIVAL and DBT_DEVICEREMOVECOMPLETE raise DeviceChanged; other codes
            // that carry a header are dropped. Added is true for arrival and false for removal.
            if (header.dbch_size >= Marshal.SizeOf(typeof(DEV_BROADCAST_HEADER))
                && (evt == DBT_DEVICEARRIVAL || evt == DBT_DEVICEREMOVECOMPLETE) && DeviceChanged != null)
                DeviceChanged(this, new DevicePlugEventArgs(evt == DBT_DEVICEARRIVAL));
        }
    }
}
