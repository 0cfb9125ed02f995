/*
 * Desktop target. It needs no upload and runs the unsigned package files in place, passing the
 * package's belravel_sys/body.bin to runppu.exe from the SDK's bin folder.
 */
namespace MonoDevelop.Pss.Windows {
	using Mono.Addins;
	using MonoDevelop.Core;
	using MonoDevelop.Core.Execution;

	public class PssWindowsDevice : Devices.PssDevice
	{
		public PssWindowsDevice()
		{
		}

		public override string Id
		{
			get { return "default"; }
		}

		public override string Name
		{
			get
			{
				return AddinManager.CurrentLocalizer.GetString("Windows");
			}
		}

		public override IAsyncOperation RunApp(string appName, string package, bool track, IConsole console)
		{
			FilePath program = PssSdk.SdkLocation.Combine("bin", "runppu.exe");
			var args = new ProcessArgumentBuilder();
			string mainPackage = System.IO.Path.Combine(package, "belravel_sys", "body.bin");
			args.AddQuoted(mainPackage);
			string arguments = args.ToString();
			// Untracked runs start detached and report success at once. Tracked runs go through
			// the IDE process service and attach to the console when one is given. The package
			// directory is the working directory in every case.
			if(!track)
			{
				System.Diagnostics.ProcessStartInfo newInfo = new System.Diagnostics.ProcessStartInfo(program, arguments);
				newInfo.WorkingDirectory = package;
				System.Diagnostics.Process.Start(newInfo)?.Dispose();
				return NullProcessAsyncOperation.Success;
			}
			else if(console != null)
			{
				return Runtime.ProcessService.StartConsoleProcess(program, arguments, package, console, null);
			}
			return Runtime.ProcessService.StartProcess(program, arguments,
											package, null);
		}

		public override Devices.PssDevicePackageKind RequiredPackageKind
		{
			get
			{
				return Devices.PssDevicePackageKind.UnsignedFiles;
			}
		}
	}
}
