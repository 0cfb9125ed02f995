/*
 * Binds the 32-bit native device library: list devices, connect by id, then install, launch, kill
 * or uninstall apps. Connect returns the int handle that Install, Launch, Kill, Uninstall and
 * Disconnect take, so it comes first. Most calls report a PsmResult, and GetErrorString fills a
 * text buffer.
 */
using System;
using System.Runtime.InteropServices;

internal static class PsmDeviceNative32
{
    /// <summary>
    /// Takes a DeviceId as listed by ListDevices; the returned int is the handle for later calls.
    /// </summary>
    [DllImport("psm_device32.dll", EntryPoint = "belravelPsmDevConnect")]
    public static extern int Connect(ref Guid deviceId);

    [DllImport("psm_device32.dll", CharSet = CharSet.Ansi, EntryPoint = "belravelPsmDevCreatePackage")]
    public static extern PsmResult CreatePackage(string packagePath, string directoryPath);

    [DllImport("psm_device32.dll", EntryPoint = "belravelPsmDevDisconnect")]
    public static extern PsmResult Disconnect(int handle);

    /// <summary>
    /// Native code writes into buffer, so its capacity must be set large enough before the call.
    /// </summary>
    [DllImport("psm_device32.dll", EntryPoint = "belravelPsmDevGetErrStr")]
    public static extern int GetErrorString(System.Text.StringBuilder buffer);

    [DllImport("psm_device32.dll", CharSet = CharSet.Ansi, EntryPoint = "belravelPsmDevInstall")]
    public static extern PsmResult Install(int handle, string packagePath, string appName);

    [DllImport("psm_device32.dll", EntryPoint = "belravelPsmDevKill")]
    public static extern PsmResult Kill(int handle);

    /// <summary>
    /// With no MarshalAs, the bools marshal as 4-byte Win32 BOOL values.
    /// </summary>
    [DllImport("psm_device32.dll", CharSet = CharSet.Ansi, EntryPoint = "belravelPsmDevLaunch")]
    public static extern PsmResult Launch(int handle, string appName, bool debug, bool profile, bool keepnet, string arguments);

    /// <summary>
    /// In, Out lets entries written by native code reach the caller's array; SizeConst declares 8
    /// entries.
    /// </summary>
    [DllImport("psm_device32.dll", CharSet = CharSet.Ansi, EntryPoint = "belravelPsmDevListDevices")]
    public static extern int ListDevices([MarshalAs(UnmanagedType.LPArray, SizeConst = 8), In, Out] DeviceInfo[] devices);

    /// <summary>
    /// Native code keeps the callback, so the caller must hold the delegate while it can fire, or
    /// the garbage collector may reclaim it.
    /// </summary>
    [DllImport("psm_device32.dll", EntryPoint = "belravelPsmDevSetConsoleWrite")]
    public static extern PsmResult SetConsoleWrite(Belravel.Psm.PsmDeviceConsoleCallback callback);

    [DllImport("psm_device32.dll", CharSet = CharSet.Ansi, EntryPoint = "belravelPsmDevUninstall")]
    public static extern PsmResult Uninstall(int handle, string appName);
}
