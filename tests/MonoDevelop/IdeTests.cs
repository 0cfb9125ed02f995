// The add-in's IDE jobs through its own classes as the IDE joins them, on the host stand-in and the
// devices of PssTestHost; widgets run under Xvfb. Each test leaves the simulator the default device.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Thread = System.Threading.Thread;
using MonoDevelop.Components.Commands;
using MonoDevelop.Core.Execution;
using MonoDevelop.Core.ProgressMonitoring;
using MonoDevelop.Ide;
using MonoDevelop.Projects;
using MonoDevelop.Pss;
using MonoDevelop.Pss.Devices;
using Xunit;
using static PssTestHost;

/// <summary>
/// Joins the CommandLine collection, so it never runs alongside the other tests that touch the
/// device manager and folders.
/// </summary>
[Collection ("CommandLine")]
public class IdeTests : IDisposable
{
	/// <summary>
	/// Vita is the id PssTestHost gives vita1; Offline is written to vita2 by the offline test.
	/// </summary>
	const string Vita = "01234567-89ab-cdef-0123-456789abcdef", Offline = "01234567-89ab-cdef-0123-456789abcde2";
	/// <summary>
	/// Debug|AnyCPU is the only configuration the Solution helper's project declares.
	/// </summary>
	static readonly SolutionConfigurationSelector Debug = new SolutionConfigurationSelector ("Debug|AnyCPU");

	static PssDeviceManager Manager { get { return PssSdk.DeviceManager; } }

	public void Dispose ()
	{
		// Runs after each test: SetDefaultDevice(null) brings back the device with id "default",
		// the solution is cleared, and pending events run so handlers finish before the next test.
		Manager.SetDefaultDevice (null);
		IdeApp.ProjectOperations.CurrentSelectedSolution = null;
		Pump ();
	}

	static void Pump ()
	{
		// Some updates are queued on the GUI loop, so tests run its pending events before
		// checking.
		DispatchService.RunPendingEvents ();
	}

	static PssDevice Device (string id)
	{
		return Manager.AvailableDevices.First (d => d.Id == id);
	}

	static string ShellLog ()
	{
		// Empty when no shell.log exists yet.
		return File.Exists (At ("android/phone1/shell.log")) ? File.ReadAllText (At ("android/phone1/shell.log")) : "";
	}

	static PssProject Open (string name, string outputType = "Exe")
	{
		// Loads the solution through the project service, where PssTestHost registered the PSS
		// binding, and selects it, which the device commands look at.
		var solution = (Solution) Services.ProjectService.ReadWorkspaceItem (new ConsoleProgressMonitor (), Solution (name, outputType));
		IdeApp.ProjectOperations.CurrentSelectedSolution = solution;
		return (PssProject) solution.StartupItem;
	}

	static void Execute (PssProject project, PssDevice device)
	{
		// Each device has an execution mode of its own name; First throws when none matches.
		var mode = ((IExecutionModeSet) new DeviceExecutionModeSet ()).ExecutionModes.First (m => m.Name == device.Name);
		project.Execute (new ConsoleProgressMonitor (), new ExecutionContext (mode.ExecutionHandler, null), Debug);
	}

	// The OS telling the device manager's window that a Vita's USB interface arrived or left.
	static void Plug (bool arrived)
	{
		// The manager's private device watcher is a Form; its WndProc is called directly below, so
		// no message loop is needed.
		var window = (System.Windows.Forms.Form) typeof (PssDeviceManager).GetField ("vitaDevicesWatcher", BindingFlags.NonPublic | BindingFlags.Instance).GetValue (Manager);
		// The name is null-terminated and copied as UTF-16 characters.
		var name = (@"\\?\USB#VID_1234&PID_5678&MI_01#piUsbCtrl#$dev" + "\0").ToCharArray ();
		// A 28-byte header plus 2 bytes per character, so a 10-character name takes 48 bytes.
		var broadcast = Marshal.AllocHGlobal (28 + 2 * name.Length);
		try {
			Marshal.Copy (new byte [28], 0, broadcast, 28);
			// The header holds the total size at offset 0, then 5 at offset 4, and zeros after;
			// the name follows at offset 28.
			Marshal.WriteInt32 (broadcast, 0, 28 + 2 * name.Length);
			Marshal.WriteInt32 (broadcast, 4, 5);
			Marshal.Copy (name, 0, broadcast + 28, name.Length);
			// Arrival and removal differ only in the message's first parameter.
			var message = System.Windows.Forms.Message.Create (window.Handle, 0x0219, (IntPtr) (arrived ? 0x8000 : 0x8004), broadcast);
			typeof (System.Windows.Forms.Form).GetMethod ("WndProc", BindingFlags.NonPublic | BindingFlags.Instance).Invoke (window, new object[] { message });
		} finally {
			// Freed after WndProc returns, so the handler must not keep the pointer.
			Marshal.FreeHGlobal (broadcast);
		}
	}

