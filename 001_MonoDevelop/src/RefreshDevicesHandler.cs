/*
 * Shows a device-list refresh command only while an executable PSS project is current, and asks
 * the SDK to rescan devices when run.
 */
using MonoDevelop.Components.Commands;
using MonoDevelop.Pss;

sealed class RefreshDevicesHandler : CommandHandler
{
	public RefreshDevicesHandler ()
	{
	}

	protected override void Update (CommandInfo item)
	{
		var project = DeviceSelectionHandler.GetSelectedPssProject ();
		item.Visible = project != null;
	}
	
	protected override void Run (object dataItem)
	{
		PssSdk.DeviceManager.Refresh ();
	}
}
