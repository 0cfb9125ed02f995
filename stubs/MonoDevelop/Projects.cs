// Stand-in for the IDE host's project model (MonoDevelop.Projects): a solution and the MSBuild
// project files it names, each project made through the project binding the host registered.
// Build compiles nothing: it reports each missing source file as an error.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using MonoDevelop.Core;
using MonoDevelop.Core.Assemblies;
using MonoDevelop.Core.Execution;

namespace MonoDevelop.Projects
{
	public enum CompileTarget
	{
		Exe, Library, WinExe, Module,
	}

	public interface IProjectBinding
	{
		string Name { get; }
		Project CreateProject (ProjectCreateInformation info, XmlElement projectOptions);
		Project CreateSingleFileProject (string sourceFile);
		bool CanCreateSingleFileProject (string sourceFile);
	}

	public class ProjectCreateInformation
	{
		public string ProjectName { get; set; }
		public FilePath ProjectBasePath { get; set; }
	}

	public class FileFormat
	{
		public string Id { get; set; }
	}

	public class ProjectFile
	{
		public ProjectFile (FilePath filePath, string buildAction)
		{
			FilePath = filePath;
			BuildAction = buildAction;
		}

		public FilePath FilePath { get; private set; }
		public string BuildAction { get; set; }
	}

	public abstract class ConfigurationSelector
	{
		internal abstract bool Matches (SolutionItemConfiguration configuration);
	}

	// A solution configuration id such as "Debug|Any CPU"; a project configuration matches it by
	// its own id or, failing that, by its name.
	public class SolutionConfigurationSelector : ConfigurationSelector
	{
		public SolutionConfigurationSelector (string id)
		{
			Id = id ?? "";
		}

		public string Id { get; private set; }

		internal override bool Matches (SolutionItemConfiguration configuration)
		{
			return configuration.Id == Id || configuration.Name == Id.Split ('|') [0];
		}

		public override bool Equals (object obj)
		{
			var other = obj as SolutionConfigurationSelector;
			return other != null && other.Id == Id;
		}

		public override int GetHashCode ()
		{
			return Id.GetHashCode ();
		}
	}

	public class ProjectConfigurationInfo
	{
		public ConfigurationSelector Selector { get; set; }
		public ConfigurationSelector Configuration { get; set; }
	}

	public class SolutionItemConfiguration
	{
		public SolutionItemConfiguration (string name)
		{
			Name = name;
		}

		public string Name { get; private set; }
		public string Platform { get; set; }
		public Project ParentItem { get; internal set; }

		public string Id {
			get { return string.IsNullOrEmpty (Platform) ? Name : Name + "|" + Platform; }
		}

		public virtual void CopyFrom (SolutionItemConfiguration configuration)
		{
			Platform = configuration.Platform;
		}
	}

	public class DotNetProjectConfiguration : SolutionItemConfiguration
	{
		public DotNetProjectConfiguration () : base (null)
		{
		}

		public DotNetProjectConfiguration (string name) : base (name)
		{
		}

		public FilePath OutputDirectory { get; set; }
		public string OutputAssembly { get; set; }
		public CompileTarget CompileTarget { get; set; }
		public string AdditionalCommandLineArguments { get; set; }

		public FilePath CompiledOutputName {
			get { return OutputDirectory.Combine (OutputAssembly + (CompileTarget == CompileTarget.Library ? ".dll" : ".exe")); }
		}

		public override void CopyFrom (SolutionItemConfiguration configuration)
		{
			base.CopyFrom (configuration);
			var other = configuration as DotNetProjectConfiguration;
			if (other == null)
				return;
			OutputDirectory = other.OutputDirectory;
			OutputAssembly = other.OutputAssembly;
			CompileTarget = other.CompileTarget;
			AdditionalCommandLineArguments = other.AdditionalCommandLineArguments;
		}
	}

	public class BuildResult
	{
		public int ErrorCount { get; set; }
		public bool Failed { get { return ErrorCount > 0; } }
	}

	public class ExecutionContext
	{
		public ExecutionContext (IExecutionHandler executionHandler, IConsole console)
		{
			ExecutionHandler = executionHandler;
			Console = console;
		}

		public IExecutionHandler ExecutionHandler { get; private set; }
		public IConsole Console { get; private set; }
	}

	public class WorkspaceItem
	{
		public string Name { get; set; }
		public FilePath FileName { get; set; }
	}

	public class Solution : WorkspaceItem
	{
		internal readonly List<Project> Items = new List<Project> ();
		internal readonly List<string> ConfigurationIds = new List<string> ();

		public Project StartupItem { get; set; }
		public bool SingleStartup { get { return MultiStartupItems.Count == 0; } }
		public List<Project> MultiStartupItems { get; } = new List<Project> ();

