// The command-line tool through CommandLineApplication.Run, started as its host starts it, on the
// stand-ins: the simulator (runppu under PSS_SDK), an Android device and a Vita kept in folders.
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using Xunit;
using static PssTestHost;

/// <summary>
/// Tests in this collection never run in parallel: Run swaps the process-wide Console writers, and
/// tests share Environment.CurrentDirectory and PssTestHost's device folders.
/// </summary>
[CollectionDefinition ("CommandLine", DisableParallelization = true)]
public class CommandLineCollection
{
}

[Collection ("CommandLine")]
public class CommandLineTests
{
	/// <summary>
	/// android-phone1 names the folder android/phone1, and the Vita id is the text PssTestHost
	/// writes to vita/vita1/guid.
	/// </summary>
	const string Android = "--device=android-phone1", Vita = "--device=01234567-89ab-cdef-0123-456789abcdef";
	const string Kill = "1767185286", PackageUpload = "1767181687", ProjectUpload = "1767181866";

	/// <summary>
	/// Captures stdout and stderr in one writer and returns the raw exit code; the finally restores
	/// the old writers even when Tool.Run throws.
	/// </summary>
	static int Run (out string output, params string[] args)
	{
		TextWriter stdout = Console.Out, stderr = Console.Error, writer = new StringWriter ();
		Console.SetOut (writer);
		Console.SetError (writer);
		try {
			return Tool.Run (args);
		} finally {
			Console.SetOut (stdout);
			Console.SetError (stderr);
			output = writer.ToString ();
		}
	}

	/// <summary>
	/// Drops the output and reads the exit code as a CommandResult.
	/// </summary>
	static CommandResult Run (params string[] args)
	{
		string output;
		return (CommandResult) Run (out output, args);
	}

	[Fact]
	public void NoOrUnknownCommandOrDeviceListsWhatThereIs ()
	{
		string output;
		Assert.Equal ((int) CommandResult.BadCommandLine, Run (out output));
		foreach (var name in new[] { "run", "debugger", "app-remove", Kill, PackageUpload, ProjectUpload })
			Assert.Contains (name + ": ", output);
		Assert.Contains ("pss run [options] [SOLUTION]", output);
		// Unknown commands and options give BadCommandLine, while an unknown device gives
		// InvalidOptions and lists the real devices.
		Assert.Equal (CommandResult.BadCommandLine, Run ("nope"));
		Assert.Equal (CommandResult.BadCommandLine, Run ("--other", "run"));
		Assert.Equal ((int) CommandResult.InvalidOptions, Run (out output, "--device=nope", "run"));
		Assert.Contains ("android-phone1", output);
	}

	// Ctrl+C as Mono hands it to Console.CancelKeyPress; true when the process keeps running.
	static bool CtrlC ()
	{
		// Mono keeps the CancelKeyPress subscribers in this private field; with none subscribed
		// there is no delegate to call.
		var handlers = (ConsoleCancelEventHandler) typeof (Console).GetField ("cancel_event", BindingFlags.NonPublic | BindingFlags.Static).GetValue (null);
		// The event args have no public constructor, so the non-public one taking the key is used.
		var args = (ConsoleCancelEventArgs) Activator.CreateInstance (typeof (ConsoleCancelEventArgs), BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { ConsoleSpecialKey.ControlC }, null);
		handlers (null, args);
		return args.Cancel;
	}

	[Fact]
	public void RunBuildsAndLaunchesOnTheSimulator ()
	{
		string output, sln = Solution ("Ball");
		// runppu's echo shows that it runs body.bin from the .livearea folder Solution writes in
		// bin/Debug, with that folder as its working folder.
		Assert.Equal (0, Run (out output, "run", sln));
		Assert.Contains ("runppu: running " + At ("Ball/bin/Debug/Ball.livearea/belravel_sys/body.bin"), output);
		Assert.Contains ("runppu: working folder " + At ("Ball/bin/Debug/Ball.livearea"), output);
	}

