/*
 * Holds process-wide SDK state that the static constructor resolves once. The location comes from
 * the PSS_SDK environment variable, else the registry, else a folder under Program Files (x86).
 * The constructor then reads a launcher version from a header file in that location, and any
 * failure there leaves ANDROID_VERSION_DONT_REPLACE. Tool and package paths are built from the
 * location. The device manager is created lazily on first use.
 */
namespace MonoDevelop.Pss {
	using System;
	using System.Diagnostics;
	using System.IO;
	using System.Text;
	using Mono.Addins;
	using Microsoft.Win32;
	using MonoDevelop.Core;
	using MonoDevelop.Core.Assemblies;
	using MonoDevelop.Pss.Devices;

	public static class PssSdk
	{
		private static object locker = new object();

		private static TargetFrameworkMoniker defaultFramework = new TargetFrameworkMoniker("pss", "1.0");

		private static PssDeviceManager deviceMgr;

		private static FilePath location;

		public const int ANDROID_VERSION_DONT_REPLACE = 0;

		private static int androidLauncherVersion = ANDROID_VERSION_DONT_REPLACE;

		/// <summary>
		/// Calls are removed, argument evaluation included, unless DEVICE_CHANGE_LOG is defined;
		/// output goes only to a logWriter that has been set, flushed after each line.
		/// </summary>
		[Conditional("DEVICE_CHANGE_LOG")]
		public static void Log(string format, params object [] args)
		{
			if(logWriter != null)
			{
				logWriter.WriteLine(format, args);
				logWriter.Flush();
			}
		}

		[Conditional("DEVICE_CHANGE_LOG")]
		public static void Log(string msg)
		{
			if(logWriter != null)
			{
				logWriter.WriteLine(msg);
				logWriter.Flush();
			}
		}

		public static StreamWriter logWriter;

		static PssSdk()
		{
			string loc = Environment.GetEnvironmentVariable("PSS_SDK");

			if(!string.IsNullOrEmpty(loc))
			{
				location = loc;
			}
			else
			{
				string registryLocation = GetSdkLocationFromRegistry();
				// A whitespace-only registry value also falls through to the default path, while
				// the environment variable is checked only for null or empty.
				if(!string.IsNullOrWhiteSpace(registryLocation))
				{
					location = registryLocation;
				}
				else
				{
					location = Path.Combine(
					Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Sony", "Vita SDK");
				}
			}

			try
			{
				using(var launcherParamReader = new StreamReader(location.Combine("target", "launcher_param.h"), Encoding.GetEncoding(0)))
				{
					// The trimmed file must be a base-10 integer such as "3"; otherwise the exception
					// is caught and the default stays.
					androidLauncherVersion = Convert.ToInt32(launcherParamReader.ReadToEnd().Trim(), 10);
				}
			}
			catch
			{
			}
		}

		public static TargetFrameworkMoniker DefaultFramework
		{
			get
			{
				return defaultFramework;
			}
		}

		public static FilePath SdkLocation
		{
			get
			{
				return location;
			}
		}

		/// <summary>
		/// Double-checked locking: once the manager exists, reads skip the lock, and the check
		/// inside the lock keeps two threads from both building one.
		/// </summary>
		public static PssDeviceManager DeviceManager
		{
			get
			{
				if(deviceMgr != null)
				{
					return deviceMgr;
				}
				lock(locker)
				{
					if(deviceMgr != null)
					{
						return deviceMgr;
					}

					deviceMgr = new PssDeviceManager();
					return deviceMgr;
				}
			}
		}

		public static FilePath AdbExe
		{
			get
			{
				return location.Combine("target", "bin", "adb.exe");
			}
		}

		/// <summary>
		/// Tries the native registry view, then Wow6432Node; a value that is not a string yields
		/// null.
		/// </summary>
		static string GetSdkLocationFromRegistry()
		{
			var key = Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Sony\\PSS", "InstallDir", null);
			if(key != null)
			{
				return key as string;
			}
			else
			{
				key = Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Wow6432Node\\Sony\\PSS", "InstallDir", null);
				return key as string;
			}
		}

		public static FilePath AndroidLauncherApkPath
		{
			get
			{
				return location.Combine("target", "androidlauncher.apk");
			}
		}

		public static FilePath AndroidLauncherPackage
		{
			get
			{
				return location.Combine("target", "androidlauncher.pspac");
			}
		}

		/// <summary>
		/// Where an app's device files sit in its folder: the folder itself.
		/// </summary>
		public static string AndroidDeviceFilesPath
		{
			get
			{
				return "";
			}
		}

		/// <summary>
		/// The app's settings file on the device: an upload neither sends nor replaces it.
		/// </summary>
		public static string AndroidBasicConfigFilename
		{
			get
			{
				return "basic.cfg";
			}
		}

		public static string AndroidLauncherName
		{
			get
			{
				return "androidlauncher";
			}
		}

		public static int AndroidLauncherVersion
		{
			get
			{
				return androidLauncherVersion;
			}
		}
	}
}
