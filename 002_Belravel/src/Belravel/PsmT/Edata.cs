/*
 * Encrypts a package file through the native encrypter that matches the process bitness. The
 * paths, edata type, key material strings and their sizes are passed through unchanged. Any status
 * other than Ok becomes a BelravelPsmEdataException that names the status.
 */
using System;

namespace Belravel.PsmT
{
    public class BelravelPsmEdataException : Exception
    {
        public BelravelPsmEdataException(string message) : base(message) { }
    }

    public static class Edata
    {
        /// <summary>
        /// The size arguments are forwarded as given by the caller, not computed from the strings.
        /// </summary>
        public static void Encrypt(string inFile, string outFile, string installPath, BelravelPsmEdataType type, string devPkcs12, int devPkcs12Size, string hostKdbg, int hostKdbgSize)
        {
            EdataStatus retVal = (IntPtr.Size == 8)
                ? EdataEncrypterNative64.Encrypt(inFile, outFile, installPath, type, devPkcs12, devPkcs12Size, hostKdbg, hostKdbgSize)
                : EdataEncrypterNative32.Encrypt(inFile, outFile, installPath, type, devPkcs12, devPkcs12Size, hostKdbg, hostKdbgSize);

            if (retVal != EdataStatus.Ok)
            {
                throw new BelravelPsmEdataException("Package Encrypt failed, error code " + retVal);
            }
        }
    }
}
