using System;
using System.Linq;
using System.Threading;

using MonoDevelop.Pss;
using MonoDevelop.Pss.Devices;
using MonoDevelop.Pss.Vita;

sealed partial class PssDebuggerStartArgs
{
	sealed partial class ConnectState
	{
		// The connect is given up: the device link is closed and the device list no longer watched.
		public void OnCancelled ()
		{
			PssSdk.DeviceManager.DeviceListChanged -= DeviceListHandler;
			if (Connection != null)
				Connection.Dispose ();
		}

		// The device went from the list: the connect is cancelled.
		public void OnDeviceListChanged (object sender, DeviceListChangedEventArgs e)
		{
			if (!e.Devices.OfType<PssVitaDevice> ().Any (d => d.GetNativeDevice ().Name == Args.DeviceName))
				Args.CancelSource.Cancel ();
		}
	}

	sealed partial class ConnectAsyncResult
	{
		public void SetComplete (Exception error)
		{
			lock (this) {
				Error = error;
				completed = true;
				if (wh != null)
					((ManualResetEvent) wh).Set ();
			}
			if (Callback != null)
				Callback (this);
		}
	}
}
