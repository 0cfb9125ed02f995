// Stand-in for the IDE host's core API (MonoDevelop.Core and its Execution, ProgressMonitoring,
// Assemblies and Logging namespaces): the members the add-in calls, with plain behaviour.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using MonoDevelop.Core.Execution;

namespace MonoDevelop.Core
{
	public interface IApplication
	{
		int Run (string[] arguments);
	}

	public delegate void OperationHandler (IAsyncOperation op);

	public interface IAsyncOperation
	{
		event OperationHandler Completed;
		void Cancel ();
		void WaitForCompleted ();
		bool IsCompleted { get; }
		bool Success { get; }
		bool SuccessWithWarnings { get; }
	}

	// An operation that others complete; waiters and Completed handlers are released once.
	public class AsyncOperation : IAsyncOperation
	{
		readonly ManualResetEvent done = new ManualResetEvent (false);
		OperationHandler completed;

		public bool IsCompleted { get; private set; }
		public bool Success { get; private set; }
		public bool SuccessWithWarnings { get { return Success; } }

		public event OperationHandler Completed {
			add { lock (done) { if (!IsCompleted) { completed += value; return; } } value (this); }
			remove { lock (done) completed -= value; }
		}

		public virtual void Cancel ()
		{
			SetCompleted (false);
		}

		public void WaitForCompleted ()
		{
			done.WaitOne ();
		}

		protected void SetCompleted (bool success)
		{
			OperationHandler handler;
			lock (done) {
				if (IsCompleted)
					return;
				Success = success;
				IsCompleted = true;
				handler = completed;
			}
			done.Set ();
			if (handler != null)
				handler (this);
		}
	}

	public delegate void MonitorHandler (IProgressMonitor monitor);

	public interface IProgressMonitor : IDisposable
	{
		TextWriter Log { get; }
		void BeginTask (string name, int totalWork);
		void EndTask ();
		void ReportError (string message, Exception exception);
		bool IsCancelRequested { get; }
		event MonitorHandler CancelRequested;
	}

	public struct FilePath
	{
		readonly string path;

		public FilePath (string path)
		{
			this.path = path;
		}

		public FilePath ParentDirectory { get { return Path.GetDirectoryName (path); } }
		public string FileName { get { return Path.GetFileName (path); } }
		public string FileNameWithoutExtension { get { return Path.GetFileNameWithoutExtension (path); } }

		public FilePath Combine (params string[] paths)
		{
			return Path.Combine (new[] { path }.Concat (paths).ToArray ());
		}

		public override string ToString ()
		{
			return path;
		}

		public static implicit operator string (FilePath file)
		{
			return file.path;
		}

		public static implicit operator FilePath (string path)
		{
			return new FilePath (path);
		}
	}

	public static class Runtime
	{
		public static readonly ProcessService ProcessService = new ProcessService ();

		// Starts the add-in engine, as the IDE does before anything else.
		public static void Initialize (string configDir)
		{
			Mono.Addins.AddinManager.Initialize (configDir);
		}
	}

	public static class LoggingService
	{
		static readonly Logging.ConsoleLogger logger = new Logging.ConsoleLogger ();

		/// <summary>
		/// In this stub an error goes only to the standard error stream, as a line "ERROR: message:
		/// exception"; MonoDevelop's LoggingService instead passes it to each logger registered
		/// with it.
		/// </summary>
		public static void LogError (string message, Exception ex)
		{
			logger.Log ("ERROR", ex == null ? message : message + ": " + ex);
		}
	}
}

namespace MonoDevelop.Core.Logging
{
	public class ConsoleLogger
	{
		public void Log (string level, string message)
		{
			Console.Error.WriteLine ("{0}: {1}", level, message);
		}
	}
}

namespace MonoDevelop.Core.Assemblies
{
	public class TargetFrameworkMoniker
	{
		public TargetFrameworkMoniker (string identifier, string version)
		{
			Identifier = identifier;
			Version = version;
		}

		public string Identifier { get; private set; }
		public string Version { get; private set; }
	}

	public class TargetFramework
	{
		public TargetFramework (TargetFrameworkMoniker id)
		{
			Id = id;
		}

		public TargetFrameworkMoniker Id { get; private set; }
	}
}

namespace MonoDevelop.Core.Execution
{
	public interface IConsole : IDisposable
	{
		TextReader In { get; }
		TextWriter Out { get; }
		TextWriter Error { get; }
		TextWriter Log { get; }
		bool CloseOnDispose { get; }
		event EventHandler CancelRequested;
	}

