/*
 * Stand-in for the Mono.AndroidTools adb library: a plain Android device kept in a folder, not a
 * device over adb. ANDROID_DEVICE_DIR names a folder with one subfolder per device (its name is
 * the device's ID; its file "online" holds 1 when the device is online). A device path /p is the
 * device folder's p. Sync copies files in, shell `rm -r` removes, installed packages are the lines
 * "NAME VERSION" of the file "packages"; other shell commands (`am start` too) are added to the
 * file "shell.log" and echoed. Port forwards are the lines "tcp:LOCAL tcp:REMOTE" of "forwards".
 * The device runs no code: `am start` records the app's process as a line "PID COMMAND" of
 * "processes"; one whose options start a debugger agent is a process the debugger launched.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Mono.AndroidTools.AdbOperations;
using MonoDevelop.Core;

namespace Mono.AndroidTools
{
	public class AndroidInstalledPackage
	{
		public string Name { get; set; }
		public int Version { get; set; }
	}

	public class AndroidDevice
	{
		internal AndroidDevice (string folder)
		{
			Folder = folder;
		}

		internal string Folder { get; private set; }

		public string ID {
			get { return Path.GetFileName (Folder); }
		}

		public bool IsOnline {
			get { return Read ("online").FirstOrDefault () == "1"; }
		}

		string[] Read (string file)
		{
			var path = Path.Combine (Folder, file);
			return File.Exists (path) ? File.ReadAllLines (path).Select (l => l.Trim ()).ToArray () : new string[0];
		}

		internal string Local (string devicePath)
		{
			return Path.Combine (Folder, devicePath.TrimStart ('/'));
		}

		internal void Shell (string command)
		{
			var words = Regex.Matches (command, "\"((?:\\\\.|[^\"])*)\"|(\\S+)").Cast<Match> ()
				.Select (m => m.Groups [2].Success ? m.Groups [2].Value : Regex.Replace (m.Groups [1].Value, "\\\\(.)", "$1")).ToList ();
			if (words.Count > 2 && words [0] == "rm" && words [1] == "-r") {
				foreach (var path in words.Skip (2).Select (Local)) {
					if (Directory.Exists (path))
						Directory.Delete (path, true);
					else if (File.Exists (path))
						File.Delete (path);
					else
						throw new IOException ("rm: " + path + ": No such file or directory");
				}
				return;
			}
			if (words.Count > 1 && words [0] == "am" && words [1] == "start")
				File.AppendAllText (Local ("processes"), (1000 + Read ("processes").Length) + " " + command + "\n");
			File.AppendAllText (Path.Combine (Folder, "shell.log"), command + "\n");
			Console.WriteLine (command);
		}

		internal List<AndroidInstalledPackage> Packages ()
		{
			return Read ("packages").Select (l => l.Split (' ')).Where (w => w.Length == 2)
				.Select (w => new AndroidInstalledPackage { Name = w [0], Version = int.Parse (w [1]) }).ToList ();
		}

		// Lists the package under its file name; a package file does not tell its version.
		internal void Install (string package)
		{
			if (!File.Exists (package))
				throw new FileNotFoundException ("No package file", package);
			var name = Path.GetFileNameWithoutExtension (package);
			var lines = Packages ().Where (p => p.Name != name).Select (p => p.Name + " " + p.Version);
			File.WriteAllLines (Path.Combine (Folder, "packages"), lines.Concat (new[] { name + " 0" }));
		}

		// A forward of a local port already forwarded replaces it, or fails when it may not.
		internal void Forward (int localPort, int remotePort, bool replace)
		{
			var local = "tcp:" + localPort + " ";
			var all = Read ("forwards");
			var others = all.Where (l => !l.StartsWith (local)).ToList ();
			if (!replace && others.Count < all.Length)
				throw new IOException ("cannot rebind tcp:" + localPort);
			File.WriteAllLines (Local ("forwards"), others.Concat (new[] { local + "tcp:" + remotePort }));
		}

		// The last process started with a debugger agent; waiting gives it up to 5 seconds to start.
		internal string ProcessLaunchedByDebugger (bool wait)
		{
			for (int i = 0; ; i++) {
				var process = Read ("processes").LastOrDefault (l => l.Contains ("--debugger-agent"));
				if (process != null || !wait || i == 50)
					return process == null ? null : process.Split (' ') [0];
				System.Threading.Thread.Sleep (100);
			}
		}

		public AdbForwardPortOperation CreateForwardOperation (int localPort, int remotePort, bool replace)
		{
			return new AdbForwardPortOperation (this, localPort, remotePort, replace);
		}

		public AdbGetProcessIdOperation GetProcessLaunchedByDebuggerOperation (bool wait)
		{
			return new AdbGetProcessIdOperation (this, wait);
		}

		public IAsyncOperation GetForwardsToDeviceOperation ()
		{
			return new AsyncWrapperOperation (() => Read ("forwards"));
		}

		// Each listed forward is made again.
		public AdbShellOperation RecreateForwardsOperation ()
		{
			return new AdbShellOperation (() => {
				foreach (var forward in Read ("forwards").Select (l => l.Split (' ')))
					Forward (int.Parse (forward [0].Substring (4)), int.Parse (forward [1].Substring (4)), true);
			});
		}
	}

	public class AndroidDeviceManager : IDisposable
	{
		public AndroidDeviceManager (string adbPath)
		{
			Devices = new AndroidDevice [0];
		}

		public IList<AndroidDevice> Devices { get; private set; }
		public bool IsTracking { get; private set; }
		public event EventHandler DevicesUpdated;

		public void StartTracker ()
		{
			IsTracking = true;
			Update ();
		}

		public void RestartAdbServer (Action done)
		{
			Update ();
			var handler = DevicesUpdated;
			if (handler != null)
				handler (this, EventArgs.Empty);
			if (done != null)
				done ();
		}

		void Update ()
		{
			var root = Environment.GetEnvironmentVariable ("ANDROID_DEVICE_DIR");
			Devices = string.IsNullOrEmpty (root) || !Directory.Exists (root) ? new AndroidDevice [0]
				: Directory.GetDirectories (root).OrderBy (d => d).Select (d => new AndroidDevice (d)).ToArray ();
		}

		public void Dispose ()
		{
			IsTracking = false;
		}
	}
}

namespace Mono.AndroidTools.DeviceDiscovery
{
	using MonoDevelop.Core.Execution;

	// A process of the device; the plain device runs none, so it is over once its start is.
	public class AndroidProcess : AsyncOperation, IProcessAsyncOperation
	{
		readonly Action<string, string> kill;

		public AndroidProcess (AndroidDevice device, string processName, Action<string> stdout, Action<string> stderr,
		                       IAsyncOperation start, Action<string, string> kill)
		{
			this.kill = kill;
			start.Completed += op => SetCompleted (op.Success);
		}

		public int ExitCode { get { return 0; } }
		public int ProcessId { get { return 0; } }

		public override void Cancel ()
		{
			kill (null, null);
			SetCompleted (false);
		}

		public void Dispose ()
		{
		}
	}
}

namespace Mono.AndroidTools.Adb
{
	public enum AdbSyncAction
	{
		ReplaceDirectory, Replace, Ignore,
	}

	public class AdbSyncEntry
	{
		public AdbSyncEntry (string name, AdbSyncAction action)
		{
			Name = name;
			Action = action;
		}

		public string Name { get; private set; }
		public AdbSyncAction Action { get; private set; }
		internal string LocalPath { get; set; }

		internal virtual void SyncTo (string folder)
		{
			if (Action == AdbSyncAction.Replace)
				File.Copy (LocalPath, Path.Combine (folder, Name), true);
		}
	}

	// A device folder; an exact one keeps nothing on the device but its own items.
	public class AdbSyncDirectory : AdbSyncEntry
	{
		readonly List<AdbSyncEntry> items;
		readonly bool exact;

		public AdbSyncDirectory (string name, AdbSyncAction action, bool exact, IEnumerable<AdbSyncEntry> items) : base (name, action)
		{
			this.exact = exact;
			this.items = items.ToList ();
		}

		public void Add (AdbSyncEntry item)
		{
			items.Add (item);
		}

		// The local folder's files that pass the filter, and its folders, under the given name or its own.
		public static AdbSyncDirectory FromLocalDirectory (string directory, string name, AdbSyncAction action, bool exact, Func<FileInfo, bool> filter)
		{
			var dir = new DirectoryInfo (directory.TrimEnd ('/'));
			var files = dir.GetFiles ().Where (f => filter == null || filter (f))
				.Select (f => new AdbSyncEntry (f.Name, AdbSyncAction.Replace) { LocalPath = f.FullName });
			var dirs = dir.GetDirectories ().Select (d => FromLocalDirectory (d.FullName, null, action, exact, filter));
			return new AdbSyncDirectory (name ?? dir.Name, action, exact, files.Concat<AdbSyncEntry> (dirs));
		}

		internal override void SyncTo (string folder)
		{
			if (Action == AdbSyncAction.Ignore)
				return;
			var target = Path.Combine (folder, Name);
			Directory.CreateDirectory (target);
			if (exact) {
				foreach (var path in Directory.GetFileSystemEntries (target).Where (p => items.All (i => i.Name != Path.GetFileName (p)))) {
					if (Directory.Exists (path))
						Directory.Delete (path, true);
					else
						File.Delete (path);
				}
			}
			foreach (var item in items)
				item.SyncTo (target);
		}
	}
}
