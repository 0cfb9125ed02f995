namespace Belravel.Pss
{
	//
	//	The type of a device.
	//

	public enum PssDeviceType
	{
		Simulator,
		PsVita,
		Android,
	}
}
