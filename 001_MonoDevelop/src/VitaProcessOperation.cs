/*
 * Tracks an app running on a Vita device as a process operation. While it runs, device console
 * output goes to the given console. It completes once the device is removed or, after Cancel, once
 * all apps are killed. Completion happens only once, releases WaitForCompleted and then calls the
 * Completed handlers.
 */
using System;
using System.Threading;

using MonoDevelop.Core.Execution;
using MonoDevelop.Core;

using Belravel.Pss;
using MonoDevelop.Pss.Vita;

sealed class VitaProcessOperation : IProcessAsyncOperation
{	
	ManualResetEvent waitEvent = new ManualResetEvent (false);
	
	PssVitaDevice device;
	IConsole console;
	PssDeviceConsoleCallback callback;
	OperationHandler completeCallback;
	bool completed;
	bool success;
	
	public VitaProcessOperation (PssVitaDevice device, IConsole console)
	{
		//set up debugger output callback
		this.console = console;
		this.device = device;
		this.device.Removed += HandleDeviceDisconnected;
		this.callback = new PssDeviceConsoleCallback (console.Out.Write);
		// The console callback is set through a static method, and it is cleared again on
		// completion or dispose.
		PssDevice.SetConsoleCallback (this.callback);
	}
	
	
	void HandleDeviceDisconnected (object sender, EventArgs e)
	{
		OnCompleted ();
	}
	
	public int ExitCode {
		get {
			return 0;
		}
	}
	
	public int ProcessId {
		get {return 0;}
	}
	
	public void Dispose ()
	{
		// After completion, OnCompleted has already detached the handler and cleared the callback.
		if (completed)
			return;
		
		device.Removed -= HandleDeviceDisconnected;
		PssDevice.SetConsoleCallback (null);
	}
	
	void OnCompleted () 
	{
		OperationHandler handler;
		
		// The lock makes a second call return early, so device removal and a finished kill cannot
		// both complete the operation.
		lock (this) {
			if (completed)
				return;
			IsCompleted = true;
			Success = true;
		}
		
		device.Removed -= HandleDeviceDisconnected;
		
		Thread.Sleep (200);
		
		//stop the log before the waiter goes on and disposes the console
		PssDevice.SetConsoleCallback (null);
		
		waitEvent.Set ();
		
		handler = completeCallback;
		if (handler != null)
			handler (this);
	}

	void OnCompleted (IAsyncOperation op)
	{
		OnCompleted ();
	}
//***PROCESS INTERFACE IMPLEMENTATION*******************************************
	public event OperationHandler Completed {
		add {
			OperationHandler h = completeCallback;
			OperationHandler h2;
			// Lock-free add: it retries if another thread changed completeCallback between the
			// read and the swap. Unlike the thread-based operation, a handler added after
			// completion is not called.
			do {
				h2 = h;
				h = System.Threading.Interlocked.CompareExchange (ref completeCallback, h2 + value, h2);
			} while (h != h2);
		}
		remove {
			OperationHandler h = completeCallback;
			OperationHandler h2;
			do {
				h2 = h;
				h = System.Threading.Interlocked.CompareExchange (ref completeCallback, h2 - value, h2);
			} while (h != h2);
		}
	}

	public void Cancel ()
	{
		device.KillAllPssApps ().Completed += OnCompleted;
	}

	public void WaitForCompleted ()
	{
		waitEvent.WaitOne ();
	}

	public bool IsCompleted {
		get {
			return completed;
		}
		private set {
			completed = value;
		}
	}

	public bool Success {
		get {
			return success;
		}
		private set {
			success = value;
		}
	}
	
	public bool SuccessWithWarnings {
		get {
			return Success;
		}
	}
}
