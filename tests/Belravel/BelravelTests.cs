using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Belravel.Psm;
using Xunit;
using Edata = Belravel.PsmT.Edata;
using EdataType = Belravel.PsmT.BelravelPsmEdataType;
using EdataException = Belravel.PsmT.BelravelPsmEdataException;

// The device stand-in reads its folder from the process environment: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Makes a device folder for the native device stand-in and points BELRAVEL_DEVICE_DIR at it.
public sealed class DeviceFolder : IDisposable
{
	/// <summary>
	/// A new Guid in "N" form (32 hex digits, no hyphens) makes each instance's root unique, so no
	/// test sees another test's devices.
	/// </summary>
	public readonly string Root = Path.Combine(Path.GetTempPath(), "devices-" + Guid.NewGuid().ToString("N"));

	public DeviceFolder()
	{
		Directory.CreateDirectory(Root);
		// The variable is set only after the folder exists, so any ListDevices call inside the
		// using block reads this folder.
		Environment.SetEnvironmentVariable("BELRAVEL_DEVICE_DIR", Root);
	}

	public string Add(string name, bool online)
	{
		string dir = Path.Combine(Root, name);
		Directory.CreateDirectory(dir);
		File.WriteAllText(Path.Combine(dir, "name"), name);
		File.WriteAllText(Path.Combine(dir, "guid"), Guid.NewGuid().ToString());
		File.WriteAllText(Path.Combine(dir, "online"), online ? "1" : "0");
		return dir;
	}

	public void Dispose()
	{
		Environment.SetEnvironmentVariable("BELRAVEL_DEVICE_DIR", null);
		Directory.Delete(Root, true);
	}
}

public class BelravelTests
{
	/// <summary>
	/// app.exe holds the 4-byte text "body", which is where the 4 in the package assertion comes
	/// from.
	/// </summary>
	static string MakePackage(string root)
	{
		string app = Path.Combine(root, "app");
		Directory.CreateDirectory(Path.Combine(app, "Application"));
		File.WriteAllText(Path.Combine(app, "Application", "app.exe"), "body");
		string package = Path.Combine(root, "app.psdp");
		PsmDevice.CreatePackage(package, app);
		return package;
	}

	[Fact]
	public void ListsDevicesWithNameAndOnlineState()
	{
		using (var folder = new DeviceFolder())
		{
			folder.Add("VitaA", true);
			folder.Add("VitaB", false);
			var devices = PsmDevice.ListDevices();
			// The expected order is VitaA, then VitaB, and each Online value comes from the
			// device's online file ("1" gives True).
			Assert.Equal(new[] { "VitaA:True", "VitaB:False" }, devices.Select(d => d.Name + ":" + d.Online));
			Assert.All(devices, d => Assert.Equal(PsmDeviceType.PsVita, d.Type));
		}
	}

	[Fact]
	public void ConnectsAndDisconnects()
	{
		using (var folder = new DeviceFolder())
		{
			folder.Add("VitaA", true);
			var connection = PsmDevice.ListDevices()[0].Connect();
			Assert.True(connection.IsValid);
			connection.Disconnect();
			Assert.False(connection.IsValid);
		}
	}

	[Fact]
	public void InstallsLaunchesWithConsoleOutputKillsAndUninstalls()
	{
		using (var folder = new DeviceFolder())
		{
			string dir = folder.Add("VitaA", true);
			var lines = new List<string>();
			PsmDevice.SetConsoleCallback(lines.Add);
			using (var connection = PsmDevice.ListDevices()[0].Connect())
			{
				connection.InstallApp(MakePackage(folder.Root), "demo");
				Assert.True(File.Exists(Path.Combine(dir, "apps", "demo")));
				// The "-x" argument reappears in the console line "demo started -x".
				connection.LaunchApp("demo", true, false, false, "-x");
				Assert.StartsWith("demo", File.ReadAllText(Path.Combine(dir, "running")));
				connection.KillRunningApps();
				Assert.False(File.Exists(Path.Combine(dir, "running")));
				connection.UninstallApp("demo");
				Assert.False(File.Exists(Path.Combine(dir, "apps", "demo")));
			}
			// Only launch and kill send console lines, and each line ends with "\n"; install and
			// uninstall add nothing to this list.
			Assert.Equal(new[] { "demo started -x\n", "demo killed\n" }, lines);
		}
	}

	[Fact]
	public void PackageHoldsTheFolderAndEdataIsWritten()
	{
		using (var folder = new DeviceFolder())
		{
			string package = MakePackage(folder.Root);
			// The package stores each file as its forward-slash relative path, then its byte
			// length, then its contents, all separated by newlines.
			Assert.Contains("Application/app.exe\n4\nbody", File.ReadAllText(package));

			string output = Path.Combine(folder.Root, "app.edata");
			Edata.Encrypt(Path.Combine(folder.Root, "app", "Application", "app.exe"), output, "/Application/app.exe", EdataType.Standard, null, 0, null, 0);
			Assert.StartsWith("EDATA1\n/Application/app.exe\n", File.ReadAllText(output));
			// The output starts with the EDATA1 header and the given path, and it must not hold
			// the plain contents.
			Assert.DoesNotContain("body", File.ReadAllText(output));
		}
	}

