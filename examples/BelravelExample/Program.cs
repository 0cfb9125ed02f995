/*
 * A sample run of the Belravel API from start to end on one device. It prints every device with
 * its Guid, name and online state, then picks the first online one, by exact name when one is
 * given. The package goes to example.psdp in the temp directory, and the Edata copy is written
 * beside it. The console callback is set before connecting and kept alive past the end of the
 * connection.
 */
using System;
using System.IO;
using System.Linq;
using Belravel.Psm;
using Edata = Belravel.PsmT.Edata;
using BelravelPsmEdataType = Belravel.PsmT.BelravelPsmEdataType;

// Packs an app folder, installs it on a device, launches it with its console output shown,
// kills and uninstalls it, then writes an Edata copy of one of its files.
// Usage: BelravelExample APP_FOLDER [DEVICE_NAME]
static class Program
{
    static int Main(string[] args)
    {
        if (args.Length < 1)
        {
            Console.Error.WriteLine("usage: BelravelExample APP_FOLDER [DEVICE_NAME]");
            // A missing folder argument exits with 2, while no usable device exits with 1.
            return 2;
        }

        PsmDevice[] devices = PsmDevice.ListDevices();
        foreach (PsmDevice device in devices)
            Console.WriteLine("{0} {1} ({2})", device.Guid, device.Name, device.Online ? "online" : "offline");

        // With one argument any online device will do; with a name, an offline device of that name
        // is passed over, so an offline "DEV1" and no other match gives exit code 1.
        PsmDevice target = devices.FirstOrDefault(d => d.Online && (args.Length < 2 || d.Name == args[1]));
        if (target == null)
        {
            Console.Error.WriteLine("no online device");
            return 1;
        }

        string package = Path.Combine(Path.GetTempPath(), "example.psdp");
        PsmDevice.CreatePackage(package, args[0]);
        Console.WriteLine("packed {0}", package);

        PsmDeviceConsoleCallback output = message => Console.Write("[app] " + message);
        PsmDevice.SetConsoleCallback(output);
        // The using block disposes the connection even when a step throws, after the explicit
        // Disconnect on the normal path.
        using (PsmDeviceConnection connection = target.Connect())
        {
            connection.InstallApp(package, "example");
            Console.WriteLine("installed example on {0}", target.Name);
            // All three launch flags are false and the argument string is "hello"; the kill
            // follows as soon as LaunchApp returns.
            connection.LaunchApp("example", false, false, false, "hello");
            connection.KillRunningApps();
            connection.UninstallApp("example");
            Console.WriteLine("uninstalled example");
            connection.Disconnect();
        }
        // Keeps output reachable at least until here, past the last use of the connection.
        GC.KeepAlive(output);

        // First throws if APP_FOLDER holds no files; files in subfolders are not considered, and
        // the order is whatever GetFiles returns.
        string first = Directory.GetFiles(args[0]).First();
        // For example, a first file "main.exe" gives "main.exe.edata" in the temp directory and
        // the path "/Application/main.exe".
        string edata = Path.Combine(Path.GetTempPath(), Path.GetFileName(first) + ".edata");
        Edata.Encrypt(first, edata, "/Application/" + Path.GetFileName(first), BelravelPsmEdataType.Standard, null, 0, null, 0);
        Console.WriteLine("encrypted {0}", edata);
        return 0;
    }
}
