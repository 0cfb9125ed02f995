/*
 * The tool's start, as the IDE's command-line host runs it: "pss [--device=DEVICE] COMMAND ARGS".
 * DEVICE is the id or the name of an available device; the default device is used otherwise. The
 * command is found by name, it gets the remaining arguments, and its result is the exit code. No
 * command, or an unknown one, lists every command with its usage.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Mono.Options;

using MonoDevelop.Pss;
using MonoDevelop.Pss.Devices;

sealed partial class CommandLineApplication
{
	public int Run (string[] arguments)
	{
		string device_name = null;
		var options = new OptionSet ()
			.Add ("device=", "The device to use, by id or name (default: the default device)", (v) => device_name = v);

		// The tool's own options come before the command's name.
		int start = 0;
		while (start < arguments.Length && arguments [start].StartsWith ("-"))
			start++;

		List<string> unknown;
		try {
			unknown = options.Parse (arguments.Take (start));
		} catch (OptionException ex) {
			Console.Error.WriteLine ("Error processing command line: " + ex.Message);
			return (int) CommandResult.InvalidOptions;
		}

		var command = start < arguments.Length ? commands.FirstOrDefault (c => c.CommandName == arguments [start]) : null;
		if (unknown.Count > 0 || command == null) {
			Console.WriteLine ("Usage: pss [options] COMMAND [ARGS]");
			Console.WriteLine ("Options:");
			options.WriteOptionDescriptions (Console.Out);
			Console.WriteLine ();
			Console.WriteLine ("Commands:");
			foreach (var c in commands) {
				Console.WriteLine ("{0}: {1}", c.CommandName, c.GetDescription ());
				c.PrintUsage ();
				Console.WriteLine ();
			}
			return (int) CommandResult.BadCommandLine;
		}

		var manager = PssSdk.DeviceManager;
		var device = manager.DefaultDevice;
		if (device_name != null) {
			device = manager.AvailableDevices.FirstOrDefault (d => d.Id == device_name || d.Name == device_name);
			if (device == null) {
				Console.Error.WriteLine ("No device '{0}'. Available devices:", device_name);
				foreach (var d in manager.AvailableDevices)
					Console.Error.WriteLine ("  {0}  {1}", d.Id, d.Name);
				return (int) CommandResult.InvalidOptions;
			}
		}

		return (int) command.Run (device, arguments.Skip (start + 1).ToArray ());
	}
}
