/*
 * Exception the device wrappers throw when a native call fails.
 */
using System;

namespace Belravel.Pss
{
	[Serializable]
	public class PssDeviceException : Exception
	{
		public PssDeviceException(string message)
			: base(message)
		{
		}
	}
}
