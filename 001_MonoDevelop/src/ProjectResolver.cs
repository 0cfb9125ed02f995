/*
 * Implements the "run" command, which resolves a PSM project from a solution, builds it, and then
 * uploads and launches its package on a device. Run parses the options into instance
 * fields. It passes at most one leftover argument to BuildProject as the solution path. It then
 * gives the chosen configuration's app name, and the package for the device's required kind, to
 * RunOnDevice. Both static helpers are internal, and the "debugger" command reuses RunOnDevice, so
 * changes to them affect both commands.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Mono.Options;

using MonoDevelop.Core;
using MonoDevelop.Core.Execution;
using MonoDevelop.Core.ProgressMonitoring;
using MonoDevelop.Pss;
using MonoDevelop.Pss.Devices;
using MonoDevelop.Pss.Tools;
using MonoDevelop.Projects;

sealed class ProjectResolver : ICommand
{
	OptionSet options;

	/// <summary>
	/// These fields are set only by the OptionSet callbacks, so they hold command-line values only
	/// after Parse has run.
	/// </summary>
	string project_name;
	string configuration_name;
	bool build_only;
	bool debug;
	bool quiet;

	public ProjectResolver ()
	{
		options = new OptionSet ()
			.Add ("p=|project=", (v) => project_name = v)
			.Add ("c=|configuration=", (v) => configuration_name = v)
			.Add ("b|build-only", (v) => build_only = true)
			.Add ("d|debug", (v) => debug = true)
			.Add ("q|quiet", (v) => quiet = true);
	}

	public string CommandName {
		get { return "run"; }
	}

	public string GetDescription ()
	{
		return "Run the PSM app on the PSP";
	}

	public void PrintUsage ()
	{
		Console.WriteLine ("  pss run [options] [SOLUTION]");
		Console.WriteLine ("  SOLUTION defaults to the only solution file in the current directory");
		Console.WriteLine ();
		Console.WriteLine ("Options:");
		options.WriteOptionDescriptions (Console.Out);
	}

	public CommandResult Run (PssDevice device, string[] args)
	{
		List<string> extra_args;

		try {
			// Parse returns the arguments that no option consumed; a malformed option value throws
			// OptionException instead.
			extra_args = options.Parse (args);
		} catch (OptionException ex) {
			Console.Error.WriteLine ("Error processing command line: " + ex.Message);
			return CommandResult.InvalidOptions;
		}

		// Only one leftover argument, the solution path, is allowed; for example, "pss run a.sln
		// b.sln" leaves two and fails here.
		if (extra_args.Count > 1) {
			Console.Error.WriteLine ("Unknown command line option(s)");
			return CommandResult.BadCommandLine;
		}

		using (var monitor = new ToolConsoleProgressMonitor (quiet)) {
			try {
				PssProject proj;
				PssProjectConfiguration cfg;

				// The leftover list, empty or with one entry, becomes the solution file name; proj
				// and cfg are usable only when Success comes back.
				CommandResult retval = BuildProject (monitor, extra_args.SingleOrDefault (), project_name, configuration_name, false, out proj, out cfg);
				if (retval != CommandResult.Success || build_only)
					return retval;

				return RunOnDevice (monitor, device, cfg.AppName, cfg.GetPackage (device.RequiredPackageKind), debug);
			} catch (Exception ex) {
				monitor.ReportError (null, ex);
				return CommandResult.UnhandledException;
			}
		}
	}

	/// <summary>
	/// Uploads the package first when the device needs it, then starts the app and blocks until the
	/// run operation completes. An upload result other than Success is returned before RunApp;
	/// otherwise the result is Success once the run finishes.
	/// </summary>
	internal static CommandResult RunOnDevice (IProgressMonitor monitor, PssDevice device, string app_name, string project_package, bool debug)
	{
		IConsole console = null;

		// The console adapter is created only without debugging; when debugging, null is passed
		// and !debug tells RunApp not to attach output.
		if (!debug)
			console = new ConsoleAdapter ();

		// Every operation is added to this group so it is tracked against the monitor; the finally
		// block disposes the group on every path.
		var op_group = new AggregatedOperationMonitor (monitor);
		IAsyncOperation cur = null;

		try {
			if (device.RequiresUpload) {
				cur = device.Upload (monitor, app_name, project_package);
				op_group.AddOperation (cur);
				cur.WaitForCompleted ();

				var res = KillAllAppsCommand.ReportResult (monitor, cur);
				if (res != CommandResult.Success)
					return res;
				
				// The upload operation is disposed here because cur is reassigned to the run
				// operation next, and the finally block disposes only the last one.
				if (cur is IDisposable)
					((IDisposable)cur).Dispose ();
			}

			monitor.Log.WriteLine ("Running application ...");

			cur = device.RunApp (app_name, project_package, !debug, console);

			op_group.AddOperation (cur);
			cur.WaitForCompleted ();

			return CommandResult.Success;

		} finally {
			op_group.Dispose ();

			if (console != null)
				console.Dispose ();
			
			if (cur is IDisposable)
				((IDisposable)cur).Dispose ();
		}
	}

	/// <summary>
	/// Resolves the startup project in the configuration NAME|PLATFORM through BuildProject; where
	/// the name or the platform is not given, that of the solution's default configuration stands.
	/// </summary>
	internal static CommandResult Resolve (IProgressMonitor monitor,
	                                       string solution_file_name, string configuration_name, string platform_name, bool no_build,
	                                       out PssProject retproj, out PssProjectConfiguration retcfg)
	{
		string configuration_id = null;

		if (configuration_name != null || platform_name != null) {
			var file_name = solution_file_name ?? OnlySolutionFile ();
			var solution = file_name == null ? null : Services.ProjectService.ReadWorkspaceItem (monitor, file_name) as Solution;
			var default_id = ((solution == null ? null : solution.DefaultConfigurationId) ?? "") + "|";
			var parts = default_id.Split ('|');
			configuration_id = (configuration_name ?? parts [0]) + "|" + (platform_name ?? parts [1]);
		}

		return BuildProject (monitor, solution_file_name, null, configuration_id, no_build, out retproj, out retcfg);
	}

	/// <summary>
	/// The only solution file in the current directory; null when there is none or several.
	/// </summary>
	static string OnlySolutionFile ()
	{
		var solution_files = Directory.GetFiles (Environment.CurrentDirectory, "*.sln");
		return solution_files.Length == 1 ? solution_files [0] : null;
	}

	/// <summary>
	/// Resolves the solution, then the project, then the configuration, and builds unless no_build. The
	/// out values start as null and are filled as each step succeeds, so after a failure they may
	/// be partly set.
	/// </summary>
	internal static CommandResult BuildProject (IProgressMonitor monitor,
	                                            string solution_file_name, string project_name, string configuration_name, bool no_build,
	                                            out PssProject retproj, out PssProjectConfiguration retcfg)
	{
		retproj = null;
		retcfg = null;

		if (solution_file_name == null) {
			// When the working directory holds no .sln file or several, this is null, and the
			// command fails below.
			solution_file_name = OnlySolutionFile ();

			if (solution_file_name == null) {
				monitor.ReportError ("Missing required 'solution' option and there is not precisely one solution file in the current directory", null);
				return CommandResult.InternalError;
			}
		}

		// The "as" cast yields null when the file loads as a workspace item that is not a
		// Solution.
		var solution = Services.ProjectService.ReadWorkspaceItem (monitor, solution_file_name) as Solution;
		if (solution == null) {
			monitor.ReportError ("Did not find the named solution", null);
			return CommandResult.InternalError;
		}

		if (project_name != null) {
			// A named project must also be a PssProject; naming a non-PSM project fails the same
			// way as a missing name.
			retproj = solution.FindProjectByName (project_name) as PssProject;
			if (retproj == null) {
				monitor.ReportError ("Did not find the named project in the solution", null);
				return CommandResult.InternalError;
			}
		}

		monitor.Log.WriteLine ("Found solution {0}", solution.Name);

		if (retproj == null) {
			// With a single startup item, that item must be a PssProject. With several, the one
			// PssProject among them is taken.
			retproj = solution.SingleStartup ? 
				solution.StartupItem as PssProject :
				solution.MultiStartupItems.OfType<PssProject> ().SingleOrDefault ();
			if (retproj == null) {
				monitor.ReportError ("Cannot determine which PSM project to use as the startup project", null);
				return CommandResult.InternalError;
			}
		}

		monitor.Log.WriteLine ("Using project {0}", retproj.Name);

		// Only executable projects can be launched, so library projects are rejected with
		// UsageError.
		if (retproj.CompileTarget != CompileTarget.Exe) {
			monitor.ReportError ("The project is not an executable project", null);
			return CommandResult.UsageError;
		}

		if (String.IsNullOrEmpty (configuration_name))
			configuration_name = solution.DefaultConfigurationId;

		// The same selector is used to look up and to build the configuration, so the package
		// returned matches what was built.
		var selector = new SolutionConfigurationSelector (configuration_name);
		monitor.Log.WriteLine ("Using configuration {0}", configuration_name);
		retcfg = retproj.GetConfiguration (selector) as PssProjectConfiguration;
		if (retcfg == null) {
			monitor.ReportError ("Could not find the named project configuration", null);
			return CommandResult.UsageError;
		}

		if (!no_build) {
			monitor.BeginTask ("Building", 0);
			try {
				var build_res = retproj.Build (monitor, selector, true);
				if (build_res.Failed) {
					monitor.ReportError ("Compiling the project failed", null);
					return CommandResult.BuildError;
				}
			} finally {
				// EndTask balances BeginTask even when Build throws.
				monitor.EndTask ();
			}
		}

		return CommandResult.Success;
	}
}
