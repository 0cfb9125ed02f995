/*
 * Runs a bool-returning delegate on its own thread, started in the constructor, and exposes it as
 * an IAsyncOperation. When the delegate ends, completion is flagged under a lock and the Completed
 * handlers run on that thread. Cancel aborts the thread.
 */
using System;
using System.Threading;
using MonoDevelop.Core;


sealed class ThreadAsyncOperation : IAsyncOperation
{
	Thread thread;
	bool cancelRequested;
	Func<bool> action;
	bool success;
	bool completed;
	OperationHandler handler;
	Exception ex;

	public ThreadAsyncOperation (string threadName, bool isBackground, Func<bool> action)
	{
		this.action = action;
		this.thread = new Thread (Job) {
			Name = threadName,
			IsBackground = isBackground,
		};
		thread.Start ();
	}

	void Job ()
	{
		try {
			this.success = action ();
		} catch (ThreadAbortException tex) {
			if (!cancelRequested)
				SetError (tex);
			Thread.ResetAbort ();
		} catch (Exception ex) {
			SetError (ex);
		}

		var handler = this.handler;
		lock (this) {
			this.completed = true;
			handler = this.handler;
		}
		try {
			if (handler != null)
				handler (this);
		} catch (Exception ex) {
			LoggingService.LogError ("Error in async operation handler", ex);
		}
	}

	public event OperationHandler Completed
	{
		// The thread may finish before anyone subscribes, so a handler added after completion is
		// called at once.
		add {
			bool complete;
			lock (this) {
				complete = IsCompleted;
				handler += value;
			}
			if (complete)
				value (this);
		}
		remove
		{
			lock (this) {
				handler -= value;
			}
		}
	}

	public void Cancel ()
	{
		cancelRequested = true;
		thread.Abort ();
	}

	public void WaitForCompleted ()
	{
		thread.Join ();
	}

	public bool IsCompleted {
		get {
			return completed;
		}
	}

	public bool Success {
		get {
			return completed && !cancelRequested && success;
		}
	}

	public bool SuccessWithWarnings {
		get {
			return success;
		}
	}

	public Exception GetError ()
	{
		return ex;
	}

	void SetError (Exception value)
	{
		ex = value;
	}
}
