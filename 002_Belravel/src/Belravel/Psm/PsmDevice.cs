/*
 * Wraps a native device library for listing devices, connecting to one, building packages and
 * receiving app console output. Each call picks the 64-bit or the 32-bit native binding from
 * IntPtr.Size, and a failing native result becomes a PsmDeviceException that carries its code.
 * ListDevices builds read-only PsmDevice values from the native device records, and Connect on one
 * of them returns a PsmDeviceConnection for that device. The console callback is process-wide: the
 * static SetConsoleCallback sets it once for all devices.
 */
using System;
using System.Text;

namespace Belravel.Psm
{
    public class PsmDevice
    {
        /// <summary>
        /// Holds the last delegate given to SetConsoleCallback, so it stays reachable while the
        /// native library may still call through the pointer made from it.
        /// </summary>
        private static PsmDeviceConsoleCallback m_consoleCallback = null;

        private Guid m_guid;
        private string m_name;
        private bool m_online;
        private PsmDeviceType m_type;

        #region Static
        public static void CreatePackage(string packageFile, string directoryToPackage)
        {
            PsmResult retVal = (IntPtr.Size == 8)
                ? PsmDeviceNative64.CreatePackage(packageFile, directoryToPackage)
                : PsmDeviceNative32.CreatePackage(packageFile, directoryToPackage);

            if (retVal != PsmResult.Ok)
            {
                throw new PsmDeviceException(string.Format("BelravelPsm CreatePackage call failed, error code {0}", retVal));
            }
        }

        public static PsmDevice[] ListDevices()
        {
            int deviceCount;
            // A count above the eight slots is treated as a failure, so at most eight devices are
            // ever returned.
            DeviceInfo[] deviceBuf = new DeviceInfo[8];

            if (IntPtr.Size == 8)
            {
                deviceCount = PsmDeviceNative64.ListDevices(deviceBuf);
            }
            else
            {
                deviceCount = PsmDeviceNative32.ListDevices(deviceBuf);
            }

            // Example: a result of 3 lists the first three slots, while -1 or 9 throws.
            if (deviceCount < 0 || deviceCount > deviceBuf.Length)
            {
                throw new PsmDeviceException("BelravelPsm ListDevices call failed");
            }

            PsmDevice[] dev = new PsmDevice[deviceCount];
            for (int i = 0; i < deviceCount; i++)
            {
                DeviceInfo item = deviceBuf[i];

                String name;
                unsafe
                {
                    // The name is read as an ANSI string from the record's inline Name buffer, up
                    // to its first zero byte; item is a local copy, so the pointer refers to that
                    // copy.
                    name = System.Runtime.InteropServices.Marshal.PtrToStringAnsi((IntPtr)(&item.Name.Data));
                }

                dev[i] = new PsmDevice(item.DeviceId, item.DeviceType, name, (item.Online != 0));
            }

            return dev;
        }

        public static void SetConsoleCallback(PsmDeviceConsoleCallback callback)
        {
            // The field is set before the native call, so it holds the new delegate even if the
            // call fails and throws.
            m_consoleCallback = callback;
            PsmResult retVal = (IntPtr.Size == 8)
                ? PsmDeviceNative64.SetConsoleWrite(callback)
                : PsmDeviceNative32.SetConsoleWrite(callback);

            if (retVal != PsmResult.Ok)
            {
                throw new PsmDeviceException(string.Format("BelravelPsm SetConsoleCallback call failed, error code {0}", retVal));
            }
        }
        #endregion

        #region Instance

        public Guid Guid
        {
            get
            {
                return m_guid;
            }
        }

        public string Name
        {
            get
            {
                return m_name;
            }
        }

        public bool Online
        {
            get
            {
                return m_online;
            }
        }

        public PsmDeviceType Type
        {
            get
            {
                return m_type;
            }
        }

        /// <summary>
        /// Private, so instances come only from ListDevices.
        /// </summary>
        private PsmDevice(Guid guid, PsmDeviceType type, String name, bool online)
        {
            m_guid = guid;
            m_type = type;
            m_name = name;
            m_online = online;
        }

        public PsmDeviceConnection Connect()
        {
            // m_guid is passed by reference to the native Connect.
            int retVal = IntPtr.Size == 8
                ? PsmDeviceNative64.Connect(ref m_guid)
                : PsmDeviceNative32.Connect(ref m_guid);

            if (retVal < 0)
            {
                if (retVal == unchecked((int)0x8001000C) || retVal == (int)PsmResult.VersionHost)
                {
                    System.Text.StringBuilder buf = new System.Text.StringBuilder();
                    if (IntPtr.Size == 8)
                        PsmDeviceNative64.GetErrorString(buf);
                    else
                        PsmDeviceNative32.GetErrorString(buf);
                }

                // Every negative result throws, with the code formatted as a signed decimal
                // number, for example -2147418099 for VersionHost.
                throw new PsmDeviceException(string.Format("BelravelPsm Connect call failed, error code {0}", retVal));
            }

            // A non-negative result is handed, with this device, to the new connection.
            return new PsmDeviceConnection(this, retVal);
        }
        #endregion
    }

    [Serializable]
    public class PsmDeviceException : Exception
    {
        public PsmDeviceException(string message) : base(message) { }
    }
}
