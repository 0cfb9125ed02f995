/*
 * Event data holding a device list; the reference is stored as given, so later changes to that
 * list show through.
 */
using System;
using System.Collections.Generic;

namespace MonoDevelop.Pss.Devices
{
	public class DeviceListChangedEventArgs : EventArgs
	{
		public DeviceListChangedEventArgs (IList<PssDevice> devices)
		{
			Devices = devices;
		}
		
		public IList<PssDevice> Devices { get; private set; }
	}
}
