// Stand-in for the IDE host's debugger API (MonoDevelop.Debugger, MonoDevelop.Debugger.Soft) over
// the real Mono.Debugging libraries.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Mono.Debugging.Client;
using Mono.Debugging.Soft;
using MonoDevelop.Core.Execution;

namespace MonoDevelop.Debugger
{
	public interface IDebuggerEngine
	{
		bool CanDebugCommand (ExecutionCommand command);
		DebuggerSession CreateSession ();
		ProcessInfo[] GetAttachableProcesses ();
		DebuggerStartInfo CreateDebuggerStartInfo (ExecutionCommand command);
	}
}

namespace MonoDevelop.Debugger.Soft
{
	public static class SoftDebuggerEngine
	{
		// The assemblies among the paths that exist become the session's user code.
		public static void SetUserAssemblyNames (SoftDebuggerStartInfo dsi, IList<string> files)
		{
			if (files != null)
				dsi.UserAssemblyNames = files.Where (File.Exists).Select (AssemblyName.GetAssemblyName).ToList ();
		}
	}
}