	sealed class LogMonitor : ConsoleProgressMonitor
	{
		/// <summary>
		/// Keeps the monitor's log in Text so tests can search its messages.
		/// </summary>
		public readonly StringWriter Text = new StringWriter ();
		public override TextWriter Log { get { return Text; } }
	}

	[Fact]
	public void PssProjectsHaveTheirConfigurationsBuildActionsAndOutput ()
	{
		var project = Open ("Typed");
		var conf = project.GetConfiguration (Debug);
		Assert.Equal ("Typed", conf.AppName);
		// Each package kind has its own path in bin/Debug, named after the app.
		Assert.Equal (At ("Typed/bin/Debug/Typed.psspac"), conf.GetPackage (PssDevicePackageKind.Psspac));
		Assert.Equal (At ("Typed/bin/Debug/Typed.self"), conf.GetPackage (PssDevicePackageKind.SignedFiles));
		Assert.Equal (At ("Typed/bin/Debug/Typed.livearea"), conf.GetPackage (PssDevicePackageKind.UnsignedFiles));
		Assert.Equal (At ("Typed/obj/AnyCPU/Debug"), (string) conf.GetObjDirectory ());
		Assert.Equal (At ("Typed/bin/Debug/Typed.psspac"), (string) project.GetOutputFileName (Debug));
		// An Exe outputs its .psspac, and a Library its .dll.
		Assert.Equal (At ("IdeLib/bin/Debug/IdeLib.dll"), (string) Open ("IdeLib", "Library").GetOutputFileName (Debug));

		Write ("Typed/bin/Debug/Typed.exe", "");
		Write ("Typed/native.C", "");
		Write ("Typed/native.h", "");
		// A .C file gets ConfigStrings.PrimaryLabel as its build action, and a .h file gets
		// Header.
		Assert.Equal (ConfigStrings.PrimaryLabel, project.AddFile (At ("Typed/native.C")).BuildAction);
		Assert.Equal ("Header", project.AddFile (At ("Typed/native.h")).BuildAction);
		var built = DateTime.Now;
		// Sources an hour older than the .exe and .psspac need no build; a header five minutes
		// newer does, so headers count as inputs.
		foreach (var file in new[] { "Main.cs", "native.C", "native.h" })
			File.SetLastWriteTime (At ("Typed/" + file), built.AddHours (-1));
		File.SetLastWriteTime (At ("Typed/bin/Debug/Typed.exe"), built);
		File.SetLastWriteTime (At ("Typed/bin/Debug/Typed.psspac"), built);
		Assert.False (project.NeedsBuilding (Debug));
		File.SetLastWriteTime (At ("Typed/native.h"), built.AddMinutes (5));
		Assert.True (project.NeedsBuilding (Debug));
	}

	[Fact]
	public void ExecutionModesAreTheDevices ()
	{
		var modes = ((IExecutionModeSet) new DeviceExecutionModeSet ()).ExecutionModes.ToList ();
		// One mode per device, in the same order, with each handler holding its device.
		Assert.Equal (Manager.AvailableDevices.Select (d => d.Name), modes.Select (m => m.Name));
		Assert.Equal (Manager.AvailableDevices, modes.Select (m => ((DeviceExecutionHandler) m.ExecutionHandler).GetDevice ()));
	}

