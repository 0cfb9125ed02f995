/*
 * Identifiers for the device-target selection and device-list refresh commands.
 */
namespace MonoDevelop.Pss
{
	public enum PssCommands
	{
		SelectDeviceTarget,
		RefreshDeviceList,
	}
}
