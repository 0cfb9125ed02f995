using System;
using System.Linq;

using MonoDevelop.Pss;

sealed partial class DeviceComboBox
{
	// The user's choice in the combo becomes the default device; a change of the devices or of
	// the default device fills the combo again.
	void onDeviceChanged (object sender, EventArgs e)
	{
		if (sender != Combo)
			onDeviceChanged ();
		else if (!updating && devices != null && Combo.Active >= 0 && Combo.Active < devices.Count)
			PssSdk.DeviceManager.SetDefaultDevice (devices [Combo.Active]);
	}

	void onDeviceChanged ()
	{
		updating = true;
		try {
			devices = PssSdk.DeviceManager.AvailableDevices;
			((Gtk.ListStore) Combo.Model).Clear ();
			foreach (var device in devices)
				Combo.AppendText (device.Name);
			var current = PssSdk.DeviceManager.DefaultDevice;
			Combo.Active = devices.ToList ().FindIndex (d => current != null && d.Id == current.Id);
		} finally {
			updating = false;
		}
	}
}