	[Fact]
	public void FailingStatusesRaiseWithTheirCode()
	{
		using (var folder = new DeviceFolder())
		{
			folder.Add("VitaA", true);
			folder.Add("VitaB", false);
			var devices = PsmDevice.ListDevices();
			// The unchecked cast makes the code a negative int: 0x8001000C is 2147549196, and
			// subtracting 2^32 gives -2147418100. The message must contain that decimal form.
			Assert.Contains(unchecked((int)0x8001000C).ToString(), Assert.Throws<PsmDeviceException>(() => devices[1].Connect()).Message);
			using (var connection = devices[0].Connect())
			{
				Assert.Contains(unchecked((int)0x80010003).ToString(), Assert.Throws<PsmDeviceException>(() => connection.UninstallApp("absent")).Message);
				Assert.Throws<PsmDeviceException>(() => connection.LaunchApp("absent", false, false, false, null));
				// The device's "name" file is not a package, so installing it must fail.
				Assert.Throws<PsmDeviceException>(() => connection.InstallApp(Path.Combine(folder.Root, "VitaA", "name"), "bad"));
			}
			// CreatePackage in the PsmT namespace raises that namespace's own PsmDeviceException
			// when the source folder is missing.
			Assert.Throws<Belravel.PsmT.PsmDeviceException>(() => Belravel.PsmT.PsmDevice.CreatePackage(Path.Combine(folder.Root, "p"), Path.Combine(folder.Root, "none")));
			Assert.Contains(unchecked((int)0x80010004).ToString(), Assert.Throws<EdataException>(() => Edata.Encrypt(Path.Combine(folder.Root, "none"), Path.Combine(folder.Root, "out"), "/x", EdataType.Standard, null, 0, null, 0)).Message);
		}
	}

	// The IDE add-in's twin of the library: its failures name the device and the status.
	[Fact]
	public void PssTwinFailingStatusesRaiseDeviceExceptions()
	{
		using (var folder = new DeviceFolder())
		{
			string guid = File.ReadAllText(Path.Combine(folder.Add("VitaA", true), "guid"));
			var connection = Belravel.Pss.PssDevice.ListDevices()[0].Connect();
			// Unlike the Psm messages, this one names the device by the guid read from its folder
			// and gives the status in hex form.
			Assert.Contains(guid + ", error 0x80010004", Assert.Throws<Belravel.Pss.PssDeviceException>(() => connection.InstallApp(Path.Combine(folder.Root, "none"), "a")).Message);
			connection.Disconnect();
			// A second Disconnect on the same connection raises instead of doing nothing.
			Assert.Throws<Belravel.Pss.PssDeviceException>(() => connection.Disconnect());
			Assert.Contains("0x80010004", Assert.Throws<Belravel.Pss.PssDeviceException>(() => Belravel.Pss.PssDevice.CreatePackage(Path.Combine(folder.Root, "p"), Path.Combine(folder.Root, "none"))).Message);
		}
	}

	[Fact]
	public void ClosedConnectionsRefuseUse()
	{
		using (var folder = new DeviceFolder())
		{
			folder.Add("VitaA", true);
			var device = PsmDevice.ListDevices()[0];
			var disposed = device.Connect();
			disposed.Dispose();
			// After Dispose, calls on the connection throw ObjectDisposedException.
			Assert.Throws<ObjectDisposedException>(() => disposed.KillRunningApps());
			var disconnected = device.Connect();
			disconnected.Disconnect();
			Assert.Throws<ObjectDisposedException>(() => disconnected.InstallApp("p", "a"));
			// Disconnecting again raises PsmDeviceException, not ObjectDisposedException, even
			// though other calls after Disconnect raise ObjectDisposedException.
			Assert.Throws<PsmDeviceException>(() => disconnected.Disconnect());
		}
	}

	[Fact]
	public void UnreadableDeviceFolderFailsTheList()
	{
		Environment.SetEnvironmentVariable("BELRAVEL_DEVICE_DIR", "/nonexistent-device-folder");
		try
		{
			// A device folder that does not exist makes the listing throw rather than return
			// empty.
			Assert.Throws<PsmDeviceException>(() => PsmDevice.ListDevices());
		}
		finally
		{
			Environment.SetEnvironmentVariable("BELRAVEL_DEVICE_DIR", null);
		}
		// With the variable unset, the listing is empty rather than an error.
		Assert.Empty(PsmDevice.ListDevices());
	}
}
