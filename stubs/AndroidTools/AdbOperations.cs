// Stand-in for Mono.AndroidTools' adb operations (see AndroidTools.cs): each one runs on the plain
// device at once, and the chained sequence runs its steps in order on a thread of its own.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Mono.AndroidTools.Adb;
using MonoDevelop.Core;

namespace Mono.AndroidTools.AdbOperations
{
	// An operation over the device that keeps the error which stopped it.
	public class AsyncWrapperOperation : AsyncOperation
	{
		protected AsyncWrapperOperation ()
		{
		}

		internal AsyncWrapperOperation (Action work)
		{
			Run (work);
		}

		protected void Run (Action work)
		{
			try {
				work ();
			} catch (Exception ex) {
				Error = ex;
			}
			SetCompleted (Error == null);
		}

		public Exception Error { get; private set; }
	}

	public class AdbShellOperation : AsyncWrapperOperation
	{
		public AdbShellOperation (AndroidDevice device, string command) : base (() => device.Shell (command))
		{
		}

		internal AdbShellOperation (Action work) : base (work)
		{
		}
	}

	public class AdbGetPackagesOperation : AsyncWrapperOperation
	{
		public AdbGetPackagesOperation (AndroidDevice device)
		{
			Run (() => Result = device.Packages ());
		}

		public List<AndroidInstalledPackage> Result { get; private set; }
	}

	public class AdbInstallPackageOperation : AsyncWrapperOperation
	{
		public AdbInstallPackageOperation (AndroidDevice device, string package) : base (() => device.Install (package))
		{
		}
	}

	public class AdbSyncItemsOperation : AsyncWrapperOperation
	{
		public AdbSyncItemsOperation (AndroidDevice device, AdbSyncDirectory root) : base (() => root.SyncTo (device.Local ("/")))
		{
		}
	}

	// The device's log is what its shell was given.
	public class AdbTrackLogOperation : AsyncWrapperOperation
	{
		public AdbTrackLogOperation (AndroidDevice device, Action<string> writer)
			: base (() => { var log = device.Local ("shell.log"); if (File.Exists (log)) writer (File.ReadAllText (log)); })
		{
		}
	}

	public class AdbForwardPortOperation : AsyncWrapperOperation
	{
		internal AdbForwardPortOperation (AndroidDevice device, int localPort, int remotePort, bool replace)
			: base (() => device.Forward (localPort, remotePort, replace))
		{
		}
	}

	// The process the debugger launched on the device; none found leaves ProcessId null.
	public class AdbGetProcessIdOperation : AsyncWrapperOperation
	{
		internal AdbGetProcessIdOperation (AndroidDevice device, bool wait)
		{
			Run (() => ProcessId = device.ProcessLaunchedByDebugger (wait));
		}

		public string ProcessId { get; private set; }
	}

	public class ChainedAsyncOperation
	{
		public string TaskName { get; set; }
		public string ErrorMessage { get; set; }
		public Func<string> Skip { get; set; }
		public Func<IAsyncOperation> Create { get; set; }
		public Action<IAsyncOperation> Completed { get; set; }

		internal virtual IAsyncOperation Start ()
		{
			return Create ();
		}

		internal virtual void OnCompleted (IAsyncOperation op)
		{
			if (Completed != null)
				Completed (op);
		}
	}

	public class ChainedAsyncOperation<T> : ChainedAsyncOperation where T : IAsyncOperation
	{
		public new Func<T> Create { get; set; }
		public new Action<T> Completed { get; set; }

		internal override IAsyncOperation Start ()
		{
			return Create ();
		}

		internal override void OnCompleted (IAsyncOperation op)
		{
			if (Completed != null)
				Completed ((T) op);
		}
	}

	// Each step in turn: a step whose Skip gives a reason is logged and passed over; a step's task
	// name is shown while it runs; a failed step reports its error message and ends the sequence.
	public class ChainedAsyncOperationSequence : AsyncOperation
	{
		readonly IProgressMonitor monitor;
		readonly ChainedAsyncOperation[] steps;
		bool cancelled;

		public ChainedAsyncOperationSequence (params ChainedAsyncOperation[] steps) : this (null, steps)
		{
		}

		public ChainedAsyncOperationSequence (IProgressMonitor monitor, params ChainedAsyncOperation[] steps)
		{
			this.monitor = monitor;
			this.steps = steps;
		}

		public IAsyncOperation CurrentOperation { get; private set; }

		public void Start ()
		{
			ThreadPool.QueueUserWorkItem (delegate { SetCompleted (RunSteps ()); });
		}

		bool RunSteps ()
		{
			foreach (var step in steps) {
				if (cancelled)
					return false;
				try {
					var reason = step.Skip != null ? step.Skip () : null;
					if (reason != null) {
						if (monitor != null)
							monitor.Log.WriteLine (reason);
						continue;
					}
					if (monitor != null)
						monitor.BeginTask (step.TaskName, 1);
					try {
						var op = CurrentOperation = step.Start ();
						op.WaitForCompleted ();
						if (!op.Success) {
							var wrapper = op as AsyncWrapperOperation;
							throw wrapper != null && wrapper.Error != null ? wrapper.Error : new Exception (step.TaskName + " failed");
						}
						step.OnCompleted (op);
					} finally {
						if (monitor != null)
							monitor.EndTask ();
					}
				} catch (Exception ex) {
					if (monitor != null)
						monitor.ReportError (step.ErrorMessage, ex);
					return false;
				}
			}
			return true;
		}

		public override void Cancel ()
		{
			cancelled = true;
			var op = CurrentOperation;
			if (op != null)
				op.Cancel ();
		}
	}
}