	public interface IProcessAsyncOperation : IAsyncOperation, IDisposable
	{
		int ExitCode { get; }
		int ProcessId { get; }
	}

	public abstract class ExecutionCommand
	{
		public abstract string CommandString { get; }
	}

	public interface IExecutionHandler
	{
		bool CanExecute (ExecutionCommand command);
		IProcessAsyncOperation Execute (ExecutionCommand command, IConsole console);
	}

	public interface IExecutionMode
	{
		string Name { get; }
		string Id { get; }
		IExecutionHandler ExecutionHandler { get; }
	}

	public interface IExecutionModeSet
	{
		string Name { get; }
		IEnumerable<IExecutionMode> ExecutionModes { get; }
	}

	public class ProcessArgumentBuilder
	{
		readonly StringBuilder args = new StringBuilder ();

		public void Add (params string[] arguments)
		{
			foreach (var arg in arguments)
				args.Append (args.Length > 0 ? " " : "").Append (arg);
		}

		public void AddQuoted (params string[] arguments)
		{
			Add (arguments.Select (Quote).ToArray ());
		}

		public static string Quote (string s)
		{
			return "\"" + s.Replace ("\\", "\\\\").Replace ("\"", "\\\"") + "\"";
		}

		public override string ToString ()
		{
			return args.ToString ();
		}
	}

	public sealed class NullProcessAsyncOperation : AsyncOperation, IProcessAsyncOperation
	{
		public static new readonly NullProcessAsyncOperation Success = new NullProcessAsyncOperation ();

		NullProcessAsyncOperation ()
		{
			SetCompleted (true);
		}

		public int ExitCode { get { return 0; } }
		public int ProcessId { get { return 0; } }

		public void Dispose ()
		{
		}
	}

	public class ProcessService
	{
		public IProcessAsyncOperation StartConsoleProcess (string command, string arguments, string workingDirectory, IConsole console, EventHandler exited)
		{
			return new ProcessWrapper (command, arguments, workingDirectory, console, exited);
		}

		public IProcessAsyncOperation StartProcess (string command, string arguments, string workingDirectory, EventHandler exited)
		{
			return new ProcessWrapper (command, arguments, workingDirectory, null, exited);
		}
	}

	// A started process: its output goes to the console when one is given, and it completes,
	// successful with exit code 0, once the process and its output have ended.
	public class ProcessWrapper : AsyncOperation, IProcessAsyncOperation
	{
		readonly Process process;

		public ProcessWrapper (string command, string arguments, string workingDirectory, IConsole console, EventHandler exited)
		{
			bool redirect = console != null;
			process = new Process { StartInfo = new ProcessStartInfo (command, arguments) {
				WorkingDirectory = workingDirectory, UseShellExecute = false,
				RedirectStandardOutput = redirect, RedirectStandardError = redirect } };
			if (redirect) {
				process.OutputDataReceived += (s, e) => { if (e.Data != null) console.Out.WriteLine (e.Data); };
				process.ErrorDataReceived += (s, e) => { if (e.Data != null) console.Error.WriteLine (e.Data); };
				console.CancelRequested += delegate { Cancel (); };
			}
			process.Start ();
			if (redirect) {
				process.BeginOutputReadLine ();
				process.BeginErrorReadLine ();
			}
			new Thread (() => {
				process.WaitForExit ();
				if (exited != null)
					exited (this, EventArgs.Empty);
				SetCompleted (process.ExitCode == 0);
			}) { IsBackground = true }.Start ();
		}

		public int ExitCode { get { return process.ExitCode; } }
		public int ProcessId { get { return process.Id; } }

		public override void Cancel ()
		{
			if (!IsCompleted)
				process.Kill ();
		}

		public void Dispose ()
		{
			process.Dispose ();
		}
	}
}

namespace MonoDevelop.Core.ProgressMonitoring
{
	[Flags]
	public enum MonitorAction
	{
		WriteLog = 1, ReportError = 2, Tasks = 4, Cancel = 8, Dispose = 16, All = 31,
	}

	// Writes tasks and log lines to the console, errors to its error stream.
	public class ConsoleProgressMonitor : IProgressMonitor
	{
		int indent;
		MonitorHandler cancelRequested;

