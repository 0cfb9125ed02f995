/*
 * Defines the project type for this SDK. It accepts only the "pss" framework, makes its
 * configurations as PssProjectConfiguration copies of the base ones, and treats the package as the
 * output of executable targets. DoExecute first waits for the chosen device to be online. For
 * devices that need it, DoExecute then uploads the package and waits for the upload to finish.
 * Only then does it hand off to the base run, which gets its command from CreateExecutionCommand.
 * The build checks also count C/C++ sources and headers as inputs.
 */
namespace MonoDevelop.Pss {
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Xml;
	using System.IO;
	using System.Threading;
	using MonoDevelop.Core;
	using MonoDevelop.Core.ProgressMonitoring;
	using MonoDevelop.Projects;
	using MonoDevelop.Ide;
	using Mono.Addins;

	using Gtk;
	using MonoDevelop.Ide.Gui;
	using MonoDevelop.Core.Execution;
	using MonoDevelop.Core.Assemblies;
	using MonoDevelop.Pss.Devices;

	public class PssProject : DotNetProject
	{
		public PssProject() : base()
		{
		}

		public PssProject(string languageName) : base(languageName)
		{
		}

		public PssProject(string languageName, ProjectCreateInformation info, XmlElement projectOptions) : base(languageName, info, projectOptions)
		{
		}

		/// <summary>
		/// Builds the base configuration first so the subclass inherits every default it sets, then
		/// returns the subclass so the cast in GetConfiguration holds.
		/// </summary>
		public override SolutionItemConfiguration CreateConfiguration(string name)
		{
			var @base = base.CreateConfiguration(name);
			SolutionItemConfiguration configuration = new PssProjectConfiguration(name);
			configuration.CopyFrom(@base);
			return configuration;
		}

		public override bool SupportsFormat(FileFormat format)
		{
			return format.Id == "0";
		}

		public override TargetFrameworkMoniker GetDefaultTargetFrameworkId()
		{
			return PssSdk.DefaultFramework;
		}

		public override TargetFrameworkMoniker GetDefaultTargetFrameworkForFormat(FileFormat format)
		{
			return PssSdk.DefaultFramework;
		}

		public override bool SupportsFramework(TargetFramework framework)
		{
			return framework.Id.Identifier == "pss";
		}

		/// <summary>
		/// Hides the base method with a typed one; a configuration of any other type makes the cast
		/// throw InvalidCastException.
		/// </summary>
		public new PssProjectConfiguration GetConfiguration(ConfigurationSelector configSel)
		{
			return (PssProjectConfiguration) base.GetConfiguration(configSel);
		}

		/// <summary>
		/// Only executables can run. The command targets the default device and the output
		/// directory, and carries extra arguments gathered from every project of this type in the
		/// solution.
		/// </summary>
		protected override ExecutionCommand CreateExecutionCommand(ConfigurationSelector configSel, DotNetProjectConfiguration configuration)
		{
			PssProjectConfiguration conf = GetConfiguration(configSel);
			if(conf.CompileTarget == CompileTarget.Exe)
			{
				var additionalArgs = GetAdditionalArgsFromAllConfigurations(configSel);
				return new PssExecutionCommand(conf.AppName, conf.CompiledOutputName.ParentDirectory,
												PssSdk.DeviceManager.DefaultDevice, additionalArgs);
			}
			else
			{
				return null;
			}
		}

		/// <summary>
		/// For each project of this type, finds the solution configuration whose selector matches
		/// and reads that project's mapped extra arguments. Null or empty values are dropped. With
		/// no parent solution the result is null, not an empty list.
		/// </summary>
		private List<string> GetAdditionalArgsFromAllConfigurations(ConfigurationSelector configSel)
		{
			if(ParentSolution == null)
			{
				return null;
			}
			var result = ParentSolution.GetAllProjects().OfType<PssProject>().Select(project =>
			 {
				 foreach(ProjectConfigurationInfo configurationInfo in ParentSolution.GetConfigurations())
				 {
					 if(configurationInfo.Selector.Equals(configSel))
					 {
						 return project.GetConfiguration(configurationInfo.Configuration).AdditionalCommandLineArguments;
					 }
				 }
				 return null;
			}).Where(arg => !string.IsNullOrEmpty(arg)).ToList();
			return result;
		}

		/// <summary>
		/// Case is ignored, so "Main.CPP" gets the primary action and "util.H" gets "Header".
		/// </summary>
		public override string GetDefaultBuildAction(string fileName)
		{
			if(fileName.EndsWith(".c", StringComparison.OrdinalIgnoreCase) ||
				fileName.EndsWith(".cpp", StringComparison.OrdinalIgnoreCase))
			{
				return ConfigStrings.PrimaryLabel;
			}
			else if(fileName.EndsWith(".h", StringComparison.OrdinalIgnoreCase))
			{
				return "Header";
			}
			else
			{
				return base.GetDefaultBuildAction(fileName);
			}
		}

		protected override System.Collections.Generic.IEnumerable<string> GetStandardBuildActions()
		{
			return new string[]
			{
				"Header", ConfigStrings.SecondaryLabel
			};
		}

		protected override System.Collections.Generic.IList<string> GetCommonBuildActions()
		{
			return new string[]
			{
				"ClCompile", "Header", ConfigStrings.PrimaryLabel, "Text Style"
			};
		}

		/// <summary>
		/// For executables the output is the Psspac package, not the compiled assembly, so
		/// build-time checks look at the package.
		/// </summary>
		public override FilePath GetOutputFileName(ConfigurationSelector configuration)
		{
			PssProjectConfiguration conf = GetConfiguration(configuration);

			if(conf == null)
			{
				return null;
			}
			if(conf.CompileTarget == CompileTarget.Exe)
			{
				return (FilePath) conf.GetPackage(PssDevicePackageKind.Psspac);
			}

			return conf.CompiledOutputName;
		}

