/*
 * Drives the main window against fake devices in a VcgFolder, pressing its buttons and reading its
 * private controls through reflection helpers. One test runs connect, pack, install, launch, kill
 * and uninstall in order, because each step needs what the one before left in the device folder.
 * The other feeds WM_DEVICECHANGE messages into WndProc and records which notifier events fire.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using TalvaVel.Tools;
using TalvaVel.Vita;
using Xunit;

public class MainFormTests
{
	/// <summary>
	/// Controls are private fields of the form, so these helpers fetch them by field name; a
	/// misspelt name fails with a null reference rather than a clear error.
	/// </summary>
	static string Text(Form f, string control) { return Vcg.Get<Control>(f, control).Text; }
	static void Set(Form f, string control, string text) { Vcg.Get<Control>(f, control).Text = text; }
	static void Click(Form f, string button) { Vcg.Get<Button>(f, button).PerformClick(); }
	static object[] Items(Form f) { return Vcg.Get<ListBox>(f, "deviceList").Items.Cast<object>().ToArray(); }

	// delivers WM_DEVICECHANGE through the form's own message handling, as Windows would
	static void DeviceChange(Form f, int evt, bool header)
	{
		// The 12-byte block is laid out as a DEV_BROADCAST_HDR of three 32-bit fields, the first
		// holding its own size. It is freed only after WndProc returns, since the form may read it
		// during the call.
		IntPtr lParam = header ? Marshal.AllocHGlobal(12) : IntPtr.Zero;
		if (header) { Marshal.WriteInt32(lParam, 12); Marshal.WriteInt32(lParam, 4, 5); Marshal.WriteInt32(lParam, 8, 0); }
		// WndProc is protected, so it is invoked by reflection with a message built for the form's
		// own handle.
		Vcg.Call(typeof(VCg_MainForm), f, "WndProc", Message.Create(f.Handle, 0x0219, (IntPtr)evt, lParam));
		if (header) Marshal.FreeHGlobal(lParam);
	}

	[Fact]
	public void WindowDoesItsJobsOverTheDevice()
	{
		using (VcgFolder dir = new VcgFolder())
		using (VCg_MainForm form = new VCg_MainForm())
		{
			// Add returns the device's folder, which later checks read for installed apps and the
			// running record. The flag sets whether the device reports online.
			string dev = dir.Devices.Add("Vita A", true), package = Path.Combine(dir.Root, "demo.psdp");
			dir.Devices.Add("Vita B", false);
			Directory.CreateDirectory("app");
			File.WriteAllText("app/main.exe", "code");
			Vcg.Lang("fr", "1.8", "<Device>Appareils</Device><INSTALL>INSTALLER</INSTALL><online>en ligne</online><offline>hors ligne</offline><Packed>Emballé</Packed>");
			form.Show();
			Assert.Equal(new object[] { "Vita A (online)", "Vita B (offline)" }, Items(form));
			Assert.Equal("Got device list", Text(form, "statusLabel"));

			form.ChangeLanguage("vclang_fr.xml");
			Assert.Equal("Appareils", Text(form, "devicesGroup"));
			Assert.Equal("INSTALLER", Text(form, "installButton"));
			// The French file has no entry for Refresh, so its English text stays.
			Assert.Equal("Refresh", Text(form, "refreshButton"));
			Click(form, "refreshButton");
			Assert.Equal(new object[] { "Vita A (en ligne)", "Vita B (hors ligne)" }, Items(form));

			Vcg.Get<ListBox>(form, "deviceList").SelectedIndex = 1;
			Click(form, "connectButton");
			Assert.Equal("The device is offline", Text(form, "statusLabel"));
			Vcg.Get<ListBox>(form, "deviceList").SelectedIndex = 0;
			Click(form, "connectButton");
			Assert.Equal("Connected: Vita A", Text(form, "statusLabel"));

			Set(form, "inputBox", Path.Combine(dir.Root, "app"));
			Set(form, "outputFileBox", package);
			// Packing the app folder reports the translated Packed string, and the package then
			// serves as the install source.
			Click(form, "packButton");
			Assert.Equal("Emballé", Text(form, "statusLabel"));

			Set(form, "packageBox", package);
			Set(form, "installNameBox", "demo");
			Click(form, "installButton");
			Assert.Equal("Installed", Text(form, "statusLabel"));
			// Installing copies the package byte for byte into the device's apps folder under the
			// install name.
			Assert.Equal(File.ReadAllBytes(package), File.ReadAllBytes(Path.Combine(dev, "apps", "demo")));

			Set(form, "launchNameBox", "demo");
			Set(form, "argumentsBox", "hello");
			Vcg.Get<CheckBox>(form, "debugCheck").Checked = true;
			Click(form, "launchButton");
			Assert.Equal("Launched", Text(form, "statusLabel"));
			Assert.StartsWith("demo\ndebug", File.ReadAllText(Path.Combine(dev, "running")));
			Click(form, "killButton");
			Assert.Equal("Closed PSM", Text(form, "statusLabel"));
			Assert.Equal("demo started hello\ndemo killed\n", Text(form, "outputBox"));

			Set(form, "uninstallNameBox", "demo");
			Click(form, "uninstallButton");
			Assert.Equal("Uninstalled", Text(form, "statusLabel"));
			Assert.False(File.Exists(Path.Combine(dev, "apps", "demo")));
			// The app is already gone, so the second uninstall fails: the status shows the error
			// and the failure is written to the log file.
			Click(form, "uninstallButton");
			Assert.StartsWith("Error: ", Text(form, "statusLabel"));
			Assert.Contains("Uninstall", File.ReadAllText("error_log_gui.txt"));

			Vcg.Get<CheckBox>(form, "displayCheck").Checked = false;
			Assert.False(Vcg.Get<TextBox>(form, "outputBox").Visible);

			// Marking the device offline and sending a devices-changed message with no data makes
			// the form notice the lost connection and enable Connect again.
			File.WriteAllText(Path.Combine(dev, "online"), "0");
			DeviceChange(form, 0x0007, false); // DBT_DEVNODES_CHANGED
			Assert.Equal("Lost connection to the device", Text(form, "statusLabel"));
			Assert.True(Vcg.Get<Button>(form, "connectButton").Enabled);
		}
	}

	[Fact]
	public void PlugNotifierRaisesDeviceChangedFromWmDeviceChange()
	{
		using (VcgFolder dir = new VcgFolder())
		using (VCg_MainForm form = new VCg_MainForm())
		{
			form.Show();
			DevicePlugNotifier notifier = Vcg.Get<DevicePlugNotifier>(form, "notifier");
			string seen = "";
			notifier.DeviceChanged += (s, e) => seen += e.Added ? "+" : "-";
			notifier.NoDataDeviceChanged += (s, e) => seen += "0";
			dir.Devices.Add("Vita A", true);
			// Arrival both raises DeviceChanged with Added set and refreshes the list, so the
			// device added just before appears.
			DeviceChange(form, 0x8000, true);  // DBT_DEVICEARRIVAL
			Assert.Equal(new object[] { "Vita A (online)" }, Items(form));
			DeviceChange(form, 0x8004, true);  // DBT_DEVICEREMOVECOMPLETE
			DeviceChange(form, 0x0007, false); // DBT_DEVNODES_CHANGED
			Assert.Equal("+-0", seen);
		}
	}
}