	[Fact]
	public void RunRefusesWhatItCannotRun ()
	{
		var sln = Solution ("Run");
		// --configuration without a value, two solutions, an unknown project, and Release (which
		// the Debug-only project lacks) each get their own code.
		Assert.Equal (CommandResult.InvalidOptions, Run ("run", "--configuration"));
		Assert.Equal (CommandResult.BadCommandLine, Run ("run", sln, sln));
		Assert.Equal (CommandResult.InternalError, Run ("run", "-p", "Other", sln));
		Assert.Equal (CommandResult.UsageError, Run ("run", "-c", "Release", sln));
		Assert.Equal (CommandResult.UsageError, Run ("run", Solution ("Lib", "Library")));
		// Without Main.cs the build fails, even with -b; with source, -b builds and never starts
		// runppu.
		Assert.Equal (CommandResult.BuildError, Run ("run", Solution ("NoSource", source: false)));
		Assert.Equal (CommandResult.BuildError, Run ("run", "-b", Solution ("BuildOnly", source: false)));
		string output;
		Assert.Equal (0, Run (out output, "run", "-b", Solution ("BuildOnly")));
		Assert.Contains ("Building", output);
		Assert.DoesNotContain ("runppu", output);

		// The current directory is process-wide, so it is restored in the finally; run with no
		// argument gives InternalError both in an empty folder and beside two .sln files.
		var cwd = Environment.CurrentDirectory;
		Environment.CurrentDirectory = Directory.CreateDirectory (At ("empty")).FullName;
		try {
			Assert.Equal (CommandResult.InternalError, Run ("run"));
			File.WriteAllText ("a.sln", "");
			File.WriteAllText ("b.sln", "");
			Assert.Equal (CommandResult.InternalError, Run ("run"));
		} finally {
			Environment.CurrentDirectory = cwd;
		}
	}

	[Fact]
	public void RunOnVitaUploadsLaunchesAndRunsUntilCtrlCKillsTheApp ()
	{
		string output = null, sln = Solution ("Tracked");
		// UnknownError stays if the thread never assigns the result, which fails the Success
		// check.
		var result = CommandResult.UnknownError;
		var run = new Thread (() => result = (CommandResult) Run (out output, Vita, "run", sln));
		run.Start ();
		// Waits at most 100 × 100 ms for the running file to name Tracked; IsAlive then shows that
		// the tool is still blocked.
		for (int i = 0; i < 100 && !(File.Exists (At ("vita/vita1/running")) && File.ReadAllText (At ("vita/vita1/running")).StartsWith ("Tracked")); i++)
			Thread.Sleep (100);
		Assert.True (run.IsAlive);
		// The tool's handler must cancel Ctrl+C, kill the app, remove the running file and return
		// within 10 seconds.
		Assert.True (CtrlC ());
		Assert.True (run.Join (10000));
		Assert.Equal (CommandResult.Success, result);
		Assert.Contains ("Tracked killed", output);
		Assert.False (File.Exists (At ("vita/vita1/running")));
	}

	[Fact]
	public void DebuggerRunsAnAppFolder ()
	{
		string output;
		Assert.Equal (0, Run (out output, "debugger", App ("Debugged")));
		Assert.Contains ("runppu: running " + At ("apps/Debugged/belravel_sys/body.bin"), output);
		// A missing path and a folder without belravel_sys/body.bin, such as the SDK folder, are
		// InvalidInput.
		Assert.Equal (CommandResult.InvalidArguments, Run ("debugger"));
		Assert.Equal (CommandResult.InvalidInput, Run ("debugger", At ("missing")));
		Assert.Equal (CommandResult.InvalidInput, Run ("debugger", At ("sdk")));
		Assert.Equal (CommandResult.InvalidOptions, Run ("debugger", "-dx", App ("Debugged")));
	}

