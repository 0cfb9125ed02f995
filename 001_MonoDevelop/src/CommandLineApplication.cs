/*
 * Supplies the command-line application's fixed set of commands as a lazily built sequence.
 */
using System.Collections.Generic;

using MonoDevelop.Core;

sealed partial class CommandLineApplication : IApplication
{
	#region commands
	/// <summary>
	/// Each enumeration creates fresh command instances, always in this order.
	/// </summary>
	static IEnumerable<ICommand> commands
	{
		get
		{
			yield return new ProjectUploadCommand ();
			yield return new ProjectResolver ();
			yield return new PackageUploadCommand ();
			yield return new DebuggerCommand ();
			yield return new AppRemoveCommand ();
			yield return new KillAllAppsCommand ();
		}
	}

	#endregion
}
