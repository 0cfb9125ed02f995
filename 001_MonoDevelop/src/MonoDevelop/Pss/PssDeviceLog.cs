/*
 * A dock pad widget that streams the log of the IDE's current default device into a LogView, with
 * a title and a Refresh button on the toolbar. It follows the device manager's
 * DefaultDeviceChanged from realization until destruction. Each switch cancels the running read. A
 * device without HasLog leaves no selection and shows "Log missing". A read is an IAsyncOperation
 * that writes text into the view; switching, refreshing or completion clears it through
 * CancelOperation, which prints a stop notice.
 */
using System;

using Gtk;

using Mono.Addins;
using MonoDevelop.Components.Docking;
using MonoDevelop.Components.Extensions;
using MonoDevelop.Core;
using MonoDevelop.Ide;
using MonoDevelop.Ide.Gui.Components;
using MonoDevelop.Pss.Devices;

namespace MonoDevelop.Pss
{
	public class PssDeviceLog : Gtk.Bin
	{
		private LogView logView;
		private IAsyncOperation currentOperation;

		private Label titleLabel;

		private PssDevice selectedDevice;

		public PssDeviceLog (MonoDevelop.Ide.Gui.IPadWindow container)
		{
			AccelGroupAttacher.Attach (this);
			DockItemToolbar tb = container.GetToolbar (PositionType.Top);
			titleLabel = new Label{ Xalign = 0 };
			var button = new Button { Label = AddinManager.CurrentLocalizer.GetString ("Refresh") };
			tb.Add (titleLabel);
			tb.Add (button);
			button.Clicked += OnRefreshClicked;
			logView = new LogView ();
			this.Add (logView);
			tb.ShowAll ();
			ShowAll ();
		}

		protected override void OnRealized () {
			base.OnRealized ();
			// Subscribes only once realized, then syncs with the current default because earlier
			// changes were missed.
			PssSdk.DeviceManager.DefaultDeviceChanged += OnDefaultDeviceChanged;
			UpdateDefaultDevice (PssSdk.DeviceManager.DefaultDevice);
		}
		private void OnDefaultDeviceChanged(object sender, DefaultDeviceChangedEventArgs e) {
			UpdateDefaultDevice (e.Device);
		}

		private void UpdateDefaultDevice (PssDevice dev) {
			// Matching by Id means a new object for the same device doesn't restart the read; with
			// no selection every change proceeds.
			if (selectedDevice != null && selectedDevice.Id == dev.Id) {
				// Nothing to update
				return;
			}

			CancelOperation ();
			
			if (dev.HasLog) {
				selectedDevice = dev;
				UpdateLog ();
			} else {
				selectedDevice = null;
			}

			if (selectedDevice == null) {
				titleLabel.Text = AddinManager.CurrentLocalizer.GetString ("Log missing");
			} else {
				titleLabel.Text = AddinManager.CurrentLocalizer.GetString ("Log on {0}", selectedDevice.Name);
			}
		}

		private void CancelOperation () {
			if (currentOperation == null) return;

			var operation = currentOperation;
			// Clearing the field before Cancel means a nested CancelOperation, for example from a
			// completion callback, finds nothing and returns.
			currentOperation = null;

			logView.WriteConsoleLogText ("Stopped reading log\n");
			operation.Cancel ();
		}

		private void UpdateLog () {
			logView.Clear ();
			logView.WriteConsoleLogText ("Reading log...\n");
			// The device pushes log text straight into the view through WriteText.
			currentOperation = selectedDevice.ReadLog (logView.WriteText);
			currentOperation.Completed += UpdateLogCompleted;
		}

		// A Bin lays out no child of its own: the log view takes the pad's whole size.
		protected override void OnSizeRequested (ref Requisition requisition)
		{
			requisition = logView.SizeRequest ();
		}

		protected override void OnSizeAllocated (Gdk.Rectangle allocation)
		{
			base.OnSizeAllocated (allocation);
			logView.SizeAllocate (allocation);
		}

		protected override void OnDestroyed ()
		{
			base.OnDestroyed ();
			// Stops the read and unsubscribes so the manager no longer calls into a destroyed
			// widget.
			CancelOperation ();
			PssSdk.DeviceManager.DefaultDeviceChanged -= OnDefaultDeviceChanged;
		}

		private void OnRefreshClicked (object sender, EventArgs e) {
			// Without a device that has a log there is nothing to read again.
			if (selectedDevice == null) return;

			CancelOperation ();
			UpdateLog ();
		}

		private void UpdateLogCompleted (IAsyncOperation op) {
			CancelOperation ();
		}
	}
}
