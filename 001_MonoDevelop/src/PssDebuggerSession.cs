/*
 * Debugging on the simulator: the session listens for the app's debugger agent on the start info's
 * loopback port (PssDebuggerStartInfo, shared with Android) and starts the app on the command's
 * device as a run without a console does.
 */
using Mono.Debugging.Client;
using Mono.Debugging.Soft;

sealed class PssDebuggerSession : SoftDebuggerSession
{
	protected override void OnRun (DebuggerStartInfo startInfo)
	{
		var si = (PssDebuggerStartInfo) startInfo;
		var cmd = si.ExecutionCommand;
		StartListening (si);
		si.Device.RunApp (cmd.AppName, cmd.GetPackage (si.Device.RequiredPackageKind), false, null);
	}
}