		public string DefaultConfigurationId {
			get { return ConfigurationIds.FirstOrDefault () ?? Items.SelectMany (p => p.Configurations).Select (c => c.Id).FirstOrDefault (); }
		}

		public Project FindProjectByName (string name)
		{
			return Items.FirstOrDefault (p => p.Name == name);
		}

		public IEnumerable<Project> GetAllProjects ()
		{
			return Items;
		}

		public IEnumerable<ProjectConfigurationInfo> GetConfigurations ()
		{
			return ConfigurationIds.Select (id => new SolutionConfigurationSelector (id))
				.Select (s => new ProjectConfigurationInfo { Selector = s, Configuration = s });
		}
	}

	public class Project : WorkspaceItem
	{
		public FilePath BaseDirectory { get; set; }
		public Solution ParentSolution { get; internal set; }
		public List<ProjectFile> Files { get; } = new List<ProjectFile> ();
		public List<SolutionItemConfiguration> Configurations { get; } = new List<SolutionItemConfiguration> ();

		public virtual SolutionItemConfiguration CreateConfiguration (string name)
		{
			return new SolutionItemConfiguration (name);
		}

		public SolutionItemConfiguration GetConfiguration (ConfigurationSelector configuration)
		{
			return Configurations.FirstOrDefault (configuration.Matches);
		}

		public BuildResult Build (IProgressMonitor monitor, ConfigurationSelector configuration, bool buildReferences)
		{
			var result = new BuildResult ();
			foreach (var file in Files.Where (f => f.BuildAction == "Compile" && !File.Exists (f.FilePath))) {
				monitor.ReportError (string.Format ("{0}: source file not found", file.FilePath), null);
				result.ErrorCount++;
			}
			return result;
		}

		public virtual string GetDefaultBuildAction (string fileName)
		{
			return Path.GetExtension (fileName) == ".cs" ? "Compile" : "None";
		}

		public virtual FilePath GetOutputFileName (ConfigurationSelector configuration)
		{
			var conf = GetConfiguration (configuration) as DotNetProjectConfiguration;
			return conf != null ? conf.CompiledOutputName : null;
		}

		// The time the compiled assembly was written.
		protected virtual DateTime OnGetLastBuildTime (ConfigurationSelector configuration)
		{
			var conf = GetConfiguration (configuration) as DotNetProjectConfiguration;
			string file = conf != null ? conf.CompiledOutputName : null;
			return file != null && File.Exists (file) ? File.GetLastWriteTime (file) : DateTime.MinValue;
		}

		public bool NeedsBuilding (ConfigurationSelector configuration)
		{
			return CheckNeedsBuild (configuration);
		}

		public ProjectFile AddFile (string fileName)
		{
			var file = new ProjectFile (fileName, GetDefaultBuildAction (fileName));
			Files.Add (file);
			return file;
		}

		protected virtual bool CheckNeedsBuild (ConfigurationSelector configuration)
		{
			var time = OnGetLastBuildTime (configuration);
			return Files.Any (f => f.BuildAction == "Compile" && File.Exists (f.FilePath) && File.GetLastWriteTime (f.FilePath) > time);
		}
	}

	public class DotNetProject : Project
	{
		public DotNetProject ()
		{
		}

		public DotNetProject (string languageName)
		{
			LanguageName = languageName;
		}

		public DotNetProject (string languageName, ProjectCreateInformation info, XmlElement projectOptions) : this (languageName)
		{
			Name = info.ProjectName;
			BaseDirectory = info.ProjectBasePath;
		}

		public string LanguageName { get; private set; }
		public CompileTarget CompileTarget { get; set; }

		public override SolutionItemConfiguration CreateConfiguration (string name)
		{
			return new DotNetProjectConfiguration (name) { CompileTarget = CompileTarget };
		}

		public virtual bool SupportsFormat (FileFormat format)
		{
			return true;
		}

		public virtual TargetFrameworkMoniker GetDefaultTargetFrameworkId ()
		{
			return new TargetFrameworkMoniker (".NETFramework", "4.0");
		}

		public virtual TargetFrameworkMoniker GetDefaultTargetFrameworkForFormat (FileFormat format)
		{
			return GetDefaultTargetFrameworkId ();
		}

		public virtual bool SupportsFramework (TargetFramework framework)
		{
			return true;
		}

		protected virtual IEnumerable<string> GetStandardBuildActions ()
		{
			return new[] { "Compile", "None" };
		}

		protected virtual IList<string> GetCommonBuildActions ()
		{
			return new[] { "Compile", "None" };
		}

		protected virtual ExecutionCommand CreateExecutionCommand (ConfigurationSelector configSel, DotNetProjectConfiguration configuration)
		{
			// This stub returns null here, so DoExecute reports that the project cannot be
			// executed unless a subclass overrides this. MonoDevelop's DotNetProject instead
			// builds a DotNetExecutionCommand for the configuration's compiled output.
			return null;
		}

