/*
 * Main first hooks LoadDLL into assembly resolution, then CopyApp makes sure the program runs from
 * the SDK's add-in folder. When it is not already there, CopyApp copies this executable over the
 * target if the bytes differ, starts the target and returns true, so Main ends; an error inside
 * CopyApp also returns true. Only the copy in the add-in folder goes on to start a background
 * update check and show the main form.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Diagnostics;
using System.Windows;
using System.Security;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Net;
using System.IO;

namespace TalvaVel.Vita
{
	static class VitaCOMgui
	{
		static readonly Version APP_VERSION = Assembly.GetExecutingAssembly().GetName().Version;
		static readonly string PSM_PATH = Path.Combine(Environment.GetEnvironmentVariable("BELRAVEL_PSM_SDK") ?? "", @"tools\PsmStudio\");

		/// <summary>
		/// Runs on a background task; any download or parse failure, including a version string
		/// without a dot, is swallowed, and the client is still disposed.
		/// </summary>
		static void CheckForUpdates()
		{
			WebClient web = new WebClient();

			try
			{
				string latest_version = web.DownloadString("http://updates.vitacom.example/vitacom/latest_version");

				int[] ver = new[]
				{
					Convert.ToInt32(latest_version.Split('.')[0]),
					Convert.ToInt32(latest_version.Split('.')[1]),
				};

				// Compares major, then minor only: running 1.7, "1.8" gives 1 not above 1 but 8
				// above 7, so the prompt shows; "1.7.5" does not.
				if (ver[0] > APP_VERSION.Major || (ver[0] >= APP_VERSION.Major && ver[1] > APP_VERSION.Minor))
				{
					DialogResult answer = MessageBox.Show("Version " + latest_version + " is available. Do you want to download it now?", "Update — VitaCOMgui", MessageBoxButtons.YesNo, MessageBoxIcon.Asterisk);

					if (answer == DialogResult.Yes)
					{
						Process.Start("http://forum.vitacom.example/talk/viewtopic.php?f=54&t=12203");
					}
				}
			}
			catch { }
			finally
			{
				web.Dispose();
			}
		}

		static bool CopyApp()
		{
			try
			{
				// Check if PSM is installed

				if (Environment.GetEnvironmentVariable("BELRAVEL_PSM_SDK") == null)
				{
					// Without the SDK variable there is no install path; an older SDK variable
					// gets its own three-way prompt, and every branch ends the process at
					// Environment.Exit.
					if (Environment.GetEnvironmentVariable("BELRAVEL_PSS_SDK") != null)
					{
						var pss = MessageBox.Show("I have detected that you have the old (0.98) version of the PlayStation Mobile SDK.\nVitaCOM is not compatible with PSS 0.98.\n\nClick \"Yes\" to go to the PSM 0.99 download page, or click \"No\" to download an old version of VitaCOM that is compatible with PSS 0.98.", "Error! – VitaCOMgui", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Error);

						if (pss == DialogResult.Yes)
							Process.Start("http://www.playstation.com/psm/developer/index_e.html");
						if (pss == DialogResult.No)
							Process.Start("http://code.google.com/p/vitacom/downloads/detail?name=VitaCOMgui 1.7.4564.21106.exe");
					}
					else
						MessageBox.Show("Could not find PSM install path. Make sure the PlayStation Mobile SDK is installed on your computer.", "Error! – VitaCOMgui", MessageBoxButtons.OK, MessageBoxIcon.Error);

					Environment.Exit(0);
				}


				// App exists?

				// (its separators made this system's, so that the copy in place finds itself on Mono too)
				string appfile = Path.Combine(Environment.GetEnvironmentVariable("BELRAVEL_PSM_SDK"), @"tools\PsmStudio\AddIns\MonoDevelop.Psm\VitaCOMgui.exe").Replace('\\', Path.DirectorySeparatorChar);
				string thisapp = new Uri(Assembly.GetExecutingAssembly().GetName().CodeBase).LocalPath;

				// Already running from the add-in folder: false tells Main to carry on and open
				// the window.
				if (appfile.ToLower() == thisapp.ToLower())
					return false;


				// Compare files
				
				bool differs = true;
				// If either file cannot be read, such as when the target does not exist yet,
				// differs stays true and a copy is attempted.
				try
				{
					if (File.ReadAllBytes(appfile).SequenceEqual(File.ReadAllBytes(thisapp)))
						differs = false;
				}
				catch { }


				// Copy app and run

				try
				{
					// An IOException during the copy is ignored, and whatever file is at the
					// target is still started.
					if (differs)
						File.Copy(thisapp, appfile, true);
				}
				catch (IOException) { }

				Process p = new Process();
				p.StartInfo = new ProcessStartInfo(appfile);
				p.Start();
				
				return true;
			}
			catch (Exception ee)
			{
				if (GlobalTools.SaveException(ee))
					MessageBox.Show("Error. Please send error_log_gui.txt to support@vitacom.example", "Error! – VitaCOMgui", MessageBoxButtons.OK, MessageBoxIcon.Error);

				// Also true, so after an unexpected error this instance ends without showing the
				// window; the message appears only when SaveException returns true.
				return true;
			}
		}

		private static string getProgramFilesx86Path()
		{
			// http://blogs.msdn.com/b/csgurudev/archive/2010/09/15/how-to-handle-x64-specific-folders-programfilesx86-syswow64programs-in-c-net-applications.aspx
			string r = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);   // on x64 will return "C:\Program Files (x86)"
			if (string.IsNullOrEmpty(r))
			{
				r = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);         // on x64 will return "C:\Program Files" and on x86 will return "C:\Program Files"
			}
			return r;
		}

		private static Assembly LoadDLL(object sender, ResolveEventArgs e)
		{
			// Handles only names ending in .Ide, .Psm or .Tasks; for any other name it returns
			// null, and resolution fails as it otherwise would.
			try
			{
				// The simple name is the part before the first comma, so "X.Ide, Version=…"
				// becomes "X.Ide" and is loaded as X.Ide.dll by relative file name.
				if (e.Name.Substring(0, e.Name.IndexOf(',')).EndsWith(".Ide") || e.Name.Substring(0, e.Name.IndexOf(',')).EndsWith(".Psm"))
					return Assembly.LoadFrom(e.Name.Substring(0, e.Name.IndexOf(',')) + ".dll");
				else if (e.Name.Substring(0, e.Name.IndexOf(',')).EndsWith(".Tasks"))
					return Assembly.LoadFrom(Path.Combine(getProgramFilesx86Path(), @"MSBuild\Belravel\", e.Name.Substring(0, e.Name.IndexOf(',')) + ".dll"));
				else
					return null;
			}
			catch (Exception ex)
			{
				// Any failure while loading is treated as a missing SDK: message, log, then the
				// process ends, so the return below is never reached.
				MessageBox.Show("Could not load required DLLs. Make sure the PlayStation Mobile SDK is installed on your computer.");
				GlobalTools.SaveException(ex);
				Environment.Exit(0);
				return null;
			}
		}

		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		static void Main()
		{
			// Registered before anything else so that assemblies needed by CopyApp and by the main
			// form can be found through LoadDLL.
			AppDomain.CurrentDomain.AssemblyResolve += LoadDLL;
			if (CopyApp())
				return;

			new Task(() =>
			{
				CheckForUpdates();
			}).Start();

			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);
			RunMainForm();
		}

		// a method of its own: under Mono, compiling it loads the window's assemblies, which LoadDLL may have to find
		[MethodImpl(MethodImplOptions.NoInlining)]
		static void RunMainForm()
		{
			Application.Run(new VCg_MainForm());
		}
	}
}
