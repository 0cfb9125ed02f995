/*
 * What each tool command provides: a name, a description, usage text and a run.
 */
using MonoDevelop.Pss.Devices;

internal interface ICommand
{
	string CommandName { get; }

	string GetDescription ();

	void PrintUsage ();

	CommandResult Run (PssDevice device, string[] args);
}
