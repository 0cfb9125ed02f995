/*
 * Console progress monitor for command-line tools. It hides log messages when quiet and prints
 * full exception text on errors. The first Ctrl+C turns into a cancellation.
 */
namespace MonoDevelop.Pss.Tools {
	using System;
	using System.Runtime.CompilerServices;
	using MonoDevelop.Core.ProgressMonitoring;

	public class ToolConsoleProgressMonitor : ConsoleProgressMonitor
	{
		public ToolConsoleProgressMonitor(bool quiet)
		{
			this.WrapText = false;
			this.IgnoreLogMessages = quiet;
			bool aborting = false;
			Console.CancelKeyPress += delegate(object sender, ConsoleCancelEventArgs e)  {
				if(!aborting)
				{
					aborting = true;
					Console.Error.WriteLine("^C");
					Cancel();
					// Setting e.Cancel keeps the process running while the cancellation ends the
					// tool; the aborting flag stops repeat prints and cancels, so a second Ctrl+C ends it.
					e.Cancel = true;
				}
			};
		}

		public override void ReportError(string message, Exception ex)
		{
			base.ReportError(message, ex);
			if(ex != null)
			{
				Console.Error.WriteLine(ex.ToString());
			}
		}
	}
}
