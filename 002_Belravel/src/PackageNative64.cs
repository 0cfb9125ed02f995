/*
 * 64-bit binding of the same package creation call, exported by the 64-bit device library.
 */
using System.Runtime.InteropServices;

internal static class PackageNative64
{
    [DllImport("psm_device64.dll", CharSet = CharSet.Ansi, EntryPoint = "belravelPsmDevCreatePackage")]
    public static extern PsmResult CreatePackage(string packagePath, string directoryPath);
}
