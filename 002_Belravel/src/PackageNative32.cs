/*
 * 32-bit binding of the native package creation call, taking both paths as ANSI strings.
 */
using System.Runtime.InteropServices;

internal static class PackageNative32
{
    [DllImport("psm_device32.dll", CharSet = CharSet.Ansi, EntryPoint = "belravelPsmDevCreatePackage")]
    public static extern PsmResult CreatePackage(string packagePath, string directoryPath);
}
