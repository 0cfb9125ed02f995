using System;
using System.Net.Sockets;
using System.Runtime.InteropServices;

using Belravel.Pss;

internal static class PssNative32
{
	//
	//	List the available devices into a buffer with room for eight entries.
	//	Returns the number of devices found.
	//

	[DllImport ("pss_device32.dll", PreserveSig = true, CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)]
	public static extern int belravelPssDevListDevices (
		[In, Out, MarshalAs (UnmanagedType.LPArray, SizeConst = 8)]
		DeviceInfoNative[] buffer
	);

	//
	//	Connect to a device.
	//	Returns a connection handle, or a negative error.
	//

	[DllImport ("pss_device32.dll", PreserveSig = true)]
	public static extern int belravelPssDevConnect (ref Guid guid);

	//
	//	Disconnect from a device.
	//	Return releases the HANDLE, it cannot be used after this call.
	// 

	[DllImport ("pss_device32.dll", PreserveSig = true)]
	public static extern PssStatus belravelPssDevDisconnect (int handle);

	//
	//	Create a package containing the given directory and name it as specified.
	//

	[DllImport ("pss_device32.dll", PreserveSig = true, CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)]
	public static extern PssStatus belravelPssDevCreatePackage (string packageFile, string directoryToPackage);

	//
	//	Install a client package.
	//

	[DllImport ("pss_device32.dll", PreserveSig = true, CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)]
	public static extern PssStatus belravelPssDevInstall (int connection, string packageFile, string appId);

	//
	//	Uninstall a client app.
	//

	[DllImport ("pss_device32.dll", PreserveSig = true, CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)]
	public static extern PssStatus belravelPssDevUninstall (int connection, string appId);

	//
	//	Launch a client app.
	//

	[DllImport ("pss_device32.dll", PreserveSig = true, CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)]
	public static extern PssStatus belravelPssDevLaunch (int connection, string appId, bool debug, bool profile, bool keepnet, string arg);

	//
	//	Kill running client apps.
	//

	[DllImport ("pss_device32.dll", PreserveSig = true)]
	public static extern PssStatus belravelPssDevKill (int connection);

	//
	//	Install console output callback.
	//

	[DllImport ("pss_device32.dll", PreserveSig = true)]
	public static extern PssStatus belravelPssDevSetConsoleWrite (PssDeviceConsoleCallback callback);
}
