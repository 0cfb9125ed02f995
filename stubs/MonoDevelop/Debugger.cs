// Stand-in for the IDE host's debugger API (MonoDevelop.Debugger, MonoDevelop.Debugger.Soft) over
// the real Mono.Debugging libraries.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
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

	// The IDE's debugger service, for one command on the engine that said it can debug it: the
	// engine makes the start info and the session, which runs until its target exits. The output
	// gets the connected VM and the target's output, the error writer the debugger's errors.
	public static class DebuggingService
	{
		// True once a VM connected.
		public static bool Run (IDebuggerEngine engine, ExecutionCommand command, TextWriter output, TextWriter error)
		{
			var startInfo = engine.CreateDebuggerStartInfo (command);
			var exited = new ManualResetEvent (false);
			var reported = new ManualResetEvent (false);
			bool connected = false;
			using (var session = engine.CreateSession ()) {
				session.ExceptionHandler = ex => {
					error.WriteLine ("Debugger error: {0}", ex.InnerException ?? ex);
					reported.Set ();
					return true;
				};
				session.OutputWriter = (isStderr, text) => (isStderr ? error : output).Write (text);
				session.TargetReady += delegate {
					var vm = ((SoftDebuggerSession) session).VirtualMachine;
					output.WriteLine ("Connected to VM {0} (protocol {1}.{2})", vm.Version.VMVersion, vm.Version.MajorVersion, vm.Version.MinorVersion);
					connected = true;
				};
				session.TargetExited += delegate { exited.Set (); };
				session.Run (startInfo, new DebuggerSessionOptions { EvaluationOptions = EvaluationOptions.DefaultOptions });
				exited.WaitOne ();
				// A session that fails to start exits before it reports why.
				if (!connected)
					reported.WaitOne (1000);
			}
			return connected;
		}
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
