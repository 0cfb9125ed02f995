/*
 * Chooses Vita targets for debugging. Commands whose default target is a PssVitaDevice get a
 * VitaDebuggerSession and a VitaDebuggerStartInfo built from that device and command, with the
 * command's user assembly paths set on it.
 */
using System;
using MonoDevelop.Core.Execution;
using MonoDevelop.Debugger;
using MonoDevelop.Debugger.Soft;
using Mono.Debugging.Backend;
using MonoDevelop.Pss;
using MonoDevelop.Pss.Android;
using Mono.Debugging.Client;
using MonoDevelop.Pss.Vita;

sealed class VitaDebuggerEngine: IDebuggerEngine
{
	public bool CanDebugCommand(ExecutionCommand command)
	{
		var pssCmd = command as PssExecutionCommand;
		return pssCmd != null && pssCmd.DefaultTarget is PssVitaDevice;
	}

	public DebuggerSession CreateSession()
	{
		return new VitaDebuggerSession();
	}

	public ProcessInfo[] GetAttachableProcesses()
	{
		throw new NotSupportedException();
	}

	public DebuggerStartInfo CreateDebuggerStartInfo(ExecutionCommand command)
	{
		var pssCommand = (PssExecutionCommand)command;
		// The cast throws when the default target is not a Vita device, as it would be if
		// CanDebugCommand had not been checked first.
		var si = new VitaDebuggerStartInfo((PssVitaDevice)pssCommand.DefaultTarget, pssCommand);
		SoftDebuggerEngine.SetUserAssemblyNames(si, pssCommand.UserAssemblyPaths);
		return si;
	}
}