		/// <summary>
		/// WrapText is stored but never read in this stub, so log lines are written as they come;
		/// in MonoDevelop the console monitor wraps its text to the console width when this is set.
		/// </summary>
		public bool WrapText { get; set; }
		public bool IgnoreLogMessages { get; set; }

		public virtual TextWriter Log {
			get { return IgnoreLogMessages ? TextWriter.Null : Console.Out; }
		}

		public virtual void BeginTask (string name, int totalWork)
		{
			if (!string.IsNullOrEmpty (name))
				Log.WriteLine (new string (' ', indent * 2) + name);
			indent++;
		}

		public virtual void EndTask ()
		{
			indent = Math.Max (0, indent - 1);
		}

		public virtual void ReportError (string message, Exception ex)
		{
			Console.Error.WriteLine ("ERROR: " + (message ?? (ex != null ? ex.Message : "")));
		}

		public bool IsCancelRequested { get; private set; }

		public event MonitorHandler CancelRequested {
			add { cancelRequested += value; }
			remove { cancelRequested -= value; }
		}

		public void Cancel ()
		{
			IsCancelRequested = true;
			var handler = cancelRequested;
			if (handler != null)
				handler (this);
		}

		public virtual void Dispose ()
		{
		}
	}

	// Passes each report to the monitors added for it; a cancel of one added for Cancel cancels this.
	public class AggregatedProgressMonitor : ConsoleProgressMonitor
	{
		readonly List<KeyValuePair<IProgressMonitor, MonitorAction>> monitors = new List<KeyValuePair<IProgressMonitor, MonitorAction>> ();
		readonly TextWriter log;

		public AggregatedProgressMonitor (IProgressMonitor master)
		{
			log = new LogWriter (this);
			AddSlaveMonitor (master, MonitorAction.All);
		}

		public void AddSlaveMonitor (IProgressMonitor monitor, MonitorAction actions)
		{
			monitors.Add (new KeyValuePair<IProgressMonitor, MonitorAction> (monitor, actions));
			if ((actions & MonitorAction.Cancel) != 0)
				monitor.CancelRequested += m => Cancel ();
		}

		IEnumerable<IProgressMonitor> For (MonitorAction action)
		{
			return monitors.Where (m => (m.Value & action) != 0).Select (m => m.Key).ToList ();
		}

		public override TextWriter Log { get { return log; } }

		public override void BeginTask (string name, int totalWork)
		{
			foreach (var m in For (MonitorAction.Tasks))
				m.BeginTask (name, totalWork);
		}

		public override void EndTask ()
		{
			foreach (var m in For (MonitorAction.Tasks))
				m.EndTask ();
		}

		public override void ReportError (string message, Exception ex)
		{
			foreach (var m in For (MonitorAction.ReportError))
				m.ReportError (message, ex);
		}

		public override void Dispose ()
		{
			foreach (var m in For (MonitorAction.Dispose))
				m.Dispose ();
		}

		sealed class LogWriter : TextWriter
		{
			readonly AggregatedProgressMonitor owner;

			public LogWriter (AggregatedProgressMonitor owner)
			{
				this.owner = owner;
			}

			public override Encoding Encoding { get { return Encoding.UTF8; } }

			public override void Write (char value)
			{
				Write (value.ToString ());
			}

			public override void Write (string value)
			{
				foreach (var m in owner.For (MonitorAction.WriteLog))
					m.Log.Write (value);
			}
		}
	}

	// Cancels the operations it holds when the monitor is cancelled, until it is disposed.
	public class AggregatedOperationMonitor : IDisposable
	{
		readonly IProgressMonitor monitor;
		readonly List<IAsyncOperation> operations = new List<IAsyncOperation> ();

		public AggregatedOperationMonitor (IProgressMonitor monitor, params IAsyncOperation[] operations)
		{
			this.monitor = monitor;
			this.operations.AddRange (operations);
			monitor.CancelRequested += OnCancelRequested;
		}

		public void AddOperation (IAsyncOperation operation)
		{
			lock (operations)
				operations.Add (operation);
			if (monitor.IsCancelRequested)
				operation.Cancel ();
		}

		void OnCancelRequested (IProgressMonitor m)
		{
			lock (operations)
				foreach (var op in operations.ToArray ())
					op.Cancel ();
		}

		public void Dispose ()
		{
			monitor.CancelRequested -= OnCancelRequested;
		}
	}
}
