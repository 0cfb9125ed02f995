/*
 * 64-bit binding of the native edata encrypt call, same signature as the 32-bit class, with ANSI
 * string arguments.
 */
using System.Runtime.InteropServices;
using Belravel.PsmT;

internal static class EdataEncrypterNative64
{
    [DllImport("psm_encrypter64.dll", CharSet = CharSet.Ansi, EntryPoint = "belravelPsmEdataEncrypt")]
    public static extern EdataStatus Encrypt(string inFile, string outFile, string installPath, BelravelPsmEdataType edataType, string devPkcs12, int devPkcs12Size, string hostKdbg, int hostKdbgSize);
}
