// Stand-in for the IDE's part when asked to debug: "pss debug [--device=ID|NAME] SOLUTION". The
// startup project's app, on the named device (else the default one), becomes a PssExecutionCommand;
// each of the add-in's debugger engines is asked whether it can debug it, and the first that can
// makes the start info and the session, which runs until its target exits. The connected VM and
// the debugger's errors are reported (DebuggingService); the exit code is 0 once a VM connected.
using System;
using System.Linq;
using MonoDevelop.Core.ProgressMonitoring;
using MonoDevelop.Debugger;
using MonoDevelop.Projects;
using MonoDevelop.Pss;

static class DebugHost
{
	public static int Run (string[] args)
	{
		var device = PssSdk.DeviceManager.DefaultDevice;
		var name = args.Where (a => a.StartsWith ("--device=")).Select (a => a.Substring (9)).LastOrDefault ();
		var files = args.Skip (1).Where (a => !a.StartsWith ("--device=")).ToList ();
		if (name != null)
			device = PssSdk.DeviceManager.AvailableDevices.FirstOrDefault (d => d.Id == name || d.Name == name);
		if (files.Count != 1 || device == null) {
			Console.Error.WriteLine ("Usage: pss debug [--device=ID|NAME] SOLUTION");
			return 2;
		}

		var solution = Services.ProjectService.ReadWorkspaceItem (new ConsoleProgressMonitor (), files [0]) as Solution;
		var project = solution == null ? null : solution.StartupItem as PssProject;
		if (project == null) {
			Console.Error.WriteLine ("No pss project to start in {0}", files [0]);
			return 2;
		}
		var conf = project.GetConfiguration (new SolutionConfigurationSelector (solution.DefaultConfigurationId));
		var cmd = new PssExecutionCommand (conf.AppName, conf.CompiledOutputName.ParentDirectory, device, null);

		var engine = typeof (PssProject).Assembly.GetTypes ()
			.Where (t => typeof (IDebuggerEngine).IsAssignableFrom (t) && !t.IsAbstract)
			.Select (t => (IDebuggerEngine) Activator.CreateInstance (t, true))
			.FirstOrDefault (e => e.CanDebugCommand (cmd));
		if (engine == null) {
			Console.Error.WriteLine ("No debugger can debug on {0}", device.Name);
			return 1;
		}

		Console.WriteLine ("Debugging {0} on {1} with {2}", cmd.AppName, device.Name, engine.GetType ().Name);
		bool connected = DebuggingService.Run (engine, cmd, Console.Out, Console.Error);
		Console.WriteLine ("Session ended");
		return connected ? 0 : 1;
	}
}
