/*
 * Debugging on the simulator: the session listens for the app's debugger and starts the app on
 * the command's device as a run without a console does; ending the session stops the app.
 */
using System.Net;

using Mono.Debugging.Client;
using Mono.Debugging.Soft;

using MonoDevelop.Core;
using MonoDevelop.Pss;
using MonoDevelop.Pss.Devices;

sealed class PssDebuggerStartInfo : SoftDebuggerStartInfo
{
	public PssDebuggerStartInfo (PssDevice device, PssExecutionCommand command)
		: base (new SoftDebuggerListenArgs (command.AppName, IPAddress.Loopback, 10000))
	{
		Device = device;
		ExecutionCommand = command;
	}

	public PssDevice Device { get; private set; }
	public PssExecutionCommand ExecutionCommand { get; private set; }
}

sealed class PssDebuggerSession : SoftDebuggerSession
{
	IAsyncOperation app;

	protected override void OnRun (DebuggerStartInfo startInfo)
	{
		var si = (PssDebuggerStartInfo) startInfo;
		var cmd = si.ExecutionCommand;
		StartListening (si);
		app = si.Device.RunApp (cmd.AppName, cmd.GetPackage (si.Device.RequiredPackageKind), false, null);
	}

	protected override void OnExit ()
	{
		base.OnExit ();
		if (app != null)
			app.Cancel ();
	}
}
