/*
 * Implements the "app-remove" command. It accepts exactly one app name and checks that the device
 * can remove apps by name. It then starts the removal, blocks until it completes, and turns the
 * finished operation into a command result with the same reporter used after uploads.
 */
using System;

using MonoDevelop.Core;
using MonoDevelop.Core.ProgressMonitoring;
using MonoDevelop.Pss.Devices;
using MonoDevelop.Pss.Tools;

sealed class AppRemoveCommand : ICommand
{
	public string CommandName {
		get { return "app-remove"; }
	}

	public string GetDescription ()
	{
		return "Remove an app installed on the device";
	}

	public void PrintUsage ()
	{
		Console.WriteLine ("  pss app-remove APPNAME");
	}

	public CommandResult Run (PssDevice device, string[] args)
	{
		if (args.Length != 1) {
			Console.Error.WriteLine ("This command requires an app name");
			return CommandResult.BadCommandLine;
		}

		if (!device.CanRemoveNamedApp) {
			Console.Error.WriteLine ("This device does not support uninstalling apps by name.");
			return CommandResult.CommandNotSupported;
		}

		// The monitor is built with quiet set to false, so progress output is always shown for
		// this command.
		using (var monitor = new ToolConsoleProgressMonitor (false)) {
			IAsyncOperation op = device.RemoveNamedApp (args [0]);
			
			// The operation is tied to the monitor only while it is being waited on; the group is
			// disposed as soon as the wait ends.
			using (new AggregatedOperationMonitor (monitor, op))
				op.WaitForCompleted ();

			return KillAllAppsCommand.ReportResult (monitor, op);
		}
	}
}
