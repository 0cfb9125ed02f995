/*
 * Derives the app name and package paths from the compiled output: the name is its file name
 * without extension, and packages sit in the same directory.
 */
namespace MonoDevelop.Pss {
	using MonoDevelop.Projects;
	using MonoDevelop.Pss.Vita;
	using MonoDevelop.Core;
	using MonoDevelop.Pss.Windows;
	using MonoDevelop.Pss.Devices;

	public class PssProjectConfiguration : DotNetProjectConfiguration
	{
		public PssProjectConfiguration() : base()
		{
		}

		public PssProjectConfiguration(string name) : base(name)
		{
		}

		public string AppName
		{
			get
			{
				return CompiledOutputName.FileNameWithoutExtension;
			}
		}

		public string GetPackage(PssDevicePackageKind requiredPackageKind)
		{
			return PssExecutionCommand.GetPackage(CompiledOutputName.ParentDirectory, AppName,
												requiredPackageKind);
		}

		/// <summary>
		/// Gives obj/Name under the project directory, or obj/Platform/Name when a platform is set.
		/// </summary>
		public FilePath GetObjDirectory()
		{
			FilePath baseDir = ParentItem.BaseDirectory.Combine("obj");
			if(string.IsNullOrEmpty(Platform))
			{
				return baseDir.Combine(Name);
			}
			return baseDir.Combine(Platform, Name);
		}
	}
}
