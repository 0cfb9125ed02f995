/*
 * An execution command that carries what a device launch needs: the app name, the build output
 * directory, the default target device and the user assembly paths, all fixed at construction.
 * GetPackage maps a package kind to a file in the output directory named after the app, and
 * CommandString is a constant.
 */
using System.Collections.Generic;
using MonoDevelop.Pss.Devices;
using MonoDevelop.Core;
using MonoDevelop.Core.Execution;
using System;

namespace MonoDevelop.Pss
{
	public class PssExecutionCommand : ExecutionCommand
	{
		private string appName;
		private FilePath buildOutputDir;
		private PssDevice defaultTarget;
		private IList<string> userAssemblyPaths;

		public PssExecutionCommand (string appName, string buildOutputDir, PssDevice defaultTarget, IList<string> userAssemblyPaths)
		{
			this.AppName = appName;
			this.buildOutputDir = buildOutputDir;
			this.DefaultTarget = defaultTarget;
			this.UserAssemblyPaths = userAssemblyPaths;
		}

		public override string CommandString {
			get { return "PssCommandString"; }
		}

		public PssDevice DefaultTarget {
			get { return defaultTarget; }
			private set { defaultTarget = value; }
		}

		public string AppName {
			get { return appName; }
			private set { appName = value; }
		}

		public string GetPackage (PssDevicePackageKind requiredPackageKind) {
			return GetPackage (buildOutputDir, AppName, requiredPackageKind);
		}

		/// <summary>
		/// Only the extension depends on the kind: for appName "Game", SignedFiles gives
		/// "Game.self" inside buildOutputDir. Any other kind throws ArgumentException.
		/// </summary>
		public static string GetPackage (FilePath buildOutputDir, string appName, PssDevicePackageKind requiredPackageKind) {
			switch (requiredPackageKind) {
				case PssDevicePackageKind.Psspac:
					return buildOutputDir.Combine (appName + ".psspac");
				case PssDevicePackageKind.SignedFiles:
					return buildOutputDir.Combine (appName + ".self");
				case PssDevicePackageKind.UnsignedFiles:
					return buildOutputDir.Combine (appName + ".livearea");
				default:
					throw new ArgumentException ();
			}
		}

		public IList<string> UserAssemblyPaths {
			get { return userAssemblyPaths; }
			private set { userAssemblyPaths = value; }
		}
	}
}
