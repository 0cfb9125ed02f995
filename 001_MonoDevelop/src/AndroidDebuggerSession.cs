/*
 * The Android session's steps: once the adb steps of OnRun are done, the session listens for the
 * debugger and starts the app with the debugger agent pointed at the forwarded port. A failed or
 * cancelled step ends the session; the end cancels what still runs.
 */
using Mono.Debugging.Client;
using Mono.Debugging.Soft;

using MonoDevelop.Core;
using MonoDevelop.Pss;
using MonoDevelop.Pss.Android;

using AdbOperations = Mono.AndroidTools.AdbOperations;

sealed partial class AndroidDebuggerSession
{
	AndroidStartInfo startInfo;

	AdbOperations.ChainedAsyncOperationSequence AsyncOperationManager {
		get { return operations; }
	}

	bool Exited {
		get { return HasExited; }
	}

	// The step has nothing to go on with: it and the steps after it are cancelled.
	void SetCancelled (IAsyncOperation op)
	{
		if (op != null)
			op.Cancel ();
		operations.Cancel ();
	}

	void HandleOperationCompleted (IAsyncOperation op)
	{
		if (isCleaningUp)
			return;
		if (HasExited || !op.Success) {
			CleanUp ();
			if (!HasExited)
				OnTargetEvent (new TargetEventArgs (TargetEventType.TargetExited));
		} else if (op is AdbOperations.AdbForwardPortOperation) {
			PssSdk.DeviceManager.SetLastForwardedAndroidDevice ((PssAndroidDevice) startInfo.Device);
		} else if (op == operations) {
			StartListening (startInfo);
			var port = ((SoftDebuggerRemoteArgs) startInfo.StartArgs).DebugPort;
			clientListenerOperation = new AdbOperations.AdbShellOperation (device, PssAndroidDevice.GetStartAppCommand (
				startInfo.ExecutionCommand.AppName, "--debugger-agent=transport=dt_socket,address=127.0.0.1:" + port));
		} else if (!(op is AdbOperations.AdbShellOperation)) {
			PssSdk.DeviceManager.Forwards.Success = op.Success;
		}
	}

	void CleanUp ()
	{
		if (isCleaningUp)
			return;
		isCleaningUp = true;
		if (operations != null && !operations.IsCompleted)
			operations.Cancel ();
		if (clientListenerOperation != null && !clientListenerOperation.IsCompleted)
			clientListenerOperation.Cancel ();
	}
}
