/*
 * A second PsmDevice that offers only static packaging: CreatePackage writes packageFile from
 * directoryToPackage through the native package library. It picks the 64- or 32-bit binding by
 * IntPtr.Size and throws PsmDeviceException on any result other than Ok.
 */
using System;

namespace Belravel.PsmT
{
    public class PsmDevice
    {
        public PsmDevice()
        {

        }

        public static void CreatePackage(string packageFile, string directoryToPackage)
        {
            PsmResult retVal = (IntPtr.Size == 8)
                ? PackageNative64.CreatePackage(packageFile, directoryToPackage)
                : PackageNative32.CreatePackage(packageFile, directoryToPackage);

            if (retVal != PsmResult.Ok)
            {
                throw new PsmDeviceException(string.Format("BelravelPsm CreatePackage call failed, error code {0}", retVal));
            }
        }
    }

    [Serializable]
    public class PsmDeviceException : Exception
    {
        public PsmDeviceException(string message) : base(message) { }
    }
}
