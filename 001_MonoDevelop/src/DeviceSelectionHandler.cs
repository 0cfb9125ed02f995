/*
 * Lists the SDK's available devices as a checkable command menu and makes the picked one the
 * default, but only while an executable PSS project is selected or is the solution's startup item.
 */
using MonoDevelop.Components.Commands;
using MonoDevelop.Ide;
using MonoDevelop.Projects;
using MonoDevelop.Pss;
using MonoDevelop.Pss.Devices;

sealed class DeviceSelectionHandler : CommandHandler
{
	public DeviceSelectionHandler ()
	{
	}

	/// <summary>
	/// Tries the selected project first, then the solution's startup item, and returns null if
	/// neither is a PssProject built as Exe.
	/// </summary>
	internal static PssProject GetSelectedPssProject ()
	{
		var project = IdeApp.ProjectOperations.CurrentSelectedProject as PssProject;
		if (project != null && (project.CompileTarget == CompileTarget.Exe))
			return project;
		
		MonoDevelop.Projects.Solution sln = IdeApp.ProjectOperations.CurrentSelectedSolution;
		if (sln != null) {
			project = sln.StartupItem as PssProject;
			if (project != null && (project.CompileTarget == CompileTarget.Exe))
				return project;
		}
		return null;
	}

	protected override void Update (CommandArrayInfo info)
	{
		var project = GetSelectedPssProject ();
		if (project == null)
			return;
		
		var defaultDevice = PssSdk.DeviceManager.DefaultDevice;
		foreach (var device in PssSdk.DeviceManager.AvailableDevices) {
			// The device is the entry's data item, which Run receives and casts back.
			var ci = info.Add (device.Name, device);
			if (defaultDevice != null && defaultDevice.Id == device.Id)
				ci.Checked = true;
		}
	}

	protected override void Run (object data)
	{
		var device = (PssDevice)data;
		PssSdk.DeviceManager.SetDefaultDevice (device);
	}

}
