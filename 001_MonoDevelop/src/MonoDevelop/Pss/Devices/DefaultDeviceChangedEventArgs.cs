/*
 * Event data holding a single PssDevice, set once in the constructor and read-only after that.
 */
using System;
using MonoDevelop.Pss.Devices;

namespace MonoDevelop.Pss.Devices
{
	public class DefaultDeviceChangedEventArgs : EventArgs
	{
		public DefaultDeviceChangedEventArgs (PssDevice device)
		{
			Device = device;
		}
		
		public PssDevice Device { get; private set; }
	}
}
