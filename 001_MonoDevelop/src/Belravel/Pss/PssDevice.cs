using System;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace Belravel.Pss
{
	public class PssDevice
	{
		Guid guid;
		PssDeviceType type;
		string name;
		bool connected;

		//
		//	belravelPssDeviceConsoleCallback
		//	C callback implementation for console output events from the client app.
		//

		static PssDeviceConsoleCallback consoleCallback;

		//
		//	Create from packed info.
		//
		
		PssDevice (Guid guid, PssDeviceType type, string name, bool connected)
		{
			this.guid = guid;
			this.type = type;
			this.name = name;
			this.connected = connected;
		}

		//
		//	Accessors.
		//

		public Guid Guid
		{
			get { return guid; }
		}

		public PssDeviceType Type
		{
			get { return type; }
		}

		public string Name
		{
			get { return name; }
		}

		public bool Online
		{
			get { return connected; }
		}

		//
		//	Get a list of devices.
		//

		public static PssDevice[] ListDevices ()
		{
			//
			//	Create a buffer with room for eight devices.
			//

			DeviceInfoNative[] buffer = new DeviceInfoNative[8];

			//
			//	Invoke C API to list devices, implemented in DLL.
			//

			int count;
			if (IntPtr.Size == 8) count = PssNative64.belravelPssDevListDevices (buffer);
			else count = PssNative32.belravelPssDevListDevices (buffer);

			//
			//	Validate item count.
			//

			if (count < 0 || count > buffer.Length) throw new PssDeviceException ("C-side: Number of devices exceeds possible headroom.");

			PssDevice[] to = new PssDevice[count];
			for (int i = 0; i < count; i++)
			{
				unsafe
				{
					var from = buffer[i];
					string name = Marshal.PtrToStringAnsi ((IntPtr)(&from.Name.NameBytes));

					to[i] = new PssDevice (from.DeviceId, from.Kind, name, from.OnlineFlag != 0);
				}
			}

			return to;
		}

		//
		//	Create a package containing the given directory and name it as specified.
		//

		public static void CreatePackage (string packageFile, string directoryToPackage)
		{
			var result = IntPtr.Size == 8 ?
				PssNative64.belravelPssDevCreatePackage (packageFile, directoryToPackage) :
				PssNative32.belravelPssDevCreatePackage (packageFile, directoryToPackage);

			if (result == PssStatus.Ok) return;

			var message = string.Format ("Failed to create device package. Error 0x{0:X}", result);
			throw new PssDeviceException (message);
		}

		//
		//	Create a connection for this device.
		//
		//	Fails if the device is not online or is already connected
		//	by a different connection.
		//
		//	Can be disconnected from outside (either by the device or user).
		//

		public PssDeviceConnection Connect ()
		{
			var result = IntPtr.Size == 8 ?
				PssNative64.belravelPssDevConnect (ref guid) :
				PssNative32.belravelPssDevConnect (ref guid);

			if (result < 0)
			{
				var message = string.Format ("Failed to connect to the device, error associated with device guid 0x{0:X8}", result);
				throw new PssDeviceException (message);
			}

			var connection = new PssDeviceConnection (this, result);
			return connection;
		}

		//
		//	SetConsoleCallback
		//	Sets up a new console callback for the specified client app.
		//

		public static void SetConsoleCallback (PssDeviceConsoleCallback callback)
		{			
			consoleCallback = callback;

			PssStatus result;
			if (IntPtr.Size == 8) result = PssNative64.belravelPssDevSetConsoleWrite (callback);
			else result = PssNative32.belravelPssDevSetConsoleWrite (callback);
			
			if (result != PssStatus.Ok) 
			{
				var message = string.Format ("SetConsoleCallback failed with error Code 0x{0:X}", result);
				throw new PssDeviceException (message);
			}
		}
	}
}
