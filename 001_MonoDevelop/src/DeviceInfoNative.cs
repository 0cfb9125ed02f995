using System;
using System.Runtime.InteropServices;

//
//	Interop struct.
//	Can be marshalled directly onto the C struct.
//

[StructLayout (LayoutKind.Sequential, CharSet = CharSet.Ansi)]
internal struct DeviceInfoNative
{
	public Guid DeviceId;
	public Belravel.Pss.PssDeviceType Kind;
	public int OnlineFlag;
	public NameStorage Name;

	[StructLayout (LayoutKind.Sequential, Size = 128)]
	public struct NameStorage
	{
		public byte NameBytes;
	}
}
