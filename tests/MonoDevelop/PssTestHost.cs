// The add-in's process-wide state, set up once as its host sets it up (PssSdk reads PSS_SDK once):
// the simulator (runppu under PSS_SDK), an Android device and a Vita kept in folders under Root.
using System;
using System.IO;
using System.Reflection;
using MonoDevelop.Core;
using MonoDevelop.Projects;
using MonoDevelop.Pss;

static class PssTestHost
{
	public static readonly string Root = Path.Combine (Path.GetTempPath (), "pss-cli-" + Guid.NewGuid ().ToString ("N"));
	public static readonly IApplication Tool;

	static PssTestHost ()
	{
		Write ("sdk/target/androidlauncher.apk", "");
		Write ("sdk/target/androidlauncher.pspac", "");
		Write ("sdk/target/launcher_param.h", "3");
		Directory.CreateDirectory (At ("sdk/bin"));
		File.Copy (Path.Combine (AppDomain.CurrentDomain.BaseDirectory, "runppu.exe"), At ("sdk/bin/runppu.exe"));
		Write ("android/phone1/online", "1");
		Write ("vita/vita1/online", "1");
		Write ("vita/vita1/guid", "01234567-89ab-cdef-0123-456789abcdef");
		Environment.SetEnvironmentVariable ("PSS_SDK", At ("sdk"));
		Environment.SetEnvironmentVariable ("ANDROID_DEVICE_DIR", At ("android"));
		Environment.SetEnvironmentVariable ("BELRAVEL_DEVICE_DIR", At ("vita"));

		Runtime.Initialize (At ("addins"));
		Assembly.Load ("gtk-sharp, Version=2.12.0.0, Culture=neutral, PublicKeyToken=35e10195dab3c99f")
			.GetType ("Gtk.Application").GetMethod ("Init", Type.EmptyTypes).Invoke (null, null);
		Services.ProjectService.RegisterProjectBinding (new PssProjectBinding ());
		Tool = (IApplication) Activator.CreateInstance (typeof (PssProjectBinding).Assembly.GetType ("CommandLineApplication", true), true);
	}

	public static string At (string path)
	{
		return Path.Combine (Root, path);
	}

	public static void Write (string path, string text)
	{
		Directory.CreateDirectory (Path.GetDirectoryName (At (path)));
		File.WriteAllText (At (path), text);
	}

	// A solution of one project NAME, built as far as the stand-in build goes: its app folder
	// (with belravel_sys/body.bin) and its package sit in bin/Debug.
	public static string Solution (string name, string outputType = "Exe", bool source = true)
	{
		Write (name + "/" + name + ".csproj", "<Project xmlns=\"http://schemas.microsoft.com/developer/msbuild/2003\">"
			+ "<PropertyGroup><OutputType>" + outputType + "</OutputType><AssemblyName>" + name + "</AssemblyName></PropertyGroup>"
			+ "<PropertyGroup Condition=\" '$(Configuration)|$(Platform)' == 'Debug|AnyCPU' \"><OutputPath>bin\\Debug</OutputPath></PropertyGroup>"
			+ "<ItemGroup><Compile Include=\"Main.cs\" /></ItemGroup></Project>");
		Write (name + "/" + name + ".sln", "Project(\"{FAE04EC0-301F-11D3-BF4B-00C04F79EFBC}\") = \"" + name + "\", \"" + name + ".csproj\", \"{6E0C8E44-55F5-4F3B-9D3F-1B4A6F2C3D01}\"\nEndProject\n");
		if (source)
			Write (name + "/Main.cs", "class App { }");
		Write (name + "/bin/Debug/" + name + ".livearea/belravel_sys/body.bin", "body");
		Write (name + "/bin/Debug/" + name + ".psspac", "PSMPKG1\n" + name);
		return At (name + "/" + name + ".sln");
	}

	// An app folder as the upload and debugger commands take it.
	public static string App (string name)
	{
		Write ("apps/" + name + "/1767186362/1767181941", "app");
		Write ("apps/" + name + "/belravel_sys/body.bin", "body");
		return At ("apps/" + name);
	}

}
