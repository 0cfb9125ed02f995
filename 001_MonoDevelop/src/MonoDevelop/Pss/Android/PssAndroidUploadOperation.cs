/*
 * Uploads a PSS app to an Android device as a chained sequence of four steps: list the installed
 * packages, install the premade launcher APK, install the versioned launcher package, then sync
 * the app's files under the install root. The first step stores its result in a field that the
 * later Skip checks read, so the steps depend on that order. The class itself only forwards Start,
 * Cancel, waiting, the completion event and the status to the wrapped sequence.
 */
using System;
using System.Collections.Generic;
using Mono.Addins;
using Mono.AndroidTools;
using Mono.AndroidTools.Adb;
using Mono.AndroidTools.AdbOperations;
using MonoDevelop.Core;

namespace MonoDevelop.Pss.Android
{
    public class PssAndroidUploadOperation : IAsyncOperation
    {
        /// <summary>
        /// Holds the whole sequence, and every public member delegates to it.
        /// </summary>
        ChainedAsyncOperationSequence op;

        public PssAndroidUploadOperation (IProgressMonitor monitor, PssAndroidDevice device, string appName,
                                          string appDirectory)
        {
            // Each Skip yields a message to skip its step or null to run it.
            op = new ChainedAsyncOperationSequence (monitor,
                                                    new ChainedAsyncOperation<AdbGetPackagesOperation> {
                                                        TaskName = AddinManager.CurrentLocalizer.GetString ("Getting information on installed packages on Android device"),
                                                        Create =
                                                            () => new AdbGetPackagesOperation (device.AndroidDevice),
                                                        Completed = op => {
                                                            // The later Skip checks read this list, so it must
                                                            // be filled before they run; it stays null until
                                                            // this step completes.
                                                            installedPackages = op.Result;
                                                        },
                                                        ErrorMessage = AddinManager.CurrentLocalizer.GetString ("Could not get a list of installed packages on Android. Please try to re-connect you Android device and re-run upload.")
                                                    },
                                                    new ChainedAsyncOperation {
                                                        TaskName = AddinManager.CurrentLocalizer.GetString ("Installing Mono PSS launcher on Android"),
                                                        Skip = () => installedPackages.Exists (PackageIsPremadeLauncher)
                                                                     ? AddinManager.CurrentLocalizer.GetString (
                                                                         "Mono PSS launcher already installed")
                                                                     : null,
                                                        Create =
                                                            () => new AdbInstallPackageOperation (device.AndroidDevice,
                                                                                                  PssSdk.AndroidLauncherApkPath),
                                                        ErrorMessage = AddinManager.CurrentLocalizer.GetString ("Could not install Mono PSS launcher to Android. You may need to manually install MonoLauncher to the device.")
                                                    },
                                                    new ChainedAsyncOperation<AdbInstallPackageOperation> {
                                                        Skip = () => installedPackages.Exists (PackageIsMatchingLauncher)
                                                                     ? AddinManager.CurrentLocalizer.GetString (
                                                                         "Mono PSS launcher for required version already installed")
                                                                     : null,
                                                        Create =
                                                            () => new AdbInstallPackageOperation (device.AndroidDevice,
                                                                                                  PssSdk.
                                                                                                      AndroidLauncherPackage)
                                                    },
                                                    new ChainedAsyncOperation<AdbSyncItemsOperation> {
                                                        Create =
                                                            () => new AdbSyncItemsOperation (device.AndroidDevice,
                                                                                             CreateSyncDirectoryRoot (
                                                                                                 PssAndroidDevice.
                                                                                                     GetAppInstallRoot ().
                                                                                                     TrimStart ('/'),
                                                                                                 appDirectory, appName))
                                                    }
                                                    );
        }

        /// <summary>
        /// Builds the remote tree installRoot/appName, where installRoot arrives without its
        /// leading slash, e.g. data/pss. The package's local device-files folder is mirrored under
        /// appName with ReplaceDirectory. The basic config file is filtered out of that mirror and
        /// then added back as an Ignore entry instead of being synced.
        /// </summary>
        AdbSyncDirectory CreateSyncDirectoryRoot (string installRoot, FilePath appDirectory, string appName)
        {
            var appPath =
                AdbSyncDirectory.FromLocalDirectory (appDirectory.Combine (new[] {PssSdk.AndroidDeviceFilesPath}), appName,
                                                     AdbSyncAction.ReplaceDirectory, true,
                                                     file => file.Name != PssSdk.AndroidBasicConfigFilename);
            appPath.Add (new AdbSyncEntry (PssSdk.AndroidBasicConfigFilename, AdbSyncAction.Ignore));

            // The root holds the app directory as its only child, and ReplaceDirectory applies at
            // this level too.
            return new AdbSyncDirectory (installRoot, AdbSyncAction.ReplaceDirectory, false,
                                             new[] {
                                                 appPath
                                             });
        }

        
        /// <summary>
        /// True only for a launcher with exactly the required version, and never when the required
        /// version is the don't-replace sentinel; a true result skips the versioned install.
        /// </summary>
        bool PackageIsMatchingLauncher (AndroidInstalledPackage pkg)
        {
            return pkg.Name == PssSdk.AndroidLauncherName && PssSdk.AndroidLauncherVersion != PssSdk.ANDROID_VERSION_DONT_REPLACE &&
                   pkg.Version == PssSdk.AndroidLauncherVersion;
        }

        /// <summary>
        /// True for a launcher with the right name whose version matches, or of any version when
        /// the required version is the sentinel. Example: if the installed version equals the
        /// required one, both checks are true and both installs are skipped. With the sentinel, an
        /// installed launcher skips the APK install, but the versioned install still runs.
        /// </summary>
        bool PackageIsPremadeLauncher (AndroidInstalledPackage pkg)
        {
            return pkg.Name == PssSdk.AndroidLauncherName &&
                   (PssSdk.AndroidLauncherVersion == PssSdk.ANDROID_VERSION_DONT_REPLACE || pkg.Version == PssSdk.AndroidLauncherVersion);
        }

        List<AndroidInstalledPackage> installedPackages;

        public void Start ()
        {
            op.Start ();
        }

        /// <summary>
        /// Subscriptions go straight to the wrapped sequence, so this class raises no event of its
        /// own.
        /// </summary>
        public event OperationHandler Completed {
            add { op.Completed += value; }
            remove { op.Completed -= value; }
        }

        public void Cancel ()
        {
            op.Cancel ();
        }

        public void WaitForCompleted ()
        {
            op.WaitForCompleted ();
        }

        public bool IsCompleted {
            get { return op.IsCompleted; }
        }

        public bool Success {
            get { return op.Success; }
        }

        public bool SuccessWithWarnings {
            get { return op.SuccessWithWarnings; }
        }
    }
}
