/*
 * Wraps a native device as an IDE device that needs a Psspac package uploaded. All instances share
 * one static connection. GetConnection reuses it while it is valid and belongs to this device;
 * otherwise it disposes it and connects again. Callers hold the shared lock around GetConnection.
 * Removal disposes the connection if it belongs to this device and marks the device removed, which
 * stops app kills until ResetRemoved.
 */
namespace MonoDevelop.Pss.Vita {
	using Mono.Addins;
	using MonoDevelop.Core;
	using MonoDevelop.Core.Execution;
	using PssDevice = Belravel.Pss.PssDevice;
	using PssDeviceConnection = Belravel.Pss.PssDeviceConnection;

	public class PssVitaDevice : Devices.PssDevice
	{
		private PssDevice device;
		private bool isRemoved = false;
		/// <summary>
		/// Static, so at most one device keeps a connection at a time; guarded by locker.
		/// </summary>
		private static PssDeviceConnection connection;
		private static object locker = new object();

		internal PssVitaDevice(PssDevice device)
		{
			this.device = device;
		}

		internal PssDevice GetNativeDevice()
		{
			return device;
		}

		public override string Id
		{
			get { return device.Guid.ToString(); }
		}

		public override string Name
		{
			get
			{
				return AddinManager.CurrentLocalizer.GetString("{0} (download mode)", device.Name);
			}
		}

		public override bool IsOnline
		{
			get
			{
				return device.Online;
			}
		}

		public override bool CanRemoveNamedApp
		{
			get
			{
				return true;
			}
		}

		public override bool CanKillAllPssApps
		{
			get
			{
				return true;
			}
		}

		public override bool RequiresUpload
		{
			get
			{
				return true;
			}
		}

		public override Devices.PssDevicePackageKind RequiredPackageKind
		{
			get { return Devices.PssDevicePackageKind.Psspac; }
		}

		public void ResetRemoved()
		{
			this.isRemoved = false;
		}

		/// <summary>
		/// Takes no lock itself; every caller holds locker.
		/// </summary>
		private PssDeviceConnection GetConnection()
		{
			if(connection != null && connection.IsValid)
			{
				if(device.Guid == connection.Device.Guid)
				{
					return connection;
				}
				connection.Dispose();
			}
			connection = device.Connect();
			return connection;
		}

		protected internal override void OnRemoved()
		{
			this.isRemoved = true;
			lock(locker)
			{
				// Compares device IDs so removing one device leaves another device's live
				// connection alone.
				if(connection != null && this.device.Guid == connection.Device.Guid)
				{
					connection.Dispose ();
					connection = null;
				}
			}
			base.OnRemoved();
		}

		public override IAsyncOperation RunApp(string appName, string package, bool track, IConsole console)
		{
			ThreadAsyncOperation launchOperation =
				new ThreadAsyncOperation("PSS: Launching the app from download mode", true,
												() => {
				lock(locker)
				{
					GetConnection().LaunchApp(appName, false, false, false, null);
				}
				return true;
			});

			if(!track)
			{
				return launchOperation;
			}
			else
			{
				return new VitaProcessOperation(this, console);
			}
		}

		public override IAsyncOperation RemoveNamedApp(string appName)
		{
			return new ThreadAsyncOperation("PSS: Removing the root app", true, () => {
				lock(locker)
				{
					GetConnection().UninstallApp(appName);
				}
				return true;
			});
		}

		public override IAsyncOperation KillAllPssApps()
		{
			return new ThreadAsyncOperation("PSS: Killing all apps", true, () => {
				return KillApps();
			});
		}

		public override IAsyncOperation Upload(IProgressMonitor monitor, string appName, string package)
		{
			return new ThreadAsyncOperation("PSS: Uploading the app", true, () => {
				lock(locker)
				{
					GetConnection().InstallApp(package, appName);
				}
				return true;
			});
		}

		public void StartDebugger(string appName)
		{
			lock(locker)
			{
				GetConnection().LaunchApp(appName, true, false, false, null);
				// Dropping the shared reference makes the next GetConnection open a fresh
				// connection.
				connection = null;
			}
		}

		private bool KillApps()
		{
			// A removed device reports failure without opening a connection.
			if(isRemoved)
				return false;
			lock(locker)
			{
				GetConnection().KillRunningApps();
			}
			return true;
		}
	}
}
