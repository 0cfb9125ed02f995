/*
 * Implements the "debugger" command. It parses -d and -q, resolves an app name and package from
 * the remaining arguments through PackageUploadCommand.ResolveInput, and then hands them to
 * ProjectResolver.RunOnDevice. It therefore shares the upload, run and cleanup steps of the "run"
 * command; only the debug flag changes how the app is started.
 */
using System;
using System.Collections.Generic;

using Mono.Options;

using MonoDevelop.Core;
using MonoDevelop.Pss.Devices;
using MonoDevelop.Pss.Tools;

sealed class DebuggerCommand : ICommand
{
	OptionSet options;

	bool debug;
	bool quiet;

	public DebuggerCommand ()
	{
		options = new OptionSet ()
			.Add ("d|debug", (v) => debug = true)
			.Add ("q|quiet", (v) => quiet = true);
	}

	public string CommandName {
		get { return "debugger"; }
	}

	public string GetDescription ()
	{
		return "Run the PSM app in the debugger on a PSP";
	}
	
	public void PrintUsage ()
	{
		Console.WriteLine ("  pss debugger [-q] [-build-only]");
		Console.WriteLine ("Options:");
		options.WriteOptionDescriptions (Console.Out);
	}

	public CommandResult Run (PssDevice device, string[] args)
	{
		List<string> extra_args;

		try {
			// Unlike "run", the number of leftover arguments is not limited here; all of them go
			// to ResolveInput.
			extra_args = options.Parse (args);
		} catch (OptionException ex) {
			Console.Error.WriteLine ("Error processing command line: " + ex.Message);
			return CommandResult.InvalidOptions;
		}

		using (var monitor = new ToolConsoleProgressMonitor (quiet)) {
			try {
				string app_name;
				string package;

				CommandResult retval = PackageUploadCommand.ResolveInput (monitor, extra_args, out app_name, out package);
				if (retval != CommandResult.Success)
					return retval;

				// Without -d, this runs exactly like a plain run with a console attached; with -d,
				// no console is passed.
				return ProjectResolver.RunOnDevice (monitor, device, app_name, package, debug);
			} catch (Exception ex) {
				monitor.ReportError (null, ex);
				return CommandResult.UnhandledException;
			}
		}
	}
}
