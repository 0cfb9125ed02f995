/*
 * Implements a command that takes no arguments and runs the device's KillAllPssApps operation, but
 * only on a device that reports it can. The command blocks until that operation completes and then
 * reports the outcome to the console monitor. Its static ReportResult turns any finished operation
 * into Success or Failed, and app-remove reuses it for its own operation.
 */
using System;
using MonoDevelop.Core;
using MonoDevelop.Core.ProgressMonitoring;

using MonoDevelop.Pss.Tools;
using Mono.AndroidTools.AdbOperations;
using MonoDevelop.Pss.Devices;

sealed class KillAllAppsCommand : ICommand
{
	public KillAllAppsCommand ()
	{
	}

	public string CommandName {
		// The name and the description both come from DecodeString with the same id, so they are
		// the same text.
		get { return StringDecryptor.DecodeString (1767185286); }
	}

	public string GetDescription ()
	{
		return StringDecryptor.DecodeString (1767185286);
	}

	public void PrintUsage ()
	{
		Console.WriteLine (StringDecryptor.DecodeString (1767183479));
	}

	public CommandResult Run (PssDevice device, string [] arguments)
	{
		// Any argument at all is rejected, with InvalidArguments rather than the BadCommandLine
		// that app-remove returns.
		if (arguments.Length != 0) {
			Console.Error.WriteLine ("This command does not accept any arguments.");
			return CommandResult.InvalidArguments;
		}
		
		if (!device.CanKillAllPssApps) {
			Console.Error.WriteLine ("Target device is not PssDeviceFlag.Development device.");
			return CommandResult.NotSupported;
		}
		
		using (var monitor = new ToolConsoleProgressMonitor (false)) {
			var op = device.KillAllPssApps ();
			using (new AggregatedOperationMonitor (monitor, op))
				op.WaitForCompleted ();
			return ReportResult (monitor, op);
		}
	}

	/// <summary>
	/// Only a failed operation is reported. When it is an AsyncWrapperOperation that kept an
	/// exception, that exception goes to the monitor; otherwise the report carries none. Either way
	/// the result is Failed.
	/// </summary>
	internal static CommandResult ReportResult (IProgressMonitor monitor, IAsyncOperation op)
	{
		if (!op.Success) {
			var wrapper = op as AsyncWrapperOperation;
			if (wrapper != null && wrapper.Error != null) {
				monitor.ReportError ("Error while listing packages", wrapper.Error);
			} else {
				monitor.ReportError ("Error while listing packages", null);
			}
			return CommandResult.Failed;
		}
		return CommandResult.Success;
	}
}