	[Fact]
	public void DeviceCommandsSelectAndRefreshForAnExecutablePssProjectOnly ()
	{
		var select = new DeviceSelectionHandler ();
		var refresh = new RefreshDevicesHandler ();
		var items = new CommandArrayInfo ();
		var info = new CommandInfo ("refresh");
		// With no solution (null skips Open, and Dispose cleared the last one) and with a library,
		// select offers nothing and refresh stays hidden.
		foreach (var type in new[] { null, "Library" }) {
			if (type != null)
				Open ("IdeLib", type);
			select.InternalUpdate (items);
			refresh.InternalUpdate (info);
			Assert.Empty (items);
			Assert.False (info.Visible);
		}

		Open ("Selected");
		refresh.InternalUpdate (info);
		Assert.True (info.Visible);
		// Refresh finds the newly online phone2; the select items follow the device order, with
		// the current default checked.
		Write ("android/phone2/online", "1");
		refresh.InternalRun (null);
		select.InternalUpdate (items);
		Assert.Equal (Manager.AvailableDevices.Select (d => d.Name), items.Select (i => i.Text));
		Assert.Contains ("android-phone2", Manager.AvailableDevices.Select (d => d.Id));
		Assert.Equal ("default", ((PssDevice) items.Single (i => i.Checked).DataItem).Id);

		select.InternalRun (items.First (i => ((PssDevice) i.DataItem).Id == "android-phone2").DataItem);
		Assert.Equal ("android-phone2", Manager.DefaultDevice.Id);
		// Deleting the selected device's folder drops it on refresh, and the default falls back to
		// "default".
		Directory.Delete (At ("android/phone2"), true);
		refresh.InternalRun (null);
		Assert.DoesNotContain ("android-phone2", Manager.AvailableDevices.Select (d => d.Id));
		Assert.Equal ("default", Manager.DefaultDevice.Id);
	}

	[Fact]
	public void ExecutingUploadsThenLaunchesOnTheModesDevice ()
	{
		// The upload keeps the device's basic.cfg over the local one, then launches with the app
		// name.
		Write ("Launched/bin/Debug/Launched.livearea/basic.cfg", "local");
		Write ("android/phone1/data/pss/Launched/basic.cfg", "device");
		Execute (Open ("Launched"), Device ("android-phone1"));
		Assert.Equal ("body", File.ReadAllText (At ("android/phone1/data/pss/Launched/belravel_sys/body.bin")));
		Assert.Equal ("device", File.ReadAllText (At ("android/phone1/data/pss/Launched/basic.cfg")));
		Assert.Contains ("-e AppName \"Launched\"", ShellLog ());
	}

	[Fact]
	public void UploadSkipsTheLauncherOfTheRightVersionAndAFailedUploadStops ()
	{
		// Launcher version 3 on the device skips the install; with version 2 the launcher is
		// installed, and the packages list then does not show version 3.
		foreach (var installed in new[] { 3, 2 }) {
			File.WriteAllText (At ("android/phone1/packages"), "androidlauncher " + installed + "\n");
			var monitor = new LogMonitor ();
			var upload = Device ("android-phone1").Upload (monitor, "Skipping", App ("Skipping"));
			upload.WaitForCompleted ();
			Assert.True (upload.Success);
			Assert.Equal (installed != 3, monitor.Text.ToString ().Contains ("Installing Mono PSS launcher on Android"));
			Assert.Equal (installed == 3, File.ReadAllText (At ("android/phone1/packages")).Contains ("androidlauncher 3"));
		}

		var project = Open ("Unbuilt");
		// Without the app folder the upload fails, and the app is never launched.
		Directory.Delete (At ("Unbuilt/bin/Debug/Unbuilt.livearea"), true);
		Execute (project, Device ("android-phone1"));
		Assert.DoesNotContain ("\"Unbuilt\"", ShellLog ());
	}

	[Fact]
	public void AnOfflineDeviceRaisesAnAlertThatADefaultDeviceChangeClosesAndStops ()
	{
		// An offline Vita with its own id, announced by a plug.
		Write ("vita/vita2/online", "0");
		Write ("vita/vita2/guid", Offline);
		Plug (true);
		// Resetting the default after 500 ms closes the offline alert so that Execute can return.
		var closer = new Thread (() => { Thread.Sleep (500); Manager.SetDefaultDevice (null); });
		TextWriter stderr = Console.Error, alerts = new StringWriter ();
		// The alert text goes to Console.Error, which is captured here.
		Console.SetError (alerts);
		try {
			closer.Start ();
			Execute (Open ("Offline"), Device (Offline));
			closer.Join ();
			Assert.Contains ("PSS device is not connected", alerts.ToString ());
			// Nothing was uploaded to or launched on the offline device.
			Assert.False (Directory.Exists (At ("vita/vita2/apps")));
			Assert.False (File.Exists (At ("vita/vita2/running")));
		} finally {
			Console.SetError (stderr);
			Directory.Delete (At ("vita/vita2"), true);
			// Removing the folder and unplugging leaves only the earlier devices for later tests.
			Plug (false);
		}
	}

