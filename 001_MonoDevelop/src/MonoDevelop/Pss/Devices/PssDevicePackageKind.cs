/*
 * Distinguishes three package kinds: unsigned files, signed files and Psspac.
 */
namespace MonoDevelop.Pss.Devices
{
	public enum PssDevicePackageKind
	{		
		UnsignedFiles,
		SignedFiles,
		Psspac,
	}
}
