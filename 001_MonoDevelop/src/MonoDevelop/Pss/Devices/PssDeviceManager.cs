/*
 * Keeps the list of target devices for the IDE: a fixed Windows entry is always first, followed by
 * the online Android devices reported by an adb tracker, then the Vita devices listed natively.
 * Android tracker updates and USB device-change notifications both lead to RefreshDevices, which
 * under a lock rebuilds the array, reuses existing device objects by Id, calls OnRemoved on
 * dropped ones and adjusts the default device. DeviceListChanged and DefaultDeviceChanged
 * listeners run on the GUI thread. Under a separate lock it also tracks the Id of the last Android
 * device with a ready port forward, which is cleared once that device leaves the list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

using MonoDevelop.Ide;
using MonoDevelop.Pss.Android;
using MonoDevelop.Pss.Vita;
using MonoDevelop.Pss.Windows;

using Mono.AndroidTools;

namespace MonoDevelop.Pss.Devices
{
	public class PssDeviceManager : IDisposable
	{
		private enum DeviceRefreshOperation
		{
			Add = 0,
			Remove = 1,
			Update = 2
		}

		private PssDevice windowsDummyDevice;
		private AndroidDeviceManager adm;
		private PssDevice[] availableDevices;
		private PssDevice defaultDevice;

		/// <summary>
		/// Starts empty so a refresh before any native listing sizes the array on Android devices
		/// alone.
		/// </summary>
		private Belravel.Pss.PssDevice[] vitaDevices = new Belravel.Pss.PssDevice[0];

		private DeviceNotificationWindow vitaDevicesWatcher;

		private EventHandler<DefaultDeviceChangedEventArgs> defaultDeviceChanged;
		private EventHandler<DeviceListChangedEventArgs> listChanged;

		public PssDeviceManager ()
		{
			windowsDummyDevice = new PssWindowsDevice ();
			defaultDevice = windowsDummyDevice;
			availableDevices = new[] { windowsDummyDevice };

			adm = new AndroidDeviceManager (PssSdk.AdbExe);
			adm.StartTracker ();
			// Android changes rebuild the list from the cached Vita array without listing Vita
			// devices again.
			adm.DevicesUpdated += (sender, e) => RefreshDevices (DeviceRefreshOperation.Update, false);

			// The adb tracker is disposed when the IDE exits; Dispose below only releases the
			// watcher.
			IdeApp.Exited += (sender, e) => adm.Dispose ();

			vitaDevicesWatcher = new DeviceNotificationWindow (new Guid[0]);
			vitaDevicesWatcher.DevicesChanged += (sender, e) => {
				// Only device names that contain both markers cause a Vita refresh; arrival maps
				// to Add and departure to Remove, which drive the default-device restore in
				// InternalRefreshDevices.
				if (e.Name.IndexOf("piUsbCtrl", StringComparison.OrdinalIgnoreCase) > 0 && e.Name.IndexOf("$dev", StringComparison.OrdinalIgnoreCase) > 0) {
					RefreshVitaDevices (e.Arrived ? DeviceRefreshOperation.Add : DeviceRefreshOperation.Remove, true);
				} else if (e.Name.IndexOf("4fdd76fd", StringComparison.OrdinalIgnoreCase) > 0 && e.Name.IndexOf("$dev", StringComparison.OrdinalIgnoreCase) > 0) {
					RefreshVitaDevices (e.Arrived ? DeviceRefreshOperation.Add : DeviceRefreshOperation.Remove, false);
				}
			};

			// Fills the list once at construction, before any notification arrives.
			RefreshVitaDevices (DeviceRefreshOperation.Update, true);
		}

		private void RefreshVitaDevices (DeviceRefreshOperation op, bool isVitaTry) {
			// The native listing runs outside the lock; InternalRefreshDevices then reads this
			// field.
			vitaDevices = Belravel.Pss.PssDevice.ListDevices ();

			RefreshDevices (op, isVitaTry);
		}

		public PssDevice DefaultDevice {
			get { return defaultDevice; }
		}

		internal void SetDefaultDevice (PssDevice value) {
			// A null default falls back to the Windows entry; the change event is raised even if
			// the value is the same.
			PssDevice newDefaultDevice = value ?? windowsDummyDevice;
			defaultDevice = newDefaultDevice;

			SetDefaultDeviceInternal (newDefaultDevice);
		}

		private void RefreshDevices (DeviceRefreshOperation op, bool isVitaTry) {
			lock (this) {
				InternalRefreshDevices (op, isVitaTry);
			}
		}

		private void InternalRefreshDevices (DeviceRefreshOperation op, bool isVitaTry) {
			IList<AndroidDevice> androidDevices = adm.Devices;
			Belravel.Pss.PssDevice[] nativeVitaDevices = vitaDevices;

			int onlineAndroidCount = 0;
			foreach (var dev in androidDevices) {
				if (dev.IsOnline) {
					onlineAndroidCount++;
				}
			}

			// One slot per online Android device, one per Vita device and one for the Windows
			// entry: 3 Android devices with 2 online plus 1 Vita gives 4 slots.
			var allDevices = new PssDevice[onlineAndroidCount + nativeVitaDevices.Length + 1];
			int count = 0;

			allDevices [count++] = windowsDummyDevice;

			for (int i = 0; i < androidDevices.Count; i++) {
				if (androidDevices [i].IsOnline) {
					allDevices [count++] = new PssAndroidDevice (androidDevices [i]);
				}
			}

			for (int i = 0; i < nativeVitaDevices.Length; i++) {
				allDevices [count++] = new PssVitaDevice (nativeVitaDevices [i]);
			}

			var removalCandidates = new Dictionary<string, PssDevice> ();

			// Starts at 1 because the Windows entry is never a removal candidate; duplicate Ids
			// collapse to the last one.
			for (int i = 1; i < availableDevices.Length; i++) {
				PssDevice dev = availableDevices [i];

				removalCandidates [dev.Id] = dev;
			}

			for (int i = 1; i < allDevices.Length; i++) {
				string id = allDevices[i].Id;
				PssDevice knownDevice;
				if (removalCandidates.TryGetValue (id, out knownDevice)) {
					// A known device stays a removal candidate only when it was online and its new
					// counterpart is not, so it still gets OnRemoved.
					if (!knownDevice.IsOnline || allDevices[i].IsOnline) {
						removalCandidates.Remove (id);
					}
					// Reusing the known object keeps per-device state, and keeps the default
					// device's identity stable.
					allDevices [i] = knownDevice;
					var vitaDevice = allDevices [i] as PssVitaDevice;
					if (vitaDevice != null) {
						vitaDevice.ResetRemoved ();
					}
				}
			}

			availableDevices = allDevices;

			// OnRemoved runs after the new array is in place.
			foreach (var removalDevice in removalCandidates.Values) {
				removalDevice.OnRemoved ();
			}

			var previousDefaultDevice = defaultDevice;
			// When the last Vita device leaves, a Vita default is remembered. On the next Add with
			// a Vita present it is restored; SetAvailableDevices then swaps it for the new object
			// with the same Id.
			if (op == DeviceRefreshOperation.Remove && nativeVitaDevices.Length == 0) {
				lastVitaRemovedDevice = defaultDevice as PssVitaDevice;
			} else if (op == DeviceRefreshOperation.Add && nativeVitaDevices.Length > 0 && lastVitaRemovedDevice != null) {
				defaultDevice = lastVitaRemovedDevice;
			} else {
				lastVitaRemovedDevice = null;
			}

			SetAvailableDevices (allDevices);
			// Compares with the default from before the refresh, so a fallback made in
			// SetAvailableDevices is also announced.
			if (defaultDevice != previousDefaultDevice)
				SetDefaultDeviceInternal (defaultDevice);
		}

		public IList<PssDevice> AvailableDevices {
			get { return availableDevices; }
		}

		public void Refresh () {
			// The rebuilt list arrives later through the DevicesUpdated handler.
			adm.RestartAdbServer (null);
		}

		private void SetDefaultDeviceInternal(PssDevice defaultDevice) {
			var handler = defaultDeviceChanged;
			if (handler == null) return;

			// The handler was copied before dispatch, so a later unsubscribe doesn't affect this
			// call.
			DispatchService.GuiDispatch (delegate {
				handler (this, new DefaultDeviceChangedEventArgs (defaultDevice));
			});
		}

		public event EventHandler<DefaultDeviceChangedEventArgs> DefaultDeviceChanged {
			add { defaultDeviceChanged += value; }
			remove { defaultDeviceChanged -= value; }
		}

		private void SetAvailableDevices (IList<PssDevice> value) {
			if (defaultDevice != null && !value.Contains (defaultDevice)) {
				// A default missing from the list is replaced by the entry with the same Id,
				// otherwise by the Windows entry at index 0.
				defaultDevice = value.FirstOrDefault (dev => dev.Id == defaultDevice.Id) ?? value [0];
			}

			ResetReadyForward (value);

			var handler = listChanged;
			if (handler == null) return;

			DispatchService.GuiDispatch (delegate {
				handler (this, new DeviceListChangedEventArgs (value));
			});
		}

		public event EventHandler<DeviceListChangedEventArgs> DeviceListChanged {
			add { listChanged += value; }
			remove { listChanged -= value; }
		}

		public void Dispose () {
			if (vitaDevicesWatcher != null) {
				vitaDevicesWatcher.Dispose ();
				vitaDevicesWatcher = null;
			}
		}

		/// <summary>
		/// Keeps the forwarded Id only while a device with that Id is listed; otherwise it is
		/// cleared.
		/// </summary>
		private void ResetReadyForward (IList<PssDevice> availableDevices) {
			lock (readyForwardLock) {
				foreach (PssDevice dev in availableDevices) {
					if (dev.Id == readyForwardId) {
						// Setting the available devices at a bad time may reset the ready forward
						// This seems to happen on Windows mostly (when first listing the devices)
						// So skip resetting whenever an android device is set as available
						return;
					}
				}
				readyForwardId = null;
			}
		}

		public bool AndroidDeviceIsLastForwarded (MonoDevelop.Pss.Android.PssAndroidDevice device) {
			return readyForwardId == device.Id;
		}

		public void SetLastForwardedAndroidDevice(MonoDevelop.Pss.Android.PssAndroidDevice device) {
			lock (readyForwardLock) {
				// While not tracking, the call has no effect and a null device doesn't clear the
				// Id.
				if (adm.IsTracking) {
					// It makes sense to reset only if we track, otherwise it will always get overwritten
					readyForwardId = device == null ? null : device.Id;
				}
			}
		}

		/// <summary>
		/// Whether the last listing of an Android device's port forwards succeeded; null before one.
		/// </summary>
		public ForwardsState Forwards { get; } = new ForwardsState ();

		public class ForwardsState
		{
			public bool? Success { get; set; }
		}

		private object readyForwardLock = new object();
		private string readyForwardId = null;

		private MonoDevelop.Pss.Vita.PssVitaDevice lastVitaRemovedDevice = null;
	}
}