	[Fact]
	public void AppRemoveRemovesFromAndroidAndVita ()
	{
		Write ("android/phone1/data/pss/Gone/file", "x");
		Assert.Equal (CommandResult.Success, Run (Android, "app-remove", "Gone"));
		Assert.False (Directory.Exists (At ("android/phone1/data/pss/Gone")));
		// The folder is gone, so a second remove fails.
		Assert.Equal (CommandResult.Failed, Run (Android, "app-remove", "Gone"));

		// On the Vita an app is a single file under apps holding the package text.
		Write ("vita/vita1/apps/Gone", "PSMPKG1\n");
		Assert.Equal (CommandResult.Success, Run (Vita, "app-remove", "Gone"));
		Assert.False (File.Exists (At ("vita/vita1/apps/Gone")));

		Assert.Equal (CommandResult.BadCommandLine, Run (Vita, "app-remove"));
		Assert.Equal (CommandResult.BadCommandLine, Run (Vita, "app-remove", "a", "b"));
		// Without --device, the default device does not support app-remove.
		Assert.Equal (CommandResult.CommandNotSupported, Run ("app-remove", "Gone"));
	}

	[Fact]
	public void KillStopsTheAppsOfAndroidAndVita ()
	{
		Assert.Equal (CommandResult.Success, Run (Android, Kill));
		Assert.Contains ("monodrd kill", File.ReadAllText (At ("android/phone1/shell.log")));

		Write ("vita/vita1/running", "Ball\n");
		Assert.Equal (CommandResult.Success, Run (Vita, Kill));
		Assert.False (File.Exists (At ("vita/vita1/running")));

		Assert.Equal (CommandResult.InvalidArguments, Run (Vita, Kill, "now"));
		// kill with no device is NotSupported, unlike the CommandNotSupported that app-remove
		// gives.
		Assert.Equal (CommandResult.NotSupported, Run (Kill));
	}

	[Fact]
	public void PackageUploadSyncsAnAppFolderToAndroid ()
	{
		// The sync deletes files the app lacks but keeps the device's basic.cfg.
		Write ("android/phone1/data/pss/Synced/stale", "x");
		Write ("android/phone1/data/pss/Synced/basic.cfg", "kept");
		Assert.Equal (CommandResult.Success, Run (Android, PackageUpload, App ("Synced")));
		Assert.True (File.Exists (At ("android/phone1/data/pss/Synced/1767186362/1767181941")));
		Assert.False (File.Exists (At ("android/phone1/data/pss/Synced/stale")));
		Assert.True (File.Exists (At ("android/phone1/data/pss/Synced/basic.cfg")));
		Assert.Contains ("androidlauncher 0", File.ReadAllText (At ("android/phone1/packages")));

		// Only Android takes a package upload.
		Assert.Equal (CommandResult.Failed, Run (Vita, PackageUpload, App ("Synced")));
		Assert.Equal (CommandResult.NotSupported, Run (PackageUpload, App ("Synced")));
	}

	[Fact]
	public void ProjectUploadInstallsThePackageOnVita ()
	{
		Assert.Equal (CommandResult.Success, Run (Vita, ProjectUpload, Solution ("Uploaded")));
		// The Vita's app file holds the .psspac text that Solution wrote.
		Assert.Equal ("PSMPKG1\nUploaded", File.ReadAllText (At ("vita/vita1/apps/Uploaded")));

		Assert.Equal (CommandResult.OptionError, Run (Vita, ProjectUpload, "a.sln", "b.sln"));
		Assert.Equal (CommandResult.NotSupported, Run (ProjectUpload, Solution ("Uploaded")));
		Assert.Equal (CommandResult.UsageError, Run (Vita, ProjectUpload, Solution ("UpLib", "Library")));
		// The configuration option names a configuration, not a project.
		Assert.Equal (CommandResult.UsageError, Run (Vita, ProjectUpload, "--1767184100", Solution ("Uploaded")));
	}
}
