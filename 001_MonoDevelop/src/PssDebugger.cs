/*
 * Connects the IDE and a console tool to PSS devices for debugging, running and uploading apps.
 * The Android debugger engine picks commands by their default target and creates a session. That
 * session starts the app, then runs a chain of adb steps while the soft debugger listens on
 * loopback. The upload commands parse options, resolve a package or project, call device.Upload
 * and block until it finishes, reporting through a console progress monitor. Execution modes wrap
 * each online device in a handler that runs the app, and a Windows form turns device interface
 * notifications into DevicesChanged events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using MonoDevelop.Core.Execution;
using MonoDevelop.Debugger;
using MonoDevelop.Debugger.Soft;
using Mono.Debugging.Backend;
using WinForms = System.Windows.Forms;
using MonoDevelop.Core;
using MonoDevelop.Core.ProgressMonitoring;
using Mono.Debugging.Soft;
using MonoDevelop.Pss;
using MonoDevelop.Pss.Android;
using MonoDevelop.Pss.Tools;
using Mono.AndroidTools;
using Mono.Debugging.Client;
using MonoDevelop.Pss.Vita;
using Mono.AndroidTools.AdbOperations;
using AdbOperations = Mono.AndroidTools.AdbOperations;
using MonoDevelop.Ide;
using MonoDevelop.Pss.Devices;

sealed class AndroidDebuggerEngine: IDebuggerEngine
{
	/// <summary>
	/// Accepts only a PssExecutionCommand whose default target is an Android device; any other
	/// command, null included, gives false because the 'as' cast yields null.
	/// </summary>
	public bool CanDebugCommand(ExecutionCommand command)
	{
		var pssCmd = command as PssExecutionCommand;
		return pssCmd != null && pssCmd.DefaultTarget is PssAndroidDevice;
	}

	public DebuggerSession CreateSession()
	{
		return new AndroidDebuggerSession();
	}

	public ProcessInfo[] GetAttachableProcesses()
	{
		throw new NotSupportedException();
	}

	public DebuggerStartInfo CreateDebuggerStartInfo(ExecutionCommand command)
	{
		var pssCommand = (PssExecutionCommand)command;
		// The start info carries the listen args built by PssDebuggerStartInfo, and OnRun later
		// reads the debug port from them.
		var si = new PssDebuggerStartInfo(pssCommand.DefaultTarget, pssCommand);
		SoftDebuggerEngine.SetUserAssemblyNames(si, pssCommand.UserAssemblyPaths);
		return si;
	}
}

sealed partial class AndroidDebuggerSession: SoftDebuggerSession
{
	AdbOperations.ChainedAsyncOperationSequence operations;
	IAsyncOperation clientListenerOperation;
	AndroidDevice device;
	bool isCleaningUp;

	/// <summary>
	/// Launches the app and then starts the adb chain. The casts assume the start info came from
	/// AndroidDebuggerEngine.CreateDebuggerStartInfo with an Android default target; any other
	/// start info throws InvalidCastException here.
	/// </summary>
	protected override void OnRun(DebuggerStartInfo dsi)
	{
		startInfo = (PssDebuggerStartInfo)dsi;
		var cmd = startInfo.ExecutionCommand;
		PssAndroidDevice target = (PssAndroidDevice)cmd.DefaultTarget;
		device = target.AndroidDevice;
		var args = (SoftDebuggerRemoteArgs)startInfo.StartArgs;
		
		// When the target is not the device last forwarded, the remembered device is cleared. When
		// it is, the first step below is skipped and the existing forward is reused.
		bool androidLastDeviceExists = PssSdk.DeviceManager.AndroidDeviceIsLastForwarded(target);
		if (androidLastDeviceExists == false)
			PssSdk.DeviceManager.SetLastForwardedAndroidDevice(null);
		
		// The step lambdas capture currentStep, and each Create sets it to its own step index so
		// that the Skip checks can tell how far the chain has got.
		int currentStep = 0;
		// There are four steps in order: forward the debug port to device port 10000, look up the
		// process the debugger launched, query the device's forwards, and recreate the forwards.
		operations = new AdbOperations.ChainedAsyncOperationSequence(
			new AdbOperations.ChainedAsyncOperation<AdbOperations.AdbForwardPortOperation>()
			{
				Skip = () => currentStep == 0 && androidLastDeviceExists ? "The port forward target has already been set" : null,
				Create = () => device.CreateForwardOperation(args.DebugPort, 10000, true),
				Completed = op => HandleOperationCompleted(op),
			},
		
			new AdbOperations.ChainedAsyncOperation<AdbOperations.AdbGetProcessIdOperation>()
			{
				Create = () => { currentStep = 1; return device.GetProcessLaunchedByDebuggerOperation(true); },
				Completed = op =>
				{
					// When the lookup yields no process id, the session's current async operation
					// is marked cancelled.
					if (op.ProcessId == null) {
						SetCancelled(this.AsyncOperationManager.CurrentOperation);
					}
				}
			},

			new AdbOperations.ChainedAsyncOperation()
			{
				Create = () => { currentStep = 2; return device.GetForwardsToDeviceOperation(); },
				Skip = () => {
					// Gives a reason text when the forwards query has no success value at step 2,
					// or when step 3 is reached and the last device's forward already exists;
					// otherwise it returns null.
					if (currentStep == 2) {
						if (!PssSdk.DeviceManager.Forwards.Success.HasValue)
							return "The operation failed";
					}
					else if (currentStep == 3 && androidLastDeviceExists == true)
						return "The port forward already exists";
					return null;
				},
				Completed = op => HandleOperationCompleted(op)
			},

			new AdbOperations.ChainedAsyncOperation<AdbOperations.AdbShellOperation>()
			{
				Create = () => { currentStep = 3; return device.RecreateForwardsOperation(); },
				Completed = op => HandleOperationCompleted(op)
			}
		);

		// The chain finishing and the target exiting both lead to HandleOperationCompleted with
		// the whole chain.
		operations.Completed += (op) => HandleOperationCompleted(operations);
		TargetExited += (s, a) => HandleOperationCompleted(operations);

		// The app is started before operations.Start, so the adb steps run while the app is
		// launching.
		StartApp(cmd.AppName, args);
		operations.Start();
	}

	protected override void EndSession()
	{
		base.EndSession();
		// CleanUp is called from both EndSession and OnExit, so it can be reached more than once
		// in a session.
		CleanUp();
	}

	protected override void OnExit()
	{
		base.OnExit();
		CleanUp();
	}

	protected override bool ShouldRetryConnection(Exception ex, int attemptNumber)
	{
		// An IOException is always retried, whatever the attemptNumber; other exceptions follow
		// the base policy.
		if (ex is System.IO.IOException)
			return true;

		return base.ShouldRetryConnection(ex, attemptNumber);
	}

	protected override void OnConnectionError(Exception ex)
	{
		// After the target has exited, an IOException on the connection is dropped rather than
		// passed to the base handler.
		if (Exited && ex is System.IO.IOException)
		{
			return;
		}

		base.OnConnectionError(ex);
	}
}

/// <summary>
/// Registers its own window handle through Win32 RegisterDeviceNotification so that WM_DEVICECHANGE
/// messages reach WndProc.
/// </summary>
sealed class DeviceNotificationWindow: WinForms.Form
{
	IntPtr notificationPointer;
	/// <summary>
	/// Only the newest handle is kept in notificationPointer. Handles from earlier GUIDs are kept
	/// here so that Dispose can unregister every one of them.
	/// </summary>
	List<IntPtr> earlierNotificationPointers = new List<IntPtr>();
	EventHandler<DeviceEventArgs> deviceChanged;

	[System.Runtime.InteropServices.DllImport("User32.dll", EntryPoint = "RegisterDeviceNotificationW", SetLastError = true)]
	static extern IntPtr RegisterDeviceNotification(IntPtr recipient, IntPtr notificationFilter, DeviceNotificationFlags flags);

	[System.Runtime.InteropServices.DllImport("User32.dll", EntryPoint = "UnregisterDeviceNotification", SetLastError = true)]
	static extern bool UnregisterDeviceNotification(IntPtr notificationHandle);

	/// <summary>
	/// With no GUIDs, a single registration covers all interface classes; otherwise each GUID gets
	/// its own registration. A failed registration throws the last Win32 error as an exception, and
	/// the handles registered before it stay in the fields.
	/// </summary>
	public unsafe DeviceNotificationWindow(params Guid[] guids)
	{
		if (guids == null || guids.Length == 0)
		{
			var noGuid = new DeviceInterfaceBroadcast(Guid.Empty);
			// The filter struct lives on the stack, so taking its address needs unsafe code; the
			// pointer is used only for the duration of the call.
			IntPtr pNoGuid = new System.IntPtr(&noGuid);
			notificationPointer = RegisterDeviceNotification(this.Handle, pNoGuid, DeviceNotificationFlags.AllInterfaceClasses);

			if (notificationPointer == IntPtr.Zero)
				throw System.Runtime.InteropServices.Marshal.GetExceptionForHR(System.Runtime.InteropServices.Marshal.GetHRForLastWin32Error());
		}
		else
		{
			foreach (var guid in guids)
			{
				var broadcast = new DeviceInterfaceBroadcast(guid);
				IntPtr pBroadcast = new System.IntPtr(&broadcast);
				if (notificationPointer != IntPtr.Zero)
					earlierNotificationPointers.Add(notificationPointer);
				this.notificationPointer = RegisterDeviceNotification(this.Handle, pBroadcast, DeviceNotificationFlags.WindowHandle);
				if (notificationPointer == IntPtr.Zero)
					throw System.Runtime.InteropServices.Marshal.GetExceptionForHR(System.Runtime.InteropServices.Marshal.GetHRForLastWin32Error());
			}
		}
	}

	public event EventHandler<DeviceEventArgs> DevicesChanged
	{
		add { deviceChanged += value; }
		remove { deviceChanged -= value; }
	}

	// A device interface that arrives or is removed is told to DevicesChanged by its name.
	protected override void WndProc(ref WinForms.Message m)
	{
		// These are the Win32 WM_DEVICECHANGE message and its DBT_DEVICEARRIVAL and
		// DBT_DEVICEREMOVECOMPLETE events. Any other message skips straight to base.
		const int DeviceChange = 0x0219, DeviceArrival = 0x8000, DeviceRemoveComplete = 0x8004;
		int ev = m.WParam.ToInt32();
		if (m.Msg == DeviceChange && (ev == DeviceArrival || ev == DeviceRemoveComplete) && m.LParam != IntPtr.Zero)
		{
			// Only the short header is read first, so the device type is checked before the larger
			// interface struct is marshalled.
			var header = (DeviceBroadcastHeader)System.Runtime.InteropServices.Marshal.PtrToStructure(m.LParam, typeof(DeviceBroadcastHeader));
			var handler = deviceChanged;
			if (header.deviceType == DeviceBroadcastType.DeviceInterface && handler != null)
			{
				var broadcast = (DeviceInterfaceBroadcast)System.Runtime.InteropServices.Marshal.PtrToStructure(m.LParam, typeof(DeviceInterfaceBroadcast));
				// The name is a variable-length string that starts at the name field. The
				// marshalled struct holds just one char of it, so the string is read from that
				// offset in the raw message.
				var nameOffset = System.Runtime.InteropServices.Marshal.OffsetOf(typeof(DeviceInterfaceBroadcast), "name").ToInt32();
				string name = System.Runtime.InteropServices.Marshal.PtrToStringUni(m.LParam + nameOffset);
				handler(this, new DeviceEventArgs(name, ev == DeviceArrival, broadcast.classGuid));
			}
		}
		// Every message, handled here or not, still reaches base.WndProc.
		base.WndProc(ref m);
	}

	protected override void Dispose(bool disposing)
	{
		// The earlier handles are unregistered, then the current one, and only then does base
		// dispose the window.
		foreach (var pointer in earlierNotificationPointers)
			UnregisterDeviceNotification(pointer);
		earlierNotificationPointers.Clear();
		if (notificationPointer != IntPtr.Zero)
		{
			UnregisterDeviceNotification(notificationPointer);
			notificationPointer = IntPtr.Zero;
		}

		base.Dispose(disposing);
	}

	enum DeviceBroadcastType
	{
		DeviceInterface = 5,
	}

	enum DeviceNotificationFlags
	{
		WindowHandle = 0,
		AllInterfaceClasses = 4,
	}

	/// <summary>
	/// Lays out the Win32 DEV_BROADCAST_DEVICEINTERFACE structure. The name field marks where the
	/// inline string begins.
	/// </summary>
	struct DeviceInterfaceBroadcast
	{
		public int size;
		public DeviceBroadcastType deviceType;
		private int reserved;
		public Guid classGuid;
		public char name;

		public unsafe DeviceInterfaceBroadcast(Guid guid)
		{
			// The size field must hold the struct's own byte size, which sizeof gives here.
			this.size = sizeof(DeviceInterfaceBroadcast);
			this.deviceType = DeviceBroadcastType.DeviceInterface;
			this.reserved = 0;
			this.classGuid = guid;
			this.name = '\0';
		}
	}

	/// <summary>
	/// This is the prefix shared by device broadcasts, which is enough to read the device type.
	/// </summary>
	struct DeviceBroadcastHeader
	{
		public int size;
		public DeviceBroadcastType deviceType;
		private int reserved;
	}
}

sealed class PssDebuggerStartInfo: SoftDebuggerStartInfo
{
	/// <summary>
	/// The debugger listens on loopback port 10000, the same number that OnRun uses as the
	/// device-side port of the forward.
	/// </summary>
	public PssDebuggerStartInfo (PssDevice device, PssExecutionCommand command)
		: base (new SoftDebuggerListenArgs(command.AppName, IPAddress.Loopback, 10000))
	{
		this.Device = device;
		this.ExecutionCommand = command;
	}

	public PssExecutionCommand ExecutionCommand { get; private set; }
	public PssDevice Device { get; private set; }
}

sealed class DeviceEventArgs: EventArgs
{
	public DeviceEventArgs(string name, bool arrived, Guid classGuid)
	{
		this.Name = name;
		this.Arrived = arrived;
		this.ClassGuid = classGuid;
	}

	public string Name { get; private set; }
	public bool Arrived { get; private set; }
	public Guid ClassGuid { get; private set; }
}

sealed partial class DeviceComboBox: MonoDevelop.Ide.Gui.ToolbarComboBox
{
	IList<PssDevice> devices;
	bool updating = false;

	public DeviceComboBox ()
	{
		// Combo selection and the device manager's default and list changes all go to
		// onDeviceChanged. The direct call fills the list once at construction.
		Combo.Changed += new EventHandler(onDeviceChanged);
		
		ShowAll();
		
		PssSdk.DeviceManager.DefaultDeviceChanged += onDeviceChanged;
		PssSdk.DeviceManager.DeviceListChanged += onDeviceChanged;
		onDeviceChanged();
	}
}

static class ConfigStrings
{
	/// <summary>
	/// Both values are decoded once, when the class is first used.
	/// </summary>
	public static readonly string PrimaryLabel = StringDecryptor.DecodeString(1767184407);
	public static readonly string SecondaryLabel = StringDecryptor.DecodeString(1767184387);
}

sealed class PackageUploadCommand: ICommand
{
	Mono.Options.OptionSet options;
	bool silent;

	public PackageUploadCommand()
	{
		options = new Mono.Options.OptionSet () {
			{ StringDecryptor.DecodeString(1767183802), StringDecryptor.DecodeString(1767183786), v => silent = true },
		};
	}

	public string CommandName
	{
		get { return StringDecryptor.DecodeString(1767181687); }
	}

	public string GetDescription()
	{
		return StringDecryptor.DecodeString(1767181670);
	}

	public void PrintUsage ()
	{
		Console.WriteLine (StringDecryptor.DecodeString(1767181622));
		Console.WriteLine (StringDecryptor.DecodeString(1767183873));
		options.WriteOptionDescriptions (Console.Out);
	}

	/// <summary>
	/// Parses the options and then rejects devices that do not need upload. It then resolves the
	/// input, uploads, and waits synchronously before reporting the result.
	/// </summary>
	public CommandResult Run(PssDevice device, string[] args)
	{
		List<string> extra;
		try
		{
			extra = options.Parse (args);
		}
		catch (Mono.Options.OptionException e)
		{
			Console.Error.WriteLine (StringDecryptor.DecodeString(1767184118) + e.Message);
			return CommandResult.OptionsNotSupported;
		}

		// This check comes before the progress monitor is created, so nothing needs disposing on
		// this path.
		if (!device.RequiresUpload)
		{
			Console.Error.WriteLine (StringDecryptor.DecodeString(1767181592));
			return CommandResult.NotSupported;
		}

		IProgressMonitor monitor = new ToolConsoleProgressMonitor(silent);

		try
		{
			string appName, packagePath;
			var result = ResolveInput(monitor, extra, out appName, out packagePath);
			if (result != CommandResult.Success)
				return result;

			var operation = device.Upload(monitor, appName, packagePath);
			// The aggregate ties the monitor to the running operation and is disposed even when
			// the wait throws.
			var monitorAggregate = new AggregatedOperationMonitor(monitor, operation);

			try {
				operation.WaitForCompleted();
			} finally {
				if (monitorAggregate != null)
					monitorAggregate.Dispose();
			}
			
			return KillAllAppsCommand.ReportResult(monitor, operation);
		}
		catch (Exception e)
		{
			// Any exception becomes UnknownError, and the finally block always disposes the
			// monitor.
			monitor.ReportError(null, e);
			return CommandResult.UnknownError;
		}
		finally
		{
			monitor.Dispose();
		}
	}

	/// <summary>
	/// Turns the single remaining argument into a full path and an app name, which may be either a
	/// package file or a package directory.
	/// </summary>
	internal static CommandResult ResolveInput(IProgressMonitor monitor, List<string> extra, out string appName, out string path)
	{
		appName = path = null;

		// Exactly one argument is required; zero or several give InvalidArguments.
		if (extra.Count != 1)
		{
			monitor.ReportError(StringDecryptor.DecodeString(1767181784), null);
			return CommandResult.InvalidArguments;
		}

		// A relative path is resolved against the current directory.
		path = System.IO.Path.GetFullPath(extra[0]);
		if (System.IO.File.Exists(path))
		{
			// A file is accepted only with the expected extension, and its app name is the file
			// name without that extension, so "/pkgs/Game" plus the extension gives "Game".
			if (System.IO.Path.GetExtension(path) == StringDecryptor.DecodeString(1767184520))
			{
				appName = System.IO.Path.GetFileNameWithoutExtension(path);
				return CommandResult.Success;
			}

			monitor.ReportError(StringDecryptor.DecodeString(1767181718), null);
			return CommandResult.InvalidInput;
		}

		if (System.IO.Directory.Exists(path))
		{
			// A directory is accepted only if it contains the marker file at a fixed relative
			// path.
			if (System.IO.File.Exists(System.IO.Path.Combine(path, StringDecryptor.DecodeString(1767186362), StringDecryptor.DecodeString(1767181941))))
			{
				// Trailing separators are trimmed first, so "/apps/Game/" still gives "Game". Of
				// the two suffixes, only the first one that matches is removed.
				appName = System.IO.Path.GetFileName(path.TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar));
				var suffixes = new[] { StringDecryptor.DecodeString(1767184766), StringDecryptor.DecodeString(1767184748) };
				foreach (var suffix in suffixes)
				{
					if (appName.EndsWith(suffix))
					{
						appName = appName.Substring(0, appName.Length - suffix.Length);
						break;
					}
				}
				return CommandResult.Success;
			}

			monitor.ReportError(StringDecryptor.DecodeString(1767181924), null);
			return CommandResult.InvalidInput;
		}

		// The path exists neither as a file nor as a directory.
		monitor.ReportError(StringDecryptor.DecodeString(1767181876), null);
		return CommandResult.InvalidInput;
	}
}

sealed class ProjectUploadCommand: ICommand
{
	Mono.Options.OptionSet options;
	string configurationName;
	string platformName;
	bool noBuild;
	bool silent;

	public ProjectUploadCommand()
	{
		// The four switches set the configuration name, platform name, no-build flag and silent
		// flag that Run then uses.
		options = new Mono.Options.OptionSet () {
			{ StringDecryptor.DecodeString(1767184100), StringDecryptor.DecodeString(1767184087), v => configurationName = v },
			{ StringDecryptor.DecodeString(1767184049), StringDecryptor.DecodeString(1767184039), v => platformName = v },
			{ StringDecryptor.DecodeString(1767184015), StringDecryptor.DecodeString(1767184253), v => noBuild = true },
			{ StringDecryptor.DecodeString(1767183802), StringDecryptor.DecodeString(1767183786), v => silent = true },
		};
	}

	public string CommandName
	{
		get { return StringDecryptor.DecodeString(1767181866); }
	}

	public string GetDescription()
	{
		return StringDecryptor.DecodeString(1767181825);
	}

	public void PrintUsage ()
	{
		Console.WriteLine (StringDecryptor.DecodeString(1767182006));
		Console.WriteLine (StringDecryptor.DecodeString(1767184306));
		Console.WriteLine (StringDecryptor.DecodeString(1767182457));
		Console.WriteLine (StringDecryptor.DecodeString(1767183873));
		options.WriteOptionDescriptions (Console.Out);
	}

	public CommandResult Run(PssDevice device, string[] args)
	{
		List<string> extra;
		try
		{
			extra = options.Parse (args);
		}
		catch (Mono.Options.OptionException e)
		{
			Console.Error.WriteLine (StringDecryptor.DecodeString(1767184118) + e.Message);
			return CommandResult.OptionsNotSupported;
		}

		// At most one extra argument is allowed. With none, SingleOrDefault passes null to
		// ProjectResolver.
		if (extra.Count > 1)
		{
			Console.Error.WriteLine (StringDecryptor.DecodeString(1767182356));
			return CommandResult.OptionError;
		}

		if (!device.RequiresUpload)
		{
			Console.Error.WriteLine (StringDecryptor.DecodeString(1767181592));
			return CommandResult.NotSupported;
		}

		var monitor = new ToolConsoleProgressMonitor(silent);

		try
		{
			PssProject project;
			PssProjectConfiguration configuration;
			var result = ProjectResolver.Resolve(monitor, extra.SingleOrDefault(), configurationName, platformName, noBuild, out project, out configuration);
			if (result != CommandResult.Success)
				return result;

			// The package comes from the resolved configuration, chosen by the device's
			// RequiredPackageKind.
			var operation = device.Upload(monitor, configuration.AppName, configuration.GetPackage(device.RequiredPackageKind));
			var monitorAggregate = new AggregatedOperationMonitor(monitor, operation);

			try {
				operation.WaitForCompleted();
			} finally {
				if (monitorAggregate != null)
					monitorAggregate.Dispose();
			}

			return KillAllAppsCommand.ReportResult(monitor, operation);
		}
		catch (Exception e)
		{
			monitor.ReportError(null, e);
			return CommandResult.UnknownError;
		}
		finally
		{
			if (monitor != null)
				monitor.Dispose();
		}
	}
}

sealed class DeviceLogPad: MonoDevelop.Ide.Gui.AbstractPadContent
{
	PssDeviceLog view;

	public DeviceLogPad()
	{
	}

	public override void Initialize (MonoDevelop.Ide.Gui.IPadWindow container)
	{
		base.Initialize (container);
		// The view exists only after Initialize; before that, Control returns null.
		view = new PssDeviceLog(container);
	}

	public override Gtk.Widget Control
	{
		get
		{
			return view;
		}
	}
}

sealed class DeviceExecutionHandler: IExecutionHandler
{
	public DeviceExecutionHandler()
	{
	}

	public DeviceExecutionHandler(PssDevice device)
	{
		this.device = device;
	}
	
	PssDevice device;

	public PssDevice GetDevice()
	{
		return this.device;
	}

	public bool CanExecute(ExecutionCommand command)
	{
		return command is PssExecutionCommand;
	}

	public IProcessAsyncOperation Execute(
		ExecutionCommand command, IConsole console)
	{
		var cmd = (PssExecutionCommand)command;
		// A handler built without a device falls back to the command's DefaultTarget.
		var device = GetDevice() ?? cmd.DefaultTarget;
		// The RunApp result is cast, so a result that is not an IProcessAsyncOperation throws
		// InvalidCastException.
		return (IProcessAsyncOperation)device.RunApp(cmd.AppName, cmd.GetPackage(device.RequiredPackageKind), true, console);
	}
}

sealed class ConsoleAdapter: IConsole
{
	System.EventHandler CancelRequestedHandler;

	/// <summary>
	/// Console.CancelKeyPress is subscribed only while at least one handler is attached. lock(this)
	/// makes each null check and change happen together.
	/// </summary>
	public event System.EventHandler CancelRequested
	{
		add
		{
			lock (this) {
				if (CancelRequestedHandler == null)
					Console.CancelKeyPress += ConsoleCancelKeyPress;
				CancelRequestedHandler += value;
			}
		}
		remove
		{
			lock (this) {
				CancelRequestedHandler -= value;
				if (CancelRequestedHandler == null)
					Console.CancelKeyPress -= ConsoleCancelKeyPress;
			}
		}
	}

	void ConsoleCancelKeyPress (object sender, ConsoleCancelEventArgs e)
	{
		// The local copy means a concurrent remove cannot clear the delegate between the check and
		// the call.
		var handler = CancelRequestedHandler;
		if (handler != null)
			handler (this, e);
	}

	public System.IO.TextReader In
	{
		get { return Console.In; }
	}

	public System.IO.TextWriter Out
	{
		get { return Console.Out; }
	}

	public System.IO.TextWriter Error
	{
		get { return Console.Error; }
	}

	public System.IO.TextWriter Log
	{
		// Log text goes to standard output, the same stream as Out.
		get { return Console.Out; }
	}

	public bool CloseOnDispose
	{
		// The console streams are not owned here, so nothing is closed and Dispose does nothing.
		get { return false; }
	}

	public void Dispose ()
	{}
}

sealed partial class DeviceExecutionModeSet: IExecutionModeSet
{
	public string Name
	{ get { return StringDecryptor.DecodeString(1767184693); } }

	public IEnumerable<IExecutionMode> ExecutionModes
	{
		get
		{
			// This iterator body runs on each enumeration. The device list is read at that time,
			// and fresh modes are built only for devices that are online.
			var connected = Enumerable
				.Range(0, PssSdk.DeviceManager.AvailableDevices.Count)
				.Select(i => PssSdk.DeviceManager.AvailableDevices[i])
				.Where(d => d.IsOnline);

			foreach (var device in connected)
				yield return new DeviceExecutionMode(device);
		}
	}
}

sealed class DeviceExecutionMode: IExecutionMode
{
	readonly DeviceExecutionHandler handler;

	public DeviceExecutionMode(PssDevice device)
	{
		this.handler = new DeviceExecutionHandler(device);
	}

	public string Name
	{
		get
		{
			// The name comes from the device passed to the constructor.
			return this.handler.GetDevice().Name;
		}
	}

	public IExecutionHandler ExecutionHandler
	{
		get
		{
			return this.handler;
		}
	}

	public string Id
	{
		get
		{
			// Every mode returns this same Id, whatever its device.
			return StringDecryptor.DecodeString(1767184732);
		}
	}
}

/// <summary>
/// The device-side debugger is started with the app name before base.OnRun begins the soft debugger
/// connection; the cast assumes a VitaDebuggerStartInfo.
/// </summary>
sealed class VitaDebuggerSession: SoftDebuggerSession
{
	protected override void OnRun(DebuggerStartInfo startInfo)
	{
		var si = (VitaDebuggerStartInfo)startInfo;
		si.GetVitaDevice().StartDebugger(si.GetExecutionCommand().AppName);
		base.OnRun(startInfo);
	}
}