	[Fact]
	public void PluggingRefreshesTheVitasAndARepluggedVitaIsTheDefaultAgain ()
	{
		Manager.SetDefaultDevice (Device (Vita));
		Pump ();
		string told = null;
		EventHandler<DefaultDeviceChangedEventArgs> changed = (sender, e) => told = e.Device.Id;
		Manager.DefaultDeviceChanged += changed;
		try {
			// vita1's folder is moved away only during the unplug, so that refresh misses it.
			Directory.Move (At ("vita/vita1"), At ("vita1"));
			try {
				Plug (false);
			} finally {
				Directory.Move (At ("vita1"), At ("vita/vita1"));
			}
			Pump ();
			Assert.DoesNotContain (Vita, Manager.AvailableDevices.Select (d => d.Id));
			Assert.Equal ("default", Manager.DefaultDevice.Id);
			// The removal moves the default to "default" and raises DefaultDeviceChanged with it.
			Assert.Equal ("default", told);
			Plug (true);
			Pump ();
			Assert.Contains (Vita, Manager.AvailableDevices.Select (d => d.Id));
			// Plugged back in, the Vita becomes the default again, and the event names it.
			Assert.Equal (Vita, Manager.DefaultDevice.Id);
			Assert.Equal (Vita, told);
		} finally {
			// Manager lives for the whole process, so the handler is removed.
			Manager.DefaultDeviceChanged -= changed;
		}
	}

	// Gtk# is reached as the host loads it (see PssTestHost): by name.
	[Fact]
	public void ToolbarComboFollowsAndSetsTheDefaultDevice ()
	{
		// Gtk# is loaded by name, so the combo from the non-public constructor is used through
		// dynamic.
		dynamic combo = ((dynamic) Activator.CreateInstance (typeof (DeviceComboBox), true)).Combo;
		var names = Manager.AvailableDevices.Select (d => d.Name).ToList ();
		Assert.Equal (names.Count, (int) combo.Model.IterNChildren ());
		// One row per device, with row 0 active while the default is reset.
		Assert.Equal (0, (int) combo.Active);
		// Choosing a row makes that device the default; resetting the default moves the combo back
		// to row 0.
		combo.Active = names.IndexOf (Device ("android-phone1").Name);
		Assert.Equal ("android-phone1", Manager.DefaultDevice.Id);
		Manager.SetDefaultDevice (null);
		Pump ();
		Assert.Equal (0, (int) combo.Active);
	}

	[Fact]
	public void LogPadShowsTheDefaultDevicesLogAndRefreshReadsItAgain ()
	{
		Write ("android/phone1/shell.log", "first\n");
		var content = new DeviceLogPad ();
		dynamic pad = IdeApp.Workbench.AddPad (content, "DeviceLog", "Device log");
		try {
			Pump ();
			// PositionType is taken from the Gtk# assembly by its full name.
			var top = Enum.Parse (Type.GetType ("Gtk.PositionType, gtk-sharp, Version=2.12.0.0, Culture=neutral, PublicKeyToken=35e10195dab3c99f"), "Top");
			// The top toolbar holds the log label first and the refresh button second.
			dynamic bar = pad.GetToolbar ((dynamic) top).Children;
			dynamic log = ((dynamic) content).Control.Child.Child.Buffer;
			// Before a device with a log is chosen, the label says the log is missing.
			Assert.Equal ("Log missing", (string) bar [0].Text);

			Manager.SetDefaultDevice (Device ("android-phone1"));
			Pump ();
			Assert.Equal ("Log on " + Device ("android-phone1").Name, (string) bar [0].Text);
			Assert.Contains ("first", (string) log.Text);
			// The appended text shows after the refresh button rereads the log.
			File.AppendAllText (At ("android/phone1/shell.log"), "second\n");
			bar [1].Click ();
			Pump ();
			Assert.Contains ("second", (string) log.Text);
		} finally {
			// The pad's window is destroyed even when a check fails.
			pad.Window.Destroy ();
		}
	}
}
