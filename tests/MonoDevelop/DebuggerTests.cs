// The add-in's debugger engines as the IDE host runs them (DebuggingService), on the stand-ins; a
// Mono runtime started with its debugger agent (running runppu.exe) stands for the app.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Mono.Debugger.Soft;
using MonoDevelop.Debugger;
using MonoDevelop.Pss;
using MonoDevelop.Pss.Android;
using MonoDevelop.Pss.Devices;
using MonoDevelop.Pss.Vita;
using MonoDevelop.Pss.Windows;
using Xunit;
using static PssTestHost;

// The add-in's state and the stand-ins' folders are shared with the other add-in tests.
[Collection ("CommandLine")]
public class DebuggerTests
{
	public DebuggerTests ()
	{
		// Reading Tool runs PssTestHost's static constructor, which sets the SDK environment, the
		// runtime and Gtk before any engine is made.
		Assert.NotNull (Tool);
	}

	static Process Agent (int port, bool server)
	{
		// runppu.exe beside the tests plays the app; server=y makes the agent listen on the port,
		// and server=n makes it connect to a listener there.
		var app = Path.Combine (AppDomain.CurrentDomain.BaseDirectory, "runppu.exe");
		return Process.Start (new ProcessStartInfo ("mono", string.Format ("--debugger-agent=transport=dt_socket,address=127.0.0.1:{0},server={1} \"{2}\"",
			port, server ? "y" : "n", app)) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
	}

	static void Stop (Process p, int ms)
	{
		// Waits up to ms, kills the process if it is still running, then disposes it.
		try {
			p.WaitForExit (ms);
		} finally {
			if (!p.HasExited)
				p.Kill ();
			p.Dispose ();
		}
	}

	static T Device<T> ()
	{
		return PssSdk.DeviceManager.AvailableDevices.OfType<T> ().First ();
	}

	static PssExecutionCommand Command (PssDevice device)
	{
		// Writes the Dbg solution so that its bin/Debug folder exists for the command.
		Solution ("Dbg");
		return new PssExecutionCommand ("Dbg", At ("Dbg/bin/Debug"), device, null);
	}

	// Which of the simulator, the Android device and the Vita the engine can debug.
	static bool[] Kinds (IDebuggerEngine engine)
	{
		return new PssDevice[] { Device<PssWindowsDevice> (), Device<PssAndroidDevice> (), Device<PssVitaDevice> () }
			.Select (d => engine.CanDebugCommand (Command (d))).ToArray ();
	}

	// Runs the session as the host does (null: it did not end); with an app, agents try the
	// session's port until one connects.
	static bool? Debug (IDebuggerEngine engine, PssDevice device, out string output, bool app = true)
	{
		var text = new StringWriter ();
		// The session runs on another thread than the test's, so the writer is synchronized.
		var writer = TextWriter.Synchronized (text);
		var cmd = Command (device);
		var run = Task.Run (() => DebuggingService.Run (engine, cmd, writer, writer));
		// Until the session ends or 30 s pass, agents connect to port 10000 in turn; one that
		// finds nothing listening is stopped within 10 s, and the next one tries.
		for (var until = DateTime.Now.AddSeconds (30); app && !run.Wait (300) && DateTime.Now < until; )
			Stop (Agent (10000, false), 10000);
		// Then 30 s more for the session to end; a session still running gives null.
		bool done = run.Wait (TimeSpan.FromSeconds (30));
		output = text.ToString ();
		return done ? run.Result : (bool?) null;
	}

	static object Call (object target, string method, params object[] args)
	{
		// Takes the single instance method of that name, public or not; void methods return null.
		return target.GetType ().GetMethod (method, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance).Invoke (target, args);
	}

	static object Nested (string name)
	{
		return Activator.CreateInstance (typeof (PssDebuggerStartArgs).GetNestedType (name, BindingFlags.NonPublic));
	}

	static int FreePort ()
	{
		// Port 0 lets the OS pick a free loopback port, which is released at once and published in
		// VITA_SERIAL_PORT for the Vita connect.
		var l = new TcpListener (IPAddress.Loopback, 0);
		l.Start ();
		int port = ((IPEndPoint) l.LocalEndpoint).Port;
		l.Stop ();
		Environment.SetEnvironmentVariable ("VITA_SERIAL_PORT", port.ToString ());
		return port;
	}

	[Fact]
	public void SimulatorSessionListensAndTakesTheAgentsConnection ()
	{
		var engine = new PssDebuggerEngine ();
		// The simulator engine debugs only the simulator, and the session ends true once an agent
		// connects.
		Assert.Equal (new[] { true, false, false }, Kinds (engine));
		string output;
		Assert.True (Debug (engine, Device<PssWindowsDevice> (), out output) == true, output);
		Assert.Contains ("Connected to VM mono", output);
	}

	[Fact]
	public void AndroidSessionForwardsLaunchesAndTakesTheAgentsConnection ()
	{
		var engine = new AndroidDebuggerEngine ();
		Assert.Equal (new[] { false, true, false }, Kinds (engine));
		var device = Device<PssAndroidDevice> ();
		// Clearing the last forwarded device makes the session set up a forward.
		PssSdk.DeviceManager.SetLastForwardedAndroidDevice (null);
		string output;
		Assert.True (Debug (engine, device, out output) == true, output);
		// Port 10000 is forwarded, and the launch passes the agent options together with the app
		// name.
		Assert.Contains ("tcp:10000 tcp:10000", File.ReadAllText (At ("android/phone1/forwards")));
		Assert.Contains ("-e AppName \"Dbg\" -e AppOptions \"--debugger-agent=transport=dt_socket,address=127.0.0.1:10000\"",
			File.ReadAllText (At ("android/phone1/processes")));
		Assert.True (PssSdk.DeviceManager.AndroidDeviceIsLastForwarded (device));
	}

	[Fact]
	public void AndroidForwardThatFailsEndsTheSessionAndTheLastForwardedDeviceSkipsIt ()
	{
		var engine = new AndroidDebuggerEngine ();
		var device = Device<PssAndroidDevice> ();
		var forwards = At ("android/phone1/forwards");
		// A folder where the forwards file should be makes the forward fail; with no app, the
		// session must end false and the device is not recorded.
		File.Delete (forwards);
		Directory.CreateDirectory (forwards);
		try {
			PssSdk.DeviceManager.SetLastForwardedAndroidDevice (null);
			string output;
			Assert.Equal (false, Debug (engine, device, out output, false));
			Assert.False (PssSdk.DeviceManager.AndroidDeviceIsLastForwarded (device));
		} finally {
			Directory.Delete (forwards);
		}

		// Once the device is the last forwarded one, the session succeeds without writing a
		// forward.
		PssSdk.DeviceManager.SetLastForwardedAndroidDevice (device);
		string log;
		Assert.True (Debug (engine, device, out log) == true, log);
		Assert.False (File.Exists (forwards));
	}

	[Fact]
	public void VitaSessionLaunchesForDebugAndConnectsUpToTheDeviceLookup ()
	{
		var engine = new VitaDebuggerEngine ();
		Assert.Equal (new[] { false, false, true }, Kinds (engine));
		// The app file under apps lets the Vita launch Dbg; its running file then starts with the
		// name and debug.
		Write ("vita/vita1/apps/Dbg", "PSMPKG1\n");
		string output;
		Assert.Equal (false, Debug (engine, Device<PssVitaDevice> (), out output, false));
		Assert.StartsWith ("Dbg\ndebug", File.ReadAllText (At ("vita/vita1/running")));
		// The device's serial number is asked of WMI (System.Management), which Mono does not implement.
		Assert.Contains ("System.NotImplementedException", output);
	}

	[Fact]
	public void CancelledVitaConnectEndsWithNoVMAndNoError ()
	{
		var args = new PssDebuggerStartArgs ();
		FreePort ();
		// An already cancelled token makes TryConnect return null at once.
		Assert.Null (Call (args, "TryConnect", new CancellationToken (true), "vita1"));
		var result = (IAsyncResult) Nested ("ConnectAsyncResult");
		bool called = false;
		result.GetType ().GetField ("Callback").SetValue (result, (AsyncCallback) (r => called = true));
		// Cancelled and then completed with no error, EndConnect gives no VM and throws nothing;
		// the callback ran and the wait handle is set, which WaitOne(0) checks without blocking.
		args.CancelConnect (result);
		Call (result, "SetComplete", (Exception) null);
		VirtualMachine vm;
		string appName;
		args.EndConnect (result, out vm, out appName);
		Assert.Null (vm);
		Assert.True (called && result.AsyncWaitHandle.WaitOne (0));
	}

	// What the connect does once WMI named the device: the serial link, the VM over it, and the
	// device list that no longer has the device ending the connection.
	[Fact]
	public void VitaConnectionRunsOverTheSerialLinkUntilTheDeviceLeaves ()
	{
		var agent = Agent (FreePort (), true);
		try {
			// The listening agent on the free port is reached through TryConnect's job.
			var job = (ConnectJob) Call (new PssDebuggerStartArgs (), "TryConnect", CancellationToken.None, "vita1");
			var vm = VirtualMachineManager.Connect (job, null, null);
			Assert.StartsWith ("mono", vm.Version.VMVersion);
			// Wires up a ConnectState as the connect would: its connection, its async result, and
			// OnCancelled on the result's cancel token.
			object state = Nested ("ConnectState"), result = Nested ("ConnectAsyncResult");
			var cancel = (CancellationTokenSource) result.GetType ().GetField ("CancelSource").GetValue (result);
			state.GetType ().GetField ("Connection").SetValue (state, job);
			state.GetType ().GetField ("Args").SetValue (state, result);
			cancel.Token.Register (() => Call (state, "OnCancelled"));
			// A device list without the Vita must end the connection, so the VM is disconnected.
			Call (state, "OnDeviceListChanged", null, new DeviceListChangedEventArgs (new PssDevice[] { Device<PssWindowsDevice> () }));
			Assert.Throws<VMDisconnectedException> (() => vm.GetThreads ());
		} finally {
			Stop (agent, 5000);
		}
	}
}
