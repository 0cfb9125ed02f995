// Stand-in for the IDE host: it starts what the add-in needs as the IDE does (Mono.Addins, Gtk#,
// the add-in's project binding). With "--ide SOLUTION DEVICE" it does the IDE's part: it opens the
// solution, runs the add-in's commands, executes the startup project on the device and shows the
// device toolbar combo and log pad until the window is closed. Otherwise it runs the add-in's
// command-line tool with the command line. Add-in classes are named by type, as extensions name them.
using System;
using System.IO;
using System.Linq;
using MonoDevelop.Components.Commands;
using MonoDevelop.Core;
using MonoDevelop.Core.Execution;
using MonoDevelop.Core.ProgressMonitoring;
using MonoDevelop.Ide;
using MonoDevelop.Ide.Gui;
using MonoDevelop.Projects;
using MonoDevelop.Pss;
using MonoDevelop.Pss.Devices;

static class Program
{
	static int Main (string[] args)
	{
		Runtime.Initialize (Path.Combine (Environment.GetFolderPath (Environment.SpecialFolder.ApplicationData), "pss-host"));
		// Gtk# starts where there is a display; the usage needs none.
		Gtk.Application.InitCheck ("pss", ref args);
		Services.ProjectService.RegisterProjectBinding (new PssProjectBinding ());
		if (args.Length > 0 && args [0] == "debug")
			return DebugHost.Run (args);
		if (args.Length == 3 && args [0] == "--ide")
			return Ide (args [1], args [2]);
		return Create<IApplication> ("CommandLineApplication").Run (args);
	}

	static T Create<T> (string type)
	{
		return (T) Activator.CreateInstance (typeof (PssProjectBinding).Assembly.GetType (type, true), true);
	}

	static int Ide (string file, string deviceName)
	{
		var monitor = new ConsoleProgressMonitor ();
		var solution = (Solution) Services.ProjectService.ReadWorkspaceItem (monitor, file);
		IdeApp.ProjectOperations.CurrentSelectedSolution = solution;

		var refresh = Create<CommandHandler> ("RefreshDevicesHandler");
		var refreshInfo = new CommandInfo ("Refresh device list");
		refresh.InternalUpdate (refreshInfo);
		if (refreshInfo.Visible)
			refresh.InternalRun (null);

		var select = Create<CommandHandler> ("DeviceSelectionHandler");
		var devices = new CommandArrayInfo ();
		select.InternalUpdate (devices);
		Console.WriteLine ("Devices:");
		foreach (var d in devices)
			Console.WriteLine ("  [{0}] {1}", d.Checked ? "x" : " ", d.Text);
		var choice = devices.FirstOrDefault (d => d.Text == deviceName || ((PssDevice) d.DataItem).Id == deviceName);
		if (choice == null) {
			Console.Error.WriteLine ("No device '{0}' for an executable pss project", deviceName);
			return 1;
		}
		select.InternalRun (choice.DataItem);

		var modes = Create<IExecutionModeSet> ("DeviceExecutionModeSet").ExecutionModes.ToList ();
		Console.WriteLine ("Execution modes:");
		foreach (var m in modes)
			Console.WriteLine ("  " + m.Name);

		var project = (DotNetProject) solution.StartupItem;
		var selector = new SolutionConfigurationSelector (solution.DefaultConfigurationId);
		if (project.NeedsBuilding (selector) && project.Build (monitor, selector, true).Failed)
			return 1;
		var context = new ExecutionContext (modes.First (m => m.Name == choice.Text).ExecutionHandler, Create<IConsole> ("ConsoleAdapter"));
		project.Execute (monitor, context, selector);

		var toolbar = new Gtk.Toolbar ();
		toolbar.Insert (Create<Gtk.ToolItem> ("DeviceComboBox"), 0);
		var pad = IdeApp.Workbench.AddPad (Create<AbstractPadContent> ("DeviceLogPad"), "DeviceLog", "Device log");
		var box = (Gtk.Box) pad.Window.Child;
		box.PackStart (toolbar, false, false, 0);
		box.ReorderChild (toolbar, 0);
		toolbar.ShowAll ();
		pad.Window.DeleteEvent += delegate { Gtk.Application.Quit (); };
		Gtk.Application.Run ();
		return 0;
	}
}
