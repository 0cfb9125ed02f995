/*
 * The Android session's other half. The session listens on its port and the app starts with its
 * debugger agent pointed at that port; the adb steps of OnRun then forward the port, find the
 * process the debugger launched and check the forwards, and the app's agent connects to the
 * listening session. A step that fails or is cancelled, or the target's exit, ends the session and
 * cancels what still runs.
 */
using Mono.Debugging.Soft;

using MonoDevelop.Core;
using MonoDevelop.Pss;
using MonoDevelop.Pss.Android;

using AdbOperations = Mono.AndroidTools.AdbOperations;

sealed partial class AndroidDebuggerSession
{
	PssDebuggerStartInfo startInfo;

	AdbOperations.ChainedAsyncOperationSequence AsyncOperationManager {
		get { return operations; }
	}

	bool Exited {
		get { return HasExited; }
	}

	void StartApp (string appName, SoftDebuggerRemoteArgs args)
	{
		StartListening (startInfo);
		clientListenerOperation = new AdbOperations.AdbShellOperation (device, PssAndroidDevice.GetStartAppCommand (appName,
			"--debugger-agent=transport=dt_socket,address=127.0.0.1:" + args.DebugPort));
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
		if (Exited || !op.Success)
			EndSession ();
		else if (op is AdbOperations.AdbForwardPortOperation)
			PssSdk.DeviceManager.SetLastForwardedAndroidDevice ((PssAndroidDevice) startInfo.Device);
		else if (op != operations && !(op is AdbOperations.AdbShellOperation))
			PssSdk.DeviceManager.Forwards.Success = op.Success;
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
