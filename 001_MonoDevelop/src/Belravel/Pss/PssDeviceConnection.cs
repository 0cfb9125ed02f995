using System;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace Belravel.Pss
{
	public class PssDeviceConnection : IDisposable
	{
		// resides in C domain
		int handle;

		//
		//	The owning device.
		//
		PssDevice device;

		//
		//	C'tor
		//
		internal PssDeviceConnection (PssDevice device, int handle)
		{
			this.handle = handle;
			this.device = device;
		}

		//
		//	Terminate the connection.
		//	Subsequent calls will fail.
		//
		public void Disconnect ()
		{
			var lhandle = handle;
			handle = -1;
			
			PssStatus result;			
			if (IntPtr.Size == 8) result = PssNative64.belravelPssDevDisconnect (lhandle);
			else result = PssNative32.belravelPssDevDisconnect (lhandle);
			
			if (result == PssStatus.Ok) return;
			
			var message = string.Format ("Unable to disconnect device {0}, error 0x{1:X}", device.Guid, result);
			throw new PssDeviceException (message);
		}

		//
		//	Upload and install an app package.
		//	Will fail if the uploaded file does not validate as a proper package
		//	or if insufficient space is available on the device.
		//	Can also fail if the device is disconnected during the process.
		//
		//	packageFile: filename of the package to upload
		//	appID: the ID of this app
		//

		public void InstallApp (string packageFile, string appId)
		{
			if (handle < 0) throw new ObjectDisposedException ("Handle already disposed");			
			
			//
			//	Invoke C API to install the package, implemented in DLL.
			//

			PssStatus result;			
			if (IntPtr.Size == 8) result = PssNative64.belravelPssDevInstall (handle, packageFile, appId);
			else result = PssNative32.belravelPssDevInstall (handle, packageFile, appId);
			
			if (result == PssStatus.Ok) return;
			
			var message = string.Format ("Unable to install application to device {0}, error 0x{1:X}", device.Guid, result);
			throw new PssDeviceException (message);
		}

		//
		//	Uninstall an application.
		//

		public void UninstallApp (string appId)
		{
			if (handle < 0) throw new ObjectDisposedException ("Handle already disposed");			
			
			//
			//	Invoke C API to uninstall the app, implemented in DLL.
			//

			PssStatus result;			
			if (IntPtr.Size == 8) result = PssNative64.belravelPssDevUninstall (handle, appId);
			else result = PssNative32.belravelPssDevUninstall (handle, appId);
			
			if (result == PssStatus.Ok) return;
			
			var message = string.Format ("Unable to uninstall application from {0}, error 0x{1:X}", device.Guid, result);
			throw new PssDeviceException (message);
		}

		//
		//	Launch an application.
		//	Fails if the device is disconnected or if the app is not installed.
		//
		//	arg is an arbitrary string that will be passed to the client app.
		//

		public void LaunchApp (string appId, bool debug, bool profile, bool keepnet, string arg)
		{
			if (handle < 0) throw new ObjectDisposedException ("Handle already disposed");			
			
			//
			//	Invoke C API to launch the app, implemented in DLL.
			//

			PssStatus result;			
			if (IntPtr.Size == 8) result = PssNative64.belravelPssDevLaunch (handle, appId, debug, profile, keepnet, arg ?? string.Empty);
			else result = PssNative32.belravelPssDevLaunch (handle, appId, debug, profile, keepnet, arg ?? string.Empty);
			
			if (result == PssStatus.Ok) return;
			
			var message = string.Format ("Unable to launch application on {0}, error 0x{1:X}", device.Guid, result);
			throw new PssDeviceException (message);
		}

		//
		//	Kill any app that's currently hosted on this device.
		//

		public void KillRunningApps ()
		{
			if (handle < 0) throw new ObjectDisposedException ("Handle already disposed");			
			
			//
			//	Invoke C API to kill running apps, implemented in DLL.
			//

			PssStatus result;			
			if (IntPtr.Size == 8) result = PssNative64.belravelPssDevKill (handle);
			else result = PssNative32.belravelPssDevKill (handle);
			
			if (result == PssStatus.Ok) return;
			
			var message = string.Format ("Unable to kill running applications on {0}, error 0x{1:X}", device.Guid, result);
			throw new PssDeviceException (message);
		}

		//
		//	IDisposable support.
		//	This method will attempt to disconnect the device.
		//

		public void Dispose ()
		{
			var lhandle = handle;
			if (handle < 0) return;
			handle = -1;

			//
			//	Ignore any error.
			//

			if (IntPtr.Size == 8) PssNative64.belravelPssDevDisconnect (lhandle);
			else PssNative32.belravelPssDevDisconnect (lhandle);
		}

		//
		//	Validator
		//

		public bool IsValid
		{
			get { return handle > -1; }
		}

		public PssDevice Device
		{
			get { return device; }
		}
	}
}
