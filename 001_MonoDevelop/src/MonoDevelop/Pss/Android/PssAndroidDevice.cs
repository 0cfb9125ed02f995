/*
 * Represents one Android handset as a PSS deployment target and turns each device request into an
 * adb operation on the wrapped AndroidDevice. Apps are uploaded as unsigned files under a fixed
 * root on the device. They are launched through one shared launcher activity, with the app name
 * passed as an intent extra, so run, kill and remove requests all act on that launcher and its
 * directories. Upload starts its operation before returning it; the other methods return their
 * operations as constructed.
 */
using System;
using System.Text;
using Mono.AndroidTools;
using Mono.AndroidTools.DeviceDiscovery;
using MonoDevelop.Core;
using MonoDevelop.Core.Execution;
using MonoDevelop.Pss.Devices;
using Mono.AndroidTools.Adb;
using MonoDevelop.Core.Logging;
using Mono.AndroidTools.AdbOperations;
using Mono.Addins;

namespace MonoDevelop.Pss.Android
{
	public class PssAndroidDevice : PssDevice
	{
		AndroidDevice dev;
		
		public PssAndroidDevice (AndroidDevice device)
		{
			this.dev = device;
		}
		
		public AndroidDevice AndroidDevice {
			get { return dev; }
		}
		
		public override string Id {
			// The adb ID gets a prefix, so an ID of emulator-5554 gives android-emulator-5554.
			get { return "android-" + dev.ID; }
		}
		
		public override string Name {
			get { return AddinManager.CurrentLocalizer.GetString ("Android device at {0}", dev.ID); }
		}

		public override bool RequiresUpload {
		    get { return true; }
		}

		public override PssDevicePackageKind RequiredPackageKind {
		    get { return PssDevicePackageKind.UnsignedFiles; }
		}

		public override IAsyncOperation Upload (IProgressMonitor monitor, string appName, string package)
		{
		    // The operation is started here, so the caller receives one that is already running.
		    var op = new PssAndroidUploadOperation (monitor, this, appName, package);
            op.Start ();
		    return op;
		}

		public override IAsyncOperation ReadLog (Action<string> writer)
		{
			return new AdbTrackLogOperation (dev, writer);
		}
		
		public override bool HasLog {
			get { return true; }
		}
		
		public static string GetAppInstallRoot ()
		{
			return "/data/pss";
		}
		
		public static string GetAppInstallDirectory (string appName)
		{
			// For appName Foo this gives /data/pss/Foo.
			return GetAppInstallRoot () + "/" + appName;
		}
		
		public static string GetStartAppCommand (string appName)
		{
			return "am start -a android.intent.action.MAIN -n mono.pss.launcher.pss/.AppLauncherActivity -e AppName "
				+ ProcessArgumentBuilder.Quote (appName) + StringDecryptor.DecodeString (1767185795);
		}

		public static string GetStartAppCommand (string appName, string debugOption)
		{
			return "am start -a android.intent.action.MAIN -n mono.pss.launcher.pss/.AppLauncherActivity -e AppName "
				+ ProcessArgumentBuilder.Quote (appName) + " -e AppOptions " + ProcessArgumentBuilder.Quote(debugOption)
				+ StringDecryptor.DecodeString (1767185795);
		}

		public static string GetAppProcessName (string appName)
		{
		    // Every app gets this process name because each one is launched through the same
		    // launcher activity, so appName does not change the result.
		    return "mono.pss.launcher.pss";
		}

		public override bool CanKillAllPssApps {
			get { return true; }
		}

		public override IAsyncOperation KillAllPssApps ()
		{
		    return new AdbShellOperation (dev, "monodrd kill // ");
		}
		
		public override IAsyncOperation RunApp (string appName, string package, bool track, IConsole console)
		{
			// Without tracking, only the start command is returned. With tracking, it is wrapped
			// in an AndroidProcess that follows the launcher process, gets the console writers
			// (both null when no console is given) and gets a callback that calls KillAllPssApps.
			var launch = new AdbShellOperation (dev, GetStartAppCommand (appName));
			if (!track)
				return launch;

			Action<string> reportOut = null, reportErr = null;
			if (console != null) {
				reportOut = new Action<string> (console.Out.Write);
				reportErr = new Action<string> (console.Error.Write);
			}

			return new AndroidProcess (dev, GetAppProcessName (appName), reportOut, reportErr, launch,
			                           (pid, data) => KillAllPssApps ());
		}

		public override bool CanRemoveNamedApp {
			get { return true; }
		}

		public override IAsyncOperation RemoveNamedApp (string appName)
		{
			var b = new ProcessArgumentBuilder ();
			b.Add ("rm", "-r");
			// Quoting keeps the directory as a single rm argument even when the app name contains
			// spaces.
			b.AddQuoted (GetAppInstallDirectory (appName));
			
			return new AdbShellOperation (dev, b.ToString ());
		}
	}
}
