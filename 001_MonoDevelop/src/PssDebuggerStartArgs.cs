/*
 * Connects the soft debugger to a Vita device on a background thread. It polls WMI until the
 * device's USB disk appears, opens the device with retries, and then hands the connection to the
 * Mono debugger. BeginConnect returns a ConnectAsyncResult at once, and the worker fills in its
 * VirtualMachine or Error for EndConnect to read. CancelConnect signals the result's
 * CancellationTokenSource, and each polling loop checks that token between attempts.
 */
using System;
using System.IO;
using System.Threading;
using System.Management;

using MonoDevelop.Pss;
using MonoDevelop.Pss.Devices;
using MonoDevelop.Pss.Vita;

using Mono.Debugger.Soft;
using Mono.Debugging.Soft;

sealed partial class PssDebuggerStartArgs : SoftDebuggerStartArgs, ISoftDebuggerConnectionProvider
{
	public PssDebuggerStartArgs ()
	{
	}

	public override ISoftDebuggerConnectionProvider ConnectionProvider {
		get { return this; }
	}

	#region ISoftDebuggerConnectionProvider implementation

	/// <summary>
	/// Throws InvalidCastException unless dsi is a VitaDebuggerStartInfo; the device name and app
	/// name are read here, on the caller's thread.
	/// </summary>
	public IAsyncResult BeginConnect (Mono.Debugging.Client.DebuggerStartInfo dsi, AsyncCallback callback)
	{
		var startInfo = (VitaDebuggerStartInfo)dsi;
		
		var args = new ConnectAsyncResult {
			AppName = startInfo.GetExecutionCommand ().AppName,
			Callback = callback,
			DeviceName = startInfo.GetVitaDevice ().GetNativeDevice ().Name,
		};
		var thread = new Thread (DoConnect) {
			IsBackground = true,
			Name = "Debugger Connect",
		};
		thread.Start (args);
		return args;
	}

	/// <summary>
	/// This is the thread entry point: an exception from the connect steps is passed to SetComplete
	/// instead of escaping the thread.
	/// </summary>
	void DoConnect (object state)
	{
		var conn = (ConnectAsyncResult)state;
		
		try {
			DoConnect (conn);
			conn.SetComplete (null);
		} catch (Exception ex) {
			conn.SetComplete (ex);
		}
	}

	void DoConnect (ConnectAsyncResult conn)
	{
		var connectState = new ConnectState ();
		connectState.Args = conn;
		connectState.Provider = this;
		
		// wait for the device if it went offline
		var t = connectState.Args.CancelSource.Token;
		// Blocks until the device shows up or the token is cancelled; on cancellation it returns
		// null and nothing has been connected yet.
		string devId = GetDeviceIdByName (t, connectState.Args.DeviceName);
		if (t.IsCancellationRequested)
			return;

		connectState.Connection = TryConnect (t, devId);
		if (t.IsCancellationRequested) {
			connectState.OnCancelled ();
			return;
		}
			
		// From here on, a later cancel runs OnCancelled through the token.
		t.Register (connectState.OnCancelled);
		
		connectState.DeviceListHandler = connectState.OnDeviceListChanged;
		PssSdk.DeviceManager.DeviceListChanged += connectState.DeviceListHandler;
		
		// Stores the connected VM on the result, where EndConnect reads it.
		connectState.Args.VirtualMachine = Mono.Debugger.Soft.VirtualMachineManager.Connect (connectState.Connection, null, null);
	}

	string GetPnpDeviceIdPart (string name)
	{
		return StringDecryptor.DecodeString (1767182160) + name;
	}

	/// <summary>
	/// Each pass scans all disk drives for one whose PNPDeviceID contains the prefix plus the name
	/// (case-insensitive), whose InterfaceType mentions USB and which has a non-empty SerialNumber;
	/// that serial becomes the device id. A pass with no match waits 100 ms and checks the token
	/// before scanning again.
	/// </summary>
	string GetDeviceIdByName (CancellationToken t, string name)
	{
		ManagementClass wmiGatherer = new ManagementClass("Win32_DiskDrive");
		string pnpIdPart = GetPnpDeviceIdPart (name);
		
		using (wmiGatherer)
		while (true) {
			using (var instances = wmiGatherer.GetInstances())
			foreach(ManagementBaseObject obj in instances) using (obj) {
				if((obj.GetPropertyValue("PNPDeviceID") as string).IndexOf(pnpIdPart, StringComparison.OrdinalIgnoreCase) == -1)
					continue;
 
				var type = obj.GetPropertyValue("InterfaceType") as string;
				if(type == null || !type.Contains("USB"))
					continue;
				
				var devId = obj.GetPropertyValue("SerialNumber") as string;
				if (!string.IsNullOrEmpty (devId))
					return devId;
			}
			System.Threading.Thread.Sleep (100);
			if (t.IsCancellationRequested)
				return null;
		}
	}

	ConnectJob TryConnect (CancellationToken t, string devId)
	{
		int tryCount = 0;
		while (true) {
			var vitaDev = CreateDevice (devId);
			try {
				vitaDev.Initialize ();
				vitaDev.EnableDebugPrintPort (true);
				vitaDev.EnableDebugInterruptPort (true);
				return new ConnectJob (vitaDev);
			} catch (IOException) {
				vitaDev.Dispose ();
				// Gives up after about ten seconds: each failure adds 50, so the 201st IOException
				// (201 × 50 = 10050) is rethrown.
				if (++tryCount * 50 > 10000)
					throw;
			}
			if (t.IsCancellationRequested)
				return null;
			Thread.Sleep (50);
		}
	}

	VitaTargetDevice CreateDevice (string devId)
	{
		return new VitaTargetDevice (devId);
	}

	public void EndConnect (IAsyncResult result, out Mono.Debugger.Soft.VirtualMachine vm, out string appName)
	{
		var args = (ConnectAsyncResult)result;
		// Rethrows a failure from the worker thread on the caller's thread.
		if (args.Error != null)
			throw args.Error;
		vm = args.VirtualMachine;
		appName = args.AppName;
	}

	public void CancelConnect (IAsyncResult result)
	{
		ConnectAsyncResult args = (ConnectAsyncResult) result;
		args.CancelSource.Cancel ();
	}

	public bool ShouldRetryConnection (Exception ex)
	{
		return false;
	}

	#endregion

	sealed partial class ConnectState {
		public ConnectJob Connection;
		public EventHandler<DeviceListChangedEventArgs> DeviceListHandler;
		public PssDebuggerStartArgs Provider;
		public ConnectAsyncResult Args;
	}
	
	sealed partial class ConnectAsyncResult : IAsyncResult {
		public string DeviceName;
		public string AppName;
		public VirtualMachine VirtualMachine;
		public Exception Error;
		public AsyncCallback Callback;
		WaitHandle wh;
		bool completed;
		object state;
		public CancellationTokenSource CancelSource = new CancellationTokenSource ();
		
		#region IAsyncResult implementation

		public bool IsCompleted {
			get { return completed; }
		}

		public object AsyncState {
			get { return state; }
		}

		public WaitHandle AsyncWaitHandle {
			get {
				lock (this) {
					return wh ?? (wh = new ManualResetEvent (IsCompleted));
				}
			}
		}

		public bool CompletedSynchronously {
			get { return false; }
		}
		#endregion
	}
}
