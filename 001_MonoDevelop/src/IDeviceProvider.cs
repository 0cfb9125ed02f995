using MonoDevelop.Pss.Devices;

internal interface IDeviceProvider
{
	string GetProviderName ();

	CommandResult GetDeviceInfo (PssDevice device, string[] args);
}
