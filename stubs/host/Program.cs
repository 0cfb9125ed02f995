// Stand-in for the IDE's command-line host: it starts what the add-in needs as the IDE does
// (Mono.Addins, Gtk#, the add-in's project binding) and runs the add-in's command-line tool,
// named by its type as an extension names it, with the command line.
using System;
using System.IO;
using MonoDevelop.Core;
using MonoDevelop.Projects;
using MonoDevelop.Pss;

static class Program
{
	static int Main (string[] args)
	{
		Runtime.Initialize (Path.Combine (Environment.GetFolderPath (Environment.SpecialFolder.ApplicationData), "pss-host"));
		Gtk.Application.Init ();
		Services.ProjectService.RegisterProjectBinding (new PssProjectBinding ());
		var tool = typeof (PssProjectBinding).Assembly.GetType ("CommandLineApplication", true);
		return ((IApplication) Activator.CreateInstance (tool, true)).Run (args);
	}
}
