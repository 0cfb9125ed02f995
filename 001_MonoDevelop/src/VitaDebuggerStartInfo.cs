/*
 * Carries the target Vita device and execution command for a debug session and pairs them with a
 * new PssDebuggerStartArgs, whose BeginConnect casts the start info back to this type to read the
 * device name and app name.
 */
using Mono.Debugging.Client;
using Mono.Debugging.Soft;
using MonoDevelop.Core;
using MonoDevelop.Pss;
using MonoDevelop.Pss.Vita;

sealed class VitaDebuggerStartInfo : SoftDebuggerStartInfo
{
	PssVitaDevice device;
	PssExecutionCommand executionCommand;
	
	public VitaDebuggerStartInfo (PssVitaDevice device, PssExecutionCommand executionCommand)
		: base (new PssDebuggerStartArgs ())
	{
		SetVitaDevice (device);
		SetExecutionCommand (executionCommand);
	}

	public PssVitaDevice GetVitaDevice ()
	{
		return device;
	}

	void SetVitaDevice (PssVitaDevice value)
	{
		device = value;
	}

	public PssExecutionCommand GetExecutionCommand ()
	{
		return executionCommand;
	}

	void SetExecutionCommand (PssExecutionCommand value)
	{
		executionCommand = value;
	}
}
