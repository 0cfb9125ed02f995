/*
 * Runs the program's private static start helpers against real processes. CopyApp must copy the
 * executable into the SDK folder named by BELRAVEL_PSM_SDK and launch the copy. CheckForUpdates
 * must query a stub server reached as an HTTP proxy. Environment variables set here are cleared in
 * finally blocks so later tests do not see them.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;
using App = TalvaVel.Vita.VitaCOMgui;

public class StartTests
{
	static string Cmdline(Process p)
	{
		// Reads the command line from Linux procfs; a process that exits before the read gives an
		// empty string instead of failing the search.
		try { return File.ReadAllText("/proc/" + p.Id + "/cmdline"); }
		catch (IOException) { return ""; }
	}

	[Fact]
	public void CopyAppCopiesIntoTheSdkAndTheCopyStartsInPlace()
	{
		using (VcgFolder dir = new VcgFolder())
		{
			string sdk = Path.Combine(dir.Root, "sdk"), addin = Path.Combine(sdk, "tools/PsmStudio/AddIns/MonoDevelop.Psm"), appfile = addin + "/VitaCOMgui.exe";
			Directory.CreateDirectory(addin);
			File.Copy(Vcg.Bin + "/libuser32.so", addin + "/libuser32.so");
			// the copy finds Belravel.Psm in the current folder only through LoadDLL
			File.Copy(Vcg.Bin + "/Belravel.Psm.dll", "Belravel.Psm.dll");
			File.Copy(Vcg.Bin + "/libpsm_device64.so", "libpsm_device64.so");
			Environment.SetEnvironmentVariable("BELRAVEL_PSM_SDK", sdk);
			try
			{
				Assert.True((bool)Vcg.Call(typeof(App), null, "CopyApp"));
				Assert.Equal(File.ReadAllBytes(Vcg.Bin + "/VitaCOMgui.exe"), File.ReadAllBytes(appfile));
				// the started copy is in place: it opens its window (which writes vcconfig.xml) and stays
				for (int i = 0; i < 300 && !File.Exists("vcconfig.xml"); i++) Thread.Sleep(100);
				// Single requires exactly one process whose command line holds the copied path.
				using (Process copy = Process.GetProcesses().Single(p => Cmdline(p).Contains(appfile)))
				{
					Assert.True(File.Exists("vcconfig.xml"));
					Assert.False(copy.WaitForExit(1000));
					copy.Kill();
				}
			}
			finally { Environment.SetEnvironmentVariable("BELRAVEL_PSM_SDK", null); }
		}
	}

	[Fact]
	public void UpdateCheckOffersTheNewerVersionOfTheServer()
	{
		// The build configuration is the name of the folder above Bin, used to find or build the
		// stub server's output.
		string config = Path.GetFileName(Path.GetDirectoryName(Vcg.Bin)), project = Path.GetFullPath(Vcg.Bin + "/../../../../stubs/update-server/");
		if (!File.Exists(project + "bin/" + config + "/net48/UpdateServer.exe"))
			Process.Start("dotnet", "build -c " + config + " \"" + project + "UpdateServer.csproj\"").WaitForExit();
		ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + project + "bin/" + config + "/net48/UpdateServer.exe\" 9.4") { UseShellExecute = false, RedirectStandardOutput = true };
		using (Process server = Process.Start(info))
		{
			try
			{
				// The stub prints its address after "listening on ", and pointing http_proxy there
				// sends the program's update request to the stub.
				Environment.SetEnvironmentVariable("http_proxy", server.StandardOutput.ReadLine().Substring("listening on ".Length));
				var seen = Vcg.Dialogs(() => Vcg.Call(typeof(App), null, "CheckForUpdates"));
				Assert.Equal(new[] { "Update — VitaCOMgui: Version 9.4 is available. Do you want to download it now?" }, seen);
				Assert.Equal("GET http://updates.vitacom.example/vitacom/latest_version HTTP/1.1 -> 200", server.StandardOutput.ReadLine());
			}
			finally
			{
				Environment.SetEnvironmentVariable("http_proxy", null);
				server.Kill();
			}
		}
	}
}
