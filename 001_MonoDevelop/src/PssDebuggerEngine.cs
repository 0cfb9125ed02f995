/*
 * Lets the MonoDevelop debugger handle PSM execution commands, but only those aimed at the Windows
 * simulator device. It creates a PssDebuggerSession and builds start info from the command's
 * default target and its user assembly paths. Attaching to running processes is not supported.
 */
using System;

using Mono.Debugging.Client;

using MonoDevelop.Core;
using MonoDevelop.Core.Execution;
using MonoDevelop.Debugger;
using MonoDevelop.Debugger.Soft;
using MonoDevelop.Pss;

sealed class PssDebuggerEngine : IDebuggerEngine
{
	public bool CanDebugCommand (ExecutionCommand cmd)
	{
		var pss_cmd = cmd as PssExecutionCommand;

		// we can debug only the windows device
		return pss_cmd != null && pss_cmd.DefaultTarget is MonoDevelop.Pss.Windows.PssWindowsDevice;
	}

	public DebuggerSession CreateSession ()
	{
		return new PssDebuggerSession ();
	}

	public ProcessInfo[] GetAttachableProcesses ()
	{
		throw new NotSupportedException ();
	}

	public DebuggerStartInfo CreateDebuggerStartInfo (ExecutionCommand cmd)
	{
		// The direct cast assumes the command already passed CanDebugCommand; any other command
		// type throws InvalidCastException.
		var pcmd = (PssExecutionCommand) cmd;
		var dsi = new PssDebuggerStartInfo (pcmd.DefaultTarget, pcmd);
		SoftDebuggerEngine.SetUserAssemblyNames (dsi, pcmd.UserAssemblyPaths);

		return dsi;
	}
}