		public void Execute (IProgressMonitor monitor, ExecutionContext context, ConfigurationSelector configuration)
		{
			DoExecute (monitor, context, configuration);
		}

		// Runs the project's execution command through the context's handler and waits for it.
		protected virtual void DoExecute (IProgressMonitor monitor, ExecutionContext context, ConfigurationSelector configuration)
		{
			var command = CreateExecutionCommand (configuration, GetConfiguration (configuration) as DotNetProjectConfiguration);
			if (command == null || !context.ExecutionHandler.CanExecute (command)) {
				monitor.ReportError ("The project cannot be executed", null);
				return;
			}
			context.ExecutionHandler.Execute (command, context.Console).WaitForCompleted ();
		}
	}

	public static class Services
	{
		public static readonly ProjectService ProjectService = new ProjectService ();
	}

	public class ProjectService
	{
		readonly List<IProjectBinding> bindings = new List<IProjectBinding> ();

		public void RegisterProjectBinding (IProjectBinding binding)
		{
			bindings.Add (binding);
		}

		// Reads a .sln: its projects, its configurations and its startup item (the one its
		// StartupItem property names, else the first project); anything else reads as nothing.
		public WorkspaceItem ReadWorkspaceItem (IProgressMonitor monitor, string file)
		{
			if (Path.GetExtension (file) != ".sln")
				return null;
			var dir = Path.GetDirectoryName (Path.GetFullPath (file));
			var solution = new Solution { Name = Path.GetFileNameWithoutExtension (file), FileName = file };
			string startup = null;
			foreach (var line in File.ReadAllLines (file)) {
				var m = Regex.Match (line, "^Project\\(\"[^\"]*\"\\)\\s*=\\s*\"([^\"]*)\",\\s*\"([^\"]*proj)\"");
				if (m.Success) {
					var project = ReadProject (Path.Combine (dir, m.Groups [2].Value.Replace ('\\', '/')), m.Groups [1].Value);
					project.ParentSolution = solution;
					solution.Items.Add (project);
				} else if ((m = Regex.Match (line, "^\\s*([^=.{]+\\|[^=]+?)\\s*=\\s*\\1\\s*$")).Success) {
					solution.ConfigurationIds.Add (m.Groups [1].Value);
				} else if ((m = Regex.Match (line, "^\\s*StartupItem\\s*=\\s*(.+?)\\s*$")).Success) {
					startup = Path.Combine (dir, m.Groups [1].Value.Replace ('\\', '/'));
				}
			}
			solution.StartupItem = solution.Items.FirstOrDefault (p => p.FileName == startup) ?? solution.Items.FirstOrDefault ();
			return solution;
		}

		DotNetProject ReadProject (string file, string name)
		{
			if (bindings.Count == 0)
				throw new InvalidOperationException ("No project binding is registered");
			var doc = new XmlDocument ();
			doc.Load (file);
			Func<XmlNode, string, string> property = (node, prop) => {
				var e = node.SelectSingleNode (".//*[local-name()='" + prop + "']");
				return e == null ? null : e.InnerText.Trim ();
			};
			var dir = Path.GetDirectoryName (file);
			var options = doc.CreateElement ("Options");
			options.SetAttribute ("language", "C#");
			var info = new ProjectCreateInformation { ProjectName = name, ProjectBasePath = dir };
			var project = (DotNetProject) bindings [0].CreateProject (info, options);
			project.FileName = file;
			CompileTarget target;
			project.CompileTarget = Enum.TryParse (property (doc, "OutputType"), true, out target) ? target : CompileTarget.Library;
			foreach (XmlElement group in doc.SelectNodes ("//*[local-name()='PropertyGroup'][@Condition]")) {
				var m = Regex.Match (group.GetAttribute ("Condition"), "==\\s*'([^|']+)\\|?([^']*)'");
				if (!m.Success)
					continue;
				var conf = (DotNetProjectConfiguration) project.CreateConfiguration (m.Groups [1].Value);
				conf.Platform = m.Groups [2].Value;
				conf.OutputAssembly = property (group, "AssemblyName") ?? property (doc, "AssemblyName") ?? name;
				conf.OutputDirectory = Path.Combine (dir, (property (group, "OutputPath") ?? "bin").Replace ('\\', '/'));
				conf.ParentItem = project;
				project.Configurations.Add (conf);
			}
			foreach (XmlElement item in doc.SelectNodes ("//*[local-name()='ItemGroup']/*[@Include]"))
				project.Files.Add (new ProjectFile (Path.Combine (dir, item.GetAttribute ("Include").Replace ('\\', '/')), item.LocalName));
			return project;
		}
	}
}