		/// <summary>
		/// Non-executables use the base time. Otherwise the package file's write time is used, and
		/// a missing file gives DateTime.MinValue, so the project counts as never built.
		/// </summary>
		protected override DateTime OnGetLastBuildTime(ConfigurationSelector configuration)
		{
			var conf = GetConfiguration(configuration);
			if(conf != null && conf.CompileTarget != CompileTarget.Exe)
			{
				return base.OnGetLastBuildTime(configuration);
			}

			string file = GetOutputFileName(configuration);
			if(file == null)
			{
				return DateTime.MinValue;
			}

			FileInfo fi = new FileInfo(file);
			return fi.Exists ? fi.LastWriteTime : DateTime.MinValue;
		}

		protected override bool CheckNeedsBuild(ConfigurationSelector sel)
		{
			if(base.CheckNeedsBuild(sel))
				return true;
			var conf = GetConfiguration(sel);
			if(conf == null)
				return false;

			// Compares against the base build time, not the package time, so a header saved 5
			// minutes after the assembly was compiled returns true.
			DateTime targetTime = base.OnGetLastBuildTime(sel);
			foreach(var file in Files.Where(delegate(ProjectFile projectFile) {
				return projectFile.BuildAction == ConfigStrings.PrimaryLabel ||
					   projectFile.BuildAction == ConfigStrings.SecondaryLabel ||
					   projectFile.BuildAction == "Header";
			}))
			{
				var filePath = file.FilePath;
				if(System.IO.File.Exists(filePath) && System.IO.File.GetLastWriteTime(filePath) > targetTime)
				{
					return true;
				}
			}
			return false;
		}

		protected override void DoExecute(IProgressMonitor monitor, MonoDevelop.Projects.ExecutionContext context, ConfigurationSelector configuration)
		{
			PssProjectConfiguration config = GetConfiguration(configuration);
			DeviceExecutionHandler executionHandler = (context.ExecutionHandler as DeviceExecutionHandler);
			PssDevice device = executionHandler != null?executionHandler.GetDevice():PssSdk.DeviceManager.DefaultDevice;
			// An offline device blocks on a cancel-only alert. The alert's token is cancelled when
			// the default device changes, so connecting a device closes it. The handler is removed
			// in finally so it cannot fire later.
			if(!device.IsOnline)
			{
				using(var cancelSource = new CancellationTokenSource())
				{
					EventHandler<DefaultDeviceChangedEventArgs> handler = delegate {
						cancelSource.Cancel();
					};
					PssSdk.DeviceManager.DefaultDeviceChanged += handler;
					try
					{
						string caption = AddinManager.CurrentLocalizer.GetString("PSS device is not connected");
						string message = AddinManager.CurrentLocalizer.GetString("Please connect and turn on your {0}.", device.Name);
						var md = new GenericMessage(caption, message, cancelSource.Token);
						md.Buttons.Add(AlertButton.Cancel);
						md.DefaultButton = 0;
						MessageService.GenericAlert(md);
					}
					finally
					{
						PssSdk.DeviceManager.DefaultDeviceChanged -= handler;
					}

					// Checked again because the alert closes both on user cancel and on any
					// default-device change; only an online device goes on.
					if(!device.IsOnline)
					{
						return;
					}
				}
			}

			// Waits on this thread for the upload; a failed upload ends execution before the app
			// runs.
			if(device.RequiresUpload)
			{
				using(var aggregatedMonitor = new AggregatedOperationMonitor(monitor))
				{
					var operation = PackageAndUpload(monitor, device, config.AppName,
													config.GetPackage(device.RequiredPackageKind));
					aggregatedMonitor.AddOperation(operation);
					operation.WaitForCompleted();
					if(!operation.Success)
					{
						return;
					}
				}
			}

			base.DoExecute(monitor, context, configuration);
		}

		/// <summary>
		/// The upload reports progress to a new output pad and the status bar, and takes only
		/// cancellation from the caller's monitor. A cancel cancels the upload. The aggregate
		/// monitor is disposed when the operation completes, so it outlives this method.
		/// </summary>
		private static IAsyncOperation PackageAndUpload(IProgressMonitor mon, PssDevice device, string appName,
														string fileUrl)
		{
			string icon = Gtk.Stock.GoDown;
			var uploadMonitor = IdeApp.Workbench.ProgressMonitors.GetOutputProgressMonitor(
							AddinManager.CurrentLocalizer.GetString("PSS: Upload"),
							icon,
							false, true);
			var statusBar = IdeApp.Workbench.ProgressMonitors.GetPadForMonitor(uploadMonitor);
			var statusBarMonitor = IdeApp.Workbench.ProgressMonitors.GetStatusProgressMonitor(
									AddinManager.CurrentLocalizer.GetString("Uploading to PSS device"), icon, false, true, false, statusBar);
			var progressMonitor = new AggregatedProgressMonitor(uploadMonitor);

			progressMonitor.AddSlaveMonitor(statusBarMonitor, MonitorAction.All);
			progressMonitor.AddSlaveMonitor(mon, MonitorAction.Cancel);
			var operation = device.Upload(progressMonitor, appName, fileUrl);
			progressMonitor.CancelRequested += delegate(IProgressMonitor monitor) {
				operation.Cancel();
			};
			operation.Completed += delegate(IAsyncOperation op)  {
				progressMonitor.Dispose();
			};
			return operation;
		}
	}
}
