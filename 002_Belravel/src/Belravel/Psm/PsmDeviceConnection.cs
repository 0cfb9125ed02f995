/*
 * Wraps an open native device session identified by an integer handle. It forwards install,
 * uninstall, kill and launch requests to the 32-bit or 64-bit native binding, chosen by the
 * process pointer size. A negative handle marks the connection as closed. Disconnect and Dispose
 * both set the handle to -1 before calling the native disconnect, and the app operations throw
 * ObjectDisposedException once it is negative. A native result other than Ok becomes a
 * PsmDeviceException whose message carries the parent device's Guid and the result code.
 */
using System;
using System.Text;

namespace Belravel.Psm
{
    public class PsmDeviceConnection : IDisposable
    {
        private PsmDevice parent;
        /// <summary>
        /// Native session handle: zero or above means open, -1 means closed, which is what IsValid
        /// reports.
        /// </summary>
        private int handle;

        internal PsmDeviceConnection(PsmDevice parent, int handle)
        {
            this.handle = handle;
            this.parent = parent;
        }

        public void Disconnect()
        {
            // The handle is copied and cleared before the native call, so the connection reads as
            // closed even when the call fails and throws.
            int handle = this.handle;
            this.handle = -1;

            // IntPtr.Size is 8 in a 64-bit process, which selects the 64-bit native binding;
            // otherwise the 32-bit one is used.
            PsmResult retVal = IntPtr.Size == 8
                ? PsmDeviceNative64.Disconnect(handle)
                : PsmDeviceNative32.Disconnect(handle);

            if (retVal != PsmResult.Ok)
            {
                throw new PsmDeviceException(string.Format("BelravelPsm Disconnect {0} call failed, error code {1}", this.parent.Guid, retVal));
            }
        }

        public void Dispose()
        {
            // Dispose acts only on an open handle and ignores the native result, so a second
            // Dispose does nothing and does not throw.
            int handle = this.handle;
            if (this.handle >= 0)
            {
                this.handle = -1;

                if (IntPtr.Size == 8)
                    PsmDeviceNative64.Disconnect(handle);
                else
                    PsmDeviceNative32.Disconnect(handle);
            }
        }

        public void InstallApp(string packageFile, string appId)
        {
            if (this.handle < 0)
                throw new ObjectDisposedException("PsmDeviceConnection");

            PsmResult retVal = (IntPtr.Size == 8)
                ? PsmDeviceNative64.Install(this.handle, packageFile, appId)
                : PsmDeviceNative32.Install(this.handle, packageFile, appId);

            switch (retVal)
            {
                // For this result code the native layer's error text is fetched, cut to the
                // returned length and added to the exception message.
                case PsmResult.VersionHost:
                        int length = 0;
                        StringBuilder buf = new StringBuilder();
                            if (IntPtr.Size == 8)
                                length = PsmDeviceNative64.GetErrorString(buf);
                            else
                                length = PsmDeviceNative32.GetErrorString(buf);
                        
                        string errorText = buf.ToString().Substring(0, length);

                        throw new PsmDeviceException(string.Format("BelravelPsm Install {0} call failed, error code {1}: {2}", this.parent.Guid, retVal, errorText));
                case PsmResult.Ok:
                    return;
                default:
                    throw new PsmDeviceException(string.Format("BelravelPsm Install {0} call failed, error code {1}", this.parent.Guid, retVal));
            }
        }
        public void UninstallApp(string appId)
        {
            if (this.handle < 0)
                throw new ObjectDisposedException("PsmDeviceConnection");

            PsmResult retVal = (IntPtr.Size == 8)
                ? PsmDeviceNative64.Uninstall(this.handle, appId)
                : PsmDeviceNative32.Uninstall(this.handle, appId);

            if (retVal != PsmResult.Ok)
            {
                throw new PsmDeviceException(string.Format("BelravelPsm Uninstall {0} call failed, error code {1}", this.parent.Guid, retVal));
            }
        }
        public void KillRunningApps()
        {
            if (this.handle < 0)
                throw new ObjectDisposedException("PsmDeviceConnection");

            PsmResult retVal = (IntPtr.Size == 8)
                ? PsmDeviceNative64.Kill(this.handle)
                : PsmDeviceNative32.Kill(this.handle);
            
            if (retVal != PsmResult.Ok)
            {
                throw new PsmDeviceException(string.Format("BelravelPsm KillRunningApps {0} call failed, error code {1}", this.parent.Guid, retVal));
            }
        }

        /// <summary>
        /// A null arg is passed to the native launch as an empty string.
        /// </summary>
        public void LaunchApp(string appId, bool debug, bool profile, bool keepnet, string arg)
        {
            if (this.handle < 0)
                throw new ObjectDisposedException("PsmDeviceConnection");

            PsmResult retVal = (IntPtr.Size == 8)
                ? PsmDeviceNative64.Launch(this.handle, appId, debug, profile, keepnet, arg ?? string.Empty)
                : PsmDeviceNative32.Launch(this.handle, appId, debug, profile, keepnet, arg ?? string.Empty);
            
            if (retVal != PsmResult.Ok)
            {
                throw new PsmDeviceException(string.Format("BelravelPsm Launch {0} call failed, error code {1}", this.parent.Guid, retVal));
            }
        }

        public bool IsValid { get { return this.handle > -1; } }

        public PsmDevice Device { get { return this.parent; } }
    }
}
