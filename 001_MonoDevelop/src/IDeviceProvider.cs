using MonoDevelop.Pss.Devices;

internal interface IDeviceProvider
{
	string CommandName { get; }

	string GetProviderName ();

	void PrintUsage ();

	CommandResult GetDeviceInfo (PssDevice device, string[] args);
}
