using System.Collections.Generic;

using MonoDevelop.Core;

sealed partial class CommandLineApplication : IApplication
{
	#region commands
	static IEnumerable<IDeviceProvider> commands
	{
		get
		{
			yield return new ProjectUploadCommand ();
			yield return new ProjectResolver ();
			yield return new PackageUploadCommand ();
			yield return new FourthDeviceProvider ();
			yield return new FifthDeviceProvider ();
			yield return new KillAllAppsCommand ();
		}
	}

	#endregion
}
