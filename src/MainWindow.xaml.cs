/*
 * Runs a WPF installer window that sets up a runtime and a native helper, checks the machine, and
 * then shows a page or runs a silent install, uninstall or reinstall. The constructor parses the
 * lowercased command line, unpacks embedded resources, installs the runtime package and loads the
 * helper DLL. It then sets m_state and either calls Load for a silent run or builds the UI, and
 * Window_Loaded picks a page from m_state and the registry. Buttons and timers feed
 * NextStateAction, which maps m_state to Load, Install or Quit; Load runs LoadLocally on a worker
 * thread that creates the helper's pipeline, extracts local depots and calls Install, which
 * launches the updater with m_installerArgument and ends in Quit. Download instead registers a
 * native callback that moves m_state as pipeline states arrive on other threads, with m_lock
 * guarding those transitions, and Quit always defers shutdown to the dispatcher.
 */
using logioptionsplus_setup;
using Garlanix.Util;
using Microsoft.Win32;
using Sentry;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Navigation;
using System.Windows.Threading;

namespace Garlanix
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Size of both the slideshow image array and the progress bar colour array. The last
        /// index, 4, is the image shown while unpacking or installing, and it is also the highest
        /// bucket UpdateProgressScreen picks for download progress.
        /// </summary>
        private const int _numberOfDeviceImages = 5;
        /// <summary>
        /// Holds the delegate given to set_native_callback in Download. Keeping it in a field keeps
        /// the delegate reachable for as long as the window lives, which matters if the helper
        /// passes it on to native code.
        /// </summary>
        private InstallerExternalHelper.NativeCallback m_callback;
        /// <summary>
        /// Installer phases that NextStateAction switches on. The three error values are negative,
        /// so every non-error phase is zero or above, and EULA, being zero, is the value m_state
        /// has before anything assigns it.
        /// </summary>
        private enum State
        {
            EULA,
            /// <summary>
            /// Set by Download only when check_for_updates reports that a check started;
            /// NextStateAction has no case for it, so the main button does nothing while
            /// downloading.
            /// </summary>
            DOWNLOADING,
            /// <summary>
            /// Set just before Install is called, by LoadLocally or by the pipeline callback; the
            /// callback tests it under m_lock so a second ready or no-update event does not install
            /// twice.
            /// </summary>
            DOWNLOADED,
            /// <summary>
            /// Only InstallWithoutShuttingDown sets this, and NextStateAction then quits.
            /// </summary>
            INSTALLED,
            UNSUPPORTED_OS,
            /// <summary>
            /// Set by ReInstall before uninstalling; NextStateAction then deletes stale pipeline
            /// state files and loads again.
            /// </summary>
            UNINSTALLED,
            LEGACY_INSTALLED,
            /// <summary>
            /// Entered by TryReInstall when the firmware update tool is running; NextStateAction
            /// then only shows the firmware warning page.
            /// </summary>
            FIRMWARE_UPDATE_IN_PROGRESS,
            /// <summary>
            /// Set by InstallRuntimeProcess when the runtime installer exits with 3010; the
            /// constructor keeps it instead of ERROR so the restart page appears. NextStateAction
            /// has no case for it.
            /// </summary>
            RESTART_REQUIRED,
            /// <summary>
            /// Set by the constructor when the runtime or helper DLL could not be installed or
            /// loaded; Window_Loaded shows the DLL error page and NextStateAction cleans without
            /// recreating ProgramData, then quits.
            /// </summary>
            ERROR = -1,
            /// <summary>
            /// Set by the pipeline callback on a download or install error. The next LoadLocally or
            /// Download destroys the old pipeline before creating a new one, and NextStateAction
            /// reloads from this state.
            /// </summary>
            ERROR_DOWNLOAD = -2,
            /// <summary>
            /// Set when the constructor's cleanup with ProgramData recreation fails; Window_Loaded
            /// shows the generic error page and NextStateAction only quits.
            /// </summary>
            ERROR_INIT = -3
        };
        /// <summary>
        /// Read and written from the UI thread, the LoadLocally worker and pipeline callback
        /// threads. The callback and the delayed InstallWithoutShuttingDown step change it under
        /// m_lock, while the UI-side handlers set it directly.
        /// </summary>
        private State m_state;

        /// <summary>
        /// Each entry goes two ways: a Sentry breadcrumb with the text "function:message" at the
        /// given level, and a Core.Log line tagged with the class name. Called with only a function
        /// name it records "Start", which is how most methods mark their entry.
        /// </summary>
        private void Log(string function, string message = "Start", BreadcrumbLevel level = BreadcrumbLevel.Info)
        {
            SentrySdk.AddBreadcrumb($"{function}:{message}", level: level);
            Core.Log("MainWindow", function, message);
        }

        /// <summary>
        /// Serialises LoadLocally and Download so only one thread creates or destroys the pipeline
        /// at a time, and guards the callback's state transitions. A C# lock is re-entrant, so a
        /// callback run on the same thread while Download still holds the lock would not block
        /// itself.
        /// </summary>
        private object m_lock = new object();

        /// <summary>
        /// Install folder under the machine's Program Files directory; the executable path helpers,
        /// the repair and broken-install checks and Clean all build on this path.
        /// </summary>
        private string ProgramFilesPath()
        {
            return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "GarlanixOptionsPlus");
        }

        /// <summary>
        /// Path of the frontend executable that LaunchFrontend starts and that Clean and
        /// LoadLocally kill by path.
        /// </summary>
        private string FullFrontendExePath()
        {
            return System.IO.Path.Combine(ProgramFilesPath(), "logioptionsplus.exe");
        }

        /// <summary>
        /// Path of the installed updater, which UnInstall launches for uninstall and whose presence
        /// DoesUpdaterExists tests.
        /// </summary>
        private string FullUpdaterExePath()
        {
            return System.IO.Path.Combine(ProgramFilesPath(), "logioptionsplus_updater.exe");
        }

        /// <summary>
        /// Machine-wide data folder under CommonApplicationData. DetectBrokenInstall looks for
        /// state files and depot folders inside it, ClearPipelineStateForReinstall deletes two of
        /// those files, and Clean moves and deletes the whole folder.
        /// </summary>
        private string ProgramDataPath()
        {
            return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "GarlanixOptionsPlus");
        }

        /// <summary>
        /// Both the folder and the updater file must exist. UnInstall only launches the updater
        /// when this is true, and UninstallTimer_Tick only treats an uninstall as finished once it
        /// is false.
        /// </summary>
        private bool DoesUpdaterExists()
        {
            return Directory.Exists(ProgramFilesPath()) && File.Exists(FullUpdaterExePath());
        }

        /// <summary>
        /// Set when the command line has an admin token; together with m_isUninstall it makes
        /// UnInstall append the uninstall event argument and --admin.
        /// </summary>
        private bool m_adminInstall = false;

        /// <summary>
        /// Set by the no-keys-sync-on-install token and passed to load_locally in LoadLocally.
        /// </summary>
        private bool m_skipKeysSync = false;

        /// <summary>
        /// True for an uninstall token or a --uninstall-event= argument; the constructor then
        /// uninstalls without showing UI and quits.
        /// </summary>
        private bool m_isUninstall = false;

        /// <summary>
        /// Chooses the broken-install layout of the installed page and lets
        /// AlreadyInstalledButton_Click skip its confirmation. Set by Window_Loaded's scan or by
        /// the user confirming a reinstall on a healthy install.
        /// </summary>
        private bool m_isBrokenInstall = false;

        /// <summary>
        /// Test hooks read from the raw command line. crash-on-download throws out of Load,
        /// fatal-on-download sends a fatal message and queues Quit, and a true result tells Load
        /// not to start loading. Tokens match case-insensitively after leading dashes or slashes
        /// are trimmed, so --crash-on-download and /crash-on-download both count.
        /// </summary>
        bool TrySimulateTestCrash()
        {
            if (CmdContainsParam(Environment.CommandLine, "crash-on-download"))
            {
                throw new InvalidOperationException("Test exception.");
            }

            if (CmdContainsParam(Environment.CommandLine, "fatal-on-download"))
            {
                Sentry.CaptureMessage("Test fatal error!", SentryLevel.Fatal);
                Quit();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Single-instance guard built on a named semaphore whose name is the assembly name. The
        /// first instance creates it and carries on; a later one brings the first other process
        /// with the same process name to the front and ends the whole process at once with code 0,
        /// before any resources are unpacked. If creating the semaphore or listing processes
        /// throws, the error is logged and this instance simply continues.
        /// </summary>
        private void FocusExistingApp()
        {
            Log("FocusExistingApp");
            try
            {
                // The semaphore is stored in a static field, so the object stays referenced and
                // the name stays held while this process runs; unique tells whether this call
                // created it.
                semaphore = new Semaphore(0, 1, Assembly.GetExecutingAssembly().GetName().Name, out unique);
                if (!unique)
                {
                    Process current = Process.GetCurrentProcess();
                    // Only the first other process with the same name is activated; the break
                    // stops the search after it.
                    foreach (Process process in Process.GetProcessesByName(current.ProcessName))
                    {
                        if (process.Id != current.Id)
                        {
                            Core.SetForegroundWindow(process.MainWindowHandle);
                            Core.ShowWindow(process.MainWindowHandle, 9);
                            break;
                        }
                    }
                    // Environment.Exit ends the process immediately, so none of the constructor's
                    // later steps run in a second instance.
                    Environment.Exit(0);
                }
            }
            catch (Exception e)
            {
                Log("FocusExistingApp", "Cannot create a new Semaphore or successfully call Process.GetProcessesByName: " + e.Message);
            }
        }

        /// <summary>
        /// Reports whether an older product version is installed, read from the DisplayVersion of a
        /// separate uninstall registry entry. A missing value, fewer than three dot-separated
        /// parts, or a major or minor part that is not a number all count as no legacy install.
        /// </summary>
        private bool LegacySoftwareInstalled()
        {
            Log("LegacySoftwareInstalled");

            object versionObject = Registry.GetValue(
                @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\GarlanixOptions",
                "DisplayVersion",
                null);
            if (versionObject == null)
            {
                Log("LegacySoftwareInstalled", "Options registry key is missing");
                return false;
            }

            // Only the first two parts are parsed; the third merely has to exist, so "8.53" alone
            // is rejected as wrong format while "8.53.x" is accepted.
            string[] splittedVersion = versionObject.ToString().Split('.');
            if (splittedVersion.Length < 3)
            {
                Log("LegacySoftwareInstalled", "Options version number is not in correct format: " + versionObject.ToString());
                return false;
            }

            int majorVersion = 0;
            int minorVersion = 0;
            if (!Int32.TryParse(splittedVersion[0], out majorVersion) ||
                !Int32.TryParse(splittedVersion[1], out minorVersion))
            {
                Log("LegacySoftwareInstalled", "Options version number is not in number format: " + versionObject.ToString());
                return false;
            }

            // Anything from 8.54 upward is new enough. Examples: "8.53.100" passes both tests and
            // returns true, "8.54.0" and "9.0.1" return false here, and "7.99.5" returns true
            // because its major part is below 8.
            if (majorVersion > 8 || (majorVersion == 8 && minorVersion >= 54))
            {
                Log("LegacySoftwareInstalled", "Options version is higher than recomended: " + versionObject.ToString());
                return false;
            }

            Log("LegacySoftwareInstalled", "Options version is lower than recommended: " + versionObject.ToString());
            return true;
        }

        /// <summary>
        /// The current product counts as installed whenever its uninstall entry has a DisplayName
        /// value; nothing on disk is checked here, which is what NeedsRepair and
        /// DetectBrokenInstall add.
        /// </summary>
        private bool AlreadyInstalled()
        {
            return Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{850cdc16-85df-4052-b06e-4e3e9e83c5c6}",
                                     "DisplayName",
                                     null) != null;
        }

        /// <summary>
        /// Dark mode means the per-user AppsUseLightTheme value is exactly 0; a missing or
        /// non-numeric value falls back to light. Each page show calls this again, so a theme
        /// change applies the next time a page is built.
        /// </summary>
        private bool IsDarkModeEnabled()
        {
            object appsUseLightTheme = Registry.GetValue(
                @"HKEY_CURRENT_USER\SOFTWARE\Microsoft\Windows\CurrentVersion\Themes\Personalize",
                "AppsUseLightTheme",
                null);
            if (appsUseLightTheme == null)
            {
                return false;
            }

            int useLightTheme;
            if (!Int32.TryParse(appsUseLightTheme.ToString(), out useLightTheme))
            {
                return false;
            }

            return useLightTheme == 0;
        }

        /// <summary>
        /// The result says whether a launch was queued, not whether it worked: the process starts
        /// later on the dispatcher, so a Process.Start failure surfaces there. False means the
        /// install folder or the frontend executable is missing.
        /// </summary>
        private bool LaunchFrontend()
        {
            if (Directory.Exists(ProgramFilesPath()))
            {
                string fullKirosExePath = FullFrontendExePath();
                if (!File.Exists(fullKirosExePath))
                {
                    Log("LaunchFrontend", "Frontend executable not found: " + fullKirosExePath, BreadcrumbLevel.Error);
                    return false;
                }

                Dispatcher.BeginInvoke((Action)(() =>
                {
                    var startInfo = new ProcessStartInfo()
                    {
                        FileName = fullKirosExePath,
                        UseShellExecute = false
                    };

                    Process.Start(startInfo);
                }));
                return true;
            }
            return false;
        }

        /// <summary>
        /// An install is judged broken when its three markers disagree: the uninstall registry
        /// entry, the Program Files folder and the ProgramData folder. All three present is a
        /// complete install, none present is a clean machine, and any mix in between returns true.
        /// </summary>
        private bool NeedsRepair()
        {
            bool bOptionsPlusRemoved = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{850cdc16-85df-4052-b06e-4e3e9e83c5c6}",
                                                         "DisplayName",
                                                         null) == null;
            bool bProgramFilesExists = Directory.Exists(ProgramFilesPath());
            bool bProgramDataExists = Directory.Exists(ProgramDataPath());

            bool completeInstallation = (!bOptionsPlusRemoved) && bProgramFilesExists && bProgramDataExists;
            // Example: registry entry gone, both folders still there gives completeInstallation
            // false, and either folder satisfies the second term, so the result is true; with all
            // three gone both terms are false and the result is false.
            bool brokenInstallation = !completeInstallation && ((!bOptionsPlusRemoved) || bProgramFilesExists || bProgramDataExists);
            return brokenInstallation;
        }

        // Checks whether a single critical file exists and is not empty.
        private void CheckBinary(string path, string missingSignal, List<string> signals)
        {
            if (!File.Exists(path))
            {
                signals.Add(missingSignal);
                return;
            }
            try
            {
                // An existing file of length zero, or one whose length cannot be read, adds the
                // signal with an _invalid suffix, for example agent_exe_invalid; a missing file
                // adds the bare signal.
                if (new FileInfo(path).Length <= 0)
                {
                    signals.Add(missingSignal + "_invalid");
                }
            }
            catch (Exception)
            {
                signals.Add(missingSignal + "_invalid");
            }
        }

        // Checks that a directory exists and contains at least one entry.
        private void CheckDirectory(string path, string missingSignal, List<string> signals)
        {
            if (!Directory.Exists(path))
            {
                signals.Add(missingSignal);
                return;
            }
            try
            {
                // An existing directory with no files or subfolders, or one that cannot be
                // enumerated, adds the name with an _empty suffix, for example cache_empty; a
                // missing directory adds the bare name.
                if (!Directory.EnumerateFileSystemEntries(path).Any())
                {
                    signals.Add(missingSignal + "_empty");
                }
            }
            catch (Exception)
            {
                signals.Add(missingSignal + "_empty");
            }
        }

        // Scans the known install markers and returns true if the Options+ install is potentially broken.
        // The signal list identifies which files/directories are missing, invalid or empty.
        private bool DetectBrokenInstall(out List<string> signals)
        {
            // The list is always created, even when it ends up empty, so Window_Loaded can join it
            // without a null check. Example: ProgramData without groups.json and with an empty
            // depots folder yields "groups.json" and "depots_empty" and a true result.
            signals = new List<string>();

            string programFilesPath = ProgramFilesPath();
            string programDataPath = ProgramDataPath();

            // Core shipped binaries in Program Files
            CheckBinary(System.IO.Path.Combine(programFilesPath, "logioptionsplus_agent.exe"), "agent_exe", signals);
            CheckBinary(System.IO.Path.Combine(programFilesPath, "logioptionsplus_updater.exe"), "updater_exe", signals);

            // Required ProgramData state files
            if (!File.Exists(System.IO.Path.Combine(programDataPath, "current.json"))) signals.Add("current.json");
            // These state files are only checked for existence, unlike the binaries, so an empty
            // JSON file raises no signal; the signal is the file name itself.
            if (!File.Exists(System.IO.Path.Combine(programDataPath, "groups.json"))) signals.Add("groups.json");
            if (!File.Exists(System.IO.Path.Combine(programDataPath, "installation.json"))) signals.Add("installation.json");

            // ProgramData directories that should have content
            CheckDirectory(System.IO.Path.Combine(programDataPath, "depots"), "depots", signals);
            CheckDirectory(System.IO.Path.Combine(programDataPath, "cache"), "cache", signals);

            // Any signal counts as broken; a missing binary and an empty cache folder weigh the
            // same.
            return signals.Count > 0;
        }

        /// <summary>
        /// Walks every process on the machine and kills any whose main module path occurs, ignoring
        /// case, inside one of the given full paths. Reading MainModule throws for processes this
        /// one cannot open, and those are skipped by the empty catch. Process.Kill does not wait
        /// for the process to exit, so a killed process may still be ending when the caller moves
        /// its folder.
        /// </summary>
        private void KillAllProcessesByExePath(string[] fullPaths)
        {
            var pList = Process.GetProcesses();

            foreach (var p in pList)
            {
                bool pathMatches = false;
                try
                {
                    var exeFilePath = p.MainModule.FileName;
                    foreach (string fullPath in fullPaths)
                    {
                        // The check searches for the running process's path within each target
                        // path; equal paths match whatever their case, and the break stops after
                        // the first kill for this process.
                        pathMatches = fullPath.IndexOf(exeFilePath, 0, StringComparison.CurrentCultureIgnoreCase) >= 0;

                        if (pathMatches)
                        {
                            p.Kill();
                            break;
                        }
                    }
                }
                catch (Exception)
                {
                    // The process could not be read (missing permissions) or killed
                    // This is still OK, do nothing
                }
            }
        }

        /// <summary>
        /// Runs sc.exe by its full path in the Windows system directory and blocks until it exits.
        /// Only arguments starting with "stop " or "delete " are passed on, which is what the two
        /// wrappers below build; any other argument, a missing sc.exe or a start failure is logged
        /// and ignored, and sc's own exit code is not read.
        /// </summary>
        private void CallServiceControl(string scArgument)
        {
            try
            {
                string scFullPath = Path.Combine(Environment.SystemDirectory, "sc.exe");
                if (!File.Exists(scFullPath))
                {
                    Log("CallServiceControl", "sc.exe not found at expected location", BreadcrumbLevel.Error);
                    return;
                }
                // Validate that the argument is what we expect (stop/delete service operations)
                if (!scArgument.StartsWith("stop ") && !scArgument.StartsWith("delete "))
                {
                    Log("CallServiceControl", "Invalid service control argument", BreadcrumbLevel.Error);
                    return;
                }
                var processInfo = new ProcessStartInfo()
                {
                    FileName = scFullPath,
                    Arguments = scArgument,
                    CreateNoWindow = true,
                    UseShellExecute = false
                };
                var proc = Process.Start(processInfo);
                proc.WaitForExit();
            }
            catch (Exception e)
            {
                Log("CallServiceControl", "Error executing service control: " + e.Message, BreadcrumbLevel.Error);
            }
        }

        /// <summary>
        /// Builds the "stop &lt;name&gt;" argument that CallServiceControl's prefix check accepts;
        /// Clean calls this before the delete.
        /// </summary>
        private void StopSystemService(string name)
        {
            CallServiceControl("stop " + name);
        }

        /// <summary>
        /// Builds the "delete &lt;name&gt;" argument for the same service; it runs after the stop
        /// in Clean.
        /// </summary>
        private void UninstallSystemService(string name)
        {
            CallServiceControl("delete " + name);
        }

        /// <summary>
        /// Tears an installation down in a fixed order: kill three running executables, stop and
        /// delete the updater service, remove Program Files, remove ProgramData and optionally
        /// prepare it again through the helper, then delete the uninstall registry key. Program
        /// Files and registry failures are swallowed, while a ProgramData failure or a failed
        /// preparation returns false, so true says ProgramData was handled, not that every step
        /// worked.
        /// </summary>
        private bool Clean(bool recreateProgramData = false)
        {
            string programFilesPath = ProgramFilesPath();
            if (Directory.Exists(programFilesPath))
            {
                string[] processFullPaths = {System.IO.Path.Combine(programFilesPath, "logioptionsplus_appbroker.exe"),
                                             System.IO.Path.Combine(programFilesPath, "logioptionsplus_agent.exe"),
                                             System.IO.Path.Combine(programFilesPath, "logioptionsplus.exe")};
                // Processes are killed and the service removed before the folder is moved, because
                // running executables keep their files and folder in use.
                KillAllProcessesByExePath(processFullPaths);

                StopSystemService("OptionsPlusUpdaterService");
                UninstallSystemService("OptionsPlusUpdaterService");

                try
                {
                    Log("Clean", "Cleaning ProgramFiles");
                    // Each folder is first renamed to its own path with a GUID string appended
                    // directly, a sibling on the same volume, and then deleted. The original path
                    // is free as soon as the rename succeeds, even if the recursive delete later
                    // stops partway.
                    var programFilesNewPath = programFilesPath + Guid.NewGuid().ToString();
                    Directory.Move(programFilesPath, programFilesNewPath);
                    Directory.Delete(programFilesNewPath, true);
                }
                catch (IOException)
                {

                }
                catch (UnauthorizedAccessException)
                {

                }
            }

            try
            {
                if (Directory.Exists(ProgramDataPath()))
                {
                    Log("Clean", "Cleaning ProgramData");
                    var programDataNewPath = ProgramDataPath() + Guid.NewGuid().ToString();
                    Directory.Move(ProgramDataPath(), programDataNewPath);
                    Directory.Delete(programDataNewPath, true);
                }

                // Preparation runs even when no ProgramData folder existed, so after a successful
                // call prepare_updater_folder(true) has always run. It needs a loaded helper; the
                // constructor only reaches its own Clean call after InstallRuntime has succeeded.
                if (recreateProgramData)
                {
                    Log("Clean", "Creating ProgramData");
                    if (!m_installerExternalHelper.prepare_updater_folder(true))
                    {
                        Log("Clean", "Cannot cleanup ProgramData!");
                        return false;
                    }
                }
            }
            catch (IOException e)
            {
                Log("Clean", "Cannot cleanup ProgramData: " + e.Message);
                return false;
            }
            catch (UnauthorizedAccessException e)
            {
                Log("Clean", "Cannot cleanup ProgramData due to access issues: " + e.Message);
                return false;
            }

            try
            {
                // Registry.LocalMachine already is the HKEY_LOCAL_MACHINE hive, so the prefix is
                // stripped to leave the subkey path. DeleteSubKeyTree throws when the key is
                // missing, and that is ignored along with any other failure.
                Registry.LocalMachine.DeleteSubKeyTree(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{850cdc16-85df-4052-b06e-4e3e9e83c5c6}".Replace(@"HKEY_LOCAL_MACHINE\", ""));
            }
            catch (Exception)
            {
                //Nothing to do
            }

            return true;
        }

        /// <summary>
        /// Deletes the folder the helper named as the uninstall temp location, logging each
        /// top-level file before the recursive delete removes the rest. A null or missing path does
        /// nothing, since Directory.Exists returns false for null; any failure is logged at error
        /// level and leaves whatever remains.
        /// </summary>
        private void CleanUninstallTempDirectory()
        {
            if (Directory.Exists(m_uninstall_temp_path))
            {
                try
                {
                    var files = Directory.GetFiles(m_uninstall_temp_path);
                    foreach (var file in files)
                    {
                        Log("CleanUninstallTempDirectory", "Deleting file: " + file);
                        File.Delete(file);
                    }
                    Log("CleanUninstallTempDirectory", "Deleting root directory: " + m_uninstall_temp_path);
                    Directory.Delete(m_uninstall_temp_path, true);
                }
                catch (Exception e)
                {
                    Log("CleanUninstallTempDirectory", "Failed to cleanup uninstall temp directory! Error: " + e.Message, BreadcrumbLevel.Error);
                }
            }
        }

        /// <summary>
        /// Names that FormatAdminCommandLineParams accepts without mapping them to an updater
        /// switch, so it does not log them as unrecognised. The comparison is exact, on a token
        /// that is already lowercased and stripped of dashes or slashes.
        /// </summary>
        public bool IsKnownParam(string paramName)
        {
            if (paramName == "silent" ||
                paramName == "help" ||
                paramName == "installevent" ||
                paramName == "lc" ||
                paramName == "test")
                return true;

            return false;
        }

        /// <summary>
        /// Turns a value token into a three-way result: yes or 1 gives true, no or 0 gives false,
        /// then anything Boolean.TryParse accepts such as "True", and null for everything else.
        /// Null is how callers learn that the token is not a value but the next switch; for
        /// "--quiet --flow", "--flow" gives null, so --quiet is treated as a bare flag.
        /// </summary>
        private static bool? ParamValueToBool(string paramValue)
        {
            if (paramValue.ToLower() == "yes" || paramValue == "1")
                return true;
            else if (paramValue.ToLower() == "no" || paramValue == "0")
                return false;

            bool boolVal;
            if (Boolean.TryParse(paramValue, out boolVal))
                return boolVal;

            return null;
        }

        /// <summary>
        /// Finds the first argument equal to "log" once dashes or slashes are trimmed from both
        /// ends, and returns the argument after it. Example: arguments setup.exe, --log, C:\logs
        /// return C:\logs; a log switch as the last argument or no switch at all returns "". The
        /// array comes from the runtime's own splitting, so a quoted path with spaces arrives as
        /// one element.
        /// </summary>
        private string GetLoggingPathFromCommandLine(string[] cmd_args)
        {
            var logging_path_idx = Array.FindIndex(cmd_args, s => {
                var paramName = s.Trim(new char[] { '-', '/' });
                return paramName.Equals("log", StringComparison.OrdinalIgnoreCase);
                });
            if (logging_path_idx >= 0)
            {
                if (cmd_args.Length > (logging_path_idx + 1))
                    return cmd_args[logging_path_idx + 1];
            }
            return "";
        }

        /// <summary>
        /// Only the presence of the switch is tested; a following path is not required.
        /// </summary>
        private bool IsLoggingEnabled(string cmdLine)
        {
            return CmdContainsParam(cmdLine, "log");
        }

        /// <summary>
        /// Splits on single spaces, trims only leading dashes or slashes and compares ignoring
        /// case, so "--Admin" and "/admin" match "admin" while "admin=1" and "--admin:" do not.
        /// </summary>
        private bool CmdContainsParam(string cmdLine, string param)
        {
            return cmdLine.Split(' ').Any(part => part.TrimStart('-', '/').Equals(param, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Finds the first token that equals "analytics" after leading dashes or slashes are
        /// trimmed, compared case-sensitively unlike CmdContainsParam, and reads the next token as
        /// its value. A missing switch, the switch as the last token, or a value ParamValueToBool
        /// cannot read all give false; "--analytics yes" gives true and "--analytics maybe" false.
        /// </summary>
        public static bool IsAnalyticsEnabled(string cmd)
        {
            var args = cmd.Split(' ');
            int indexOfAnalytics = args.Select((param, index) => new { param, index }).Where(pair => (pair.param.TrimStart('-', '/') == "analytics")).Select(pair => pair.index).DefaultIfEmpty(-1).First();
            if (indexOfAnalytics == -1)
                return false;

            if (indexOfAnalytics == args.Length - 1)
                return false;

            bool? paramValue = ParamValueToBool(args[indexOfAnalytics + 1]);
            if (paramValue != null)
                return (paramValue == true);

            return false;
        }

        /// <summary>
        /// Translates the installer's switches into a full, explicit argument list for the updater,
        /// which the constructor appends to m_installerArgument. Each token is either a name
        /// followed by a value ParamValueToBool understands, and both are consumed, or a bare flag.
        /// The feature switches are written as Yes or No on every run, while quiet, upgrade, admin,
        /// the plugin flags and --log appear only when set.
        /// </summary>
        private string FormatAdminCommandLineParams(string commandLine)
        {
            var result = "";
            var originalParams = commandLine.Split(' ');
            bool quietMode = false;
            bool upgradeMode = false;
            bool enableAnalytics = true;
            bool enableFlow = true;
            bool enableSSO = true;
            bool installUpdateFlow = true;
            bool installDfu = true;
            bool installBacklight = true;
            bool enableLogging = false;
            bool installAppMode = false;
            bool installGarlanixVoice = true;
            bool installDeviceRecommendation = true;
            bool installSmartactions = true;
            bool enableActionsRing = true;
            bool skipKeysSync = false;
            bool installMSOfficePlugin = false;
            bool installAdobePlugin = false;

            // After these overrides dfu and backlight are the only value switches that start at
            // Yes; the others stay No unless the command line turns them on. Example: "setup.exe
            // --quiet --flow yes" yields " --quiet --analytics No --flow Yes --sso No --update No
            // --dfu Yes --backlight Yes" and so on.
            enableAnalytics = false;
            enableFlow = false;
            enableSSO = false;
            installUpdateFlow = false;
            installGarlanixVoice = false;
            installDeviceRecommendation = false;
            installSmartactions = false;
            enableActionsRing = false;
            // Default log target in the user's temp folder, kept only when --log has no following
            // token; GetTempPath ends with a separator, so plain concatenation forms a valid path.
            string loggingPath = Path.GetTempPath() + @"com.garlanix.optionsplus.updater.logs\updater.log";

            for (int i = 0; i < originalParams.Length; i++)
            {
                Log("MainWindow", "FormatAdminCommandLineParams: " + originalParams[i]);
                var paramName = originalParams[i].Trim(new[] { '-', '/' });

                bool? paramValue = null;
                // The value is read one token ahead only when a next token exists, so a switch at
                // the very end is always handled as a bare flag.
                if (i < originalParams.Length - 1)
                    paramValue = ParamValueToBool(originalParams[i + 1]);

                if (paramValue != null)
                {
                    // Skipping the value token keeps it from being read as a switch name on the
                    // next pass; for "--sso yes" the loop resumes after "yes".
                    i++; //move idx to next pos
                    switch (paramName)
                    {
                        case "analytics":
                            enableAnalytics = paramValue == true;
                            break;
                        case "flow":
                            enableFlow = paramValue == true;
                            break;
                        case "sso":
                            enableSSO = paramValue == true;
                            break;
                        case "update":
                            installUpdateFlow = paramValue == true;
                            break;
                        case "dfu":
                            installDfu = paramValue == true;
                            break;
                        case "backlight":
                            installBacklight = paramValue == true;
                            break;
                        // admin works in both forms: "--admin no" turns app mode off here, while a
                        // bare "--admin" reaches the flag branch below and turns it on.
                        case "admin":
                            installAppMode = paramValue == true;
                            break;
                        case "logivoice":
                            installGarlanixVoice = paramValue == true;
                            break;
                        case "device-recommendation":
                            installDeviceRecommendation = paramValue == true;
                            break;
                        case "smartactions":
                            installSmartactions = paramValue == true;
                            break;
                        // Turning the actions ring on also clears m_exclude_lps_depot, so
                        // CreateExcludedDepotsList stops excluding that depot when LoadLocally
                        // runs later; turning it off leaves the field as it was.
                        case "actions-ring":
                            enableActionsRing = paramValue == true;
                            if (enableActionsRing == true)
                                m_exclude_lps_depot = false;
                            break;
                        default:
                            if (!IsKnownParam(paramName))
                                Log("FormatAdminCommandLineParams", "Not recognized param: " + paramName);
                            break;
                    }
                }
                else
                {
                    switch (paramName)
                    {
                        case "quiet":
                            quietMode = true;
                            break;
                        case "upgrade":
                            upgradeMode = true;
                            break;
                        // --log copies the next token as the path but does not skip it, so the
                        // loop still visits that token on its next pass.
                        case "log":
                            enableLogging = true;
                            if (i < originalParams.Length - 1)
                                loggingPath = originalParams[i + 1];
                            break;
                        case "admin":
                            installAppMode = true;
                            break;
                        case "no-keys-sync-on-install":
                            skipKeysSync = true;
                            break;
                        case "install-msoffice-plugins":
                            installMSOfficePlugin = true;
                            break;
                        case "install-adobe-plugins":
                            installAdobePlugin = true;
                            break;
                        default:
                            if (!IsKnownParam(paramName))
                                Log("FormatAdminCommandLineParams", "Not recognized param: " + paramName);
                            break;
                    }
                }
            }

            // Every piece begins with its own space, so the pieces join without separators and the
            // result starts with a space.
            result += (quietMode ? " --quiet" : "");
            result += (upgradeMode ? " --upgrade" : "");
            result += " --analytics " + (enableAnalytics ? "Yes" : "No");
            result += " --flow " + (enableFlow ? "Yes" : "No");
            result += " --sso " + (enableSSO ? "Yes" : "No");
            result += " --update " + (installUpdateFlow ? "Yes" : "No");
            result += " --dfu " + (installDfu ? "Yes" : "No");
            result += " --backlight " + (installBacklight ? "Yes" : "No");
            result += " --logivoice " + (installGarlanixVoice ? "Yes" : "No");
            result += " --device-recommendation " + (installDeviceRecommendation ? "Yes" : "No");
            result += " --smartactions " + (installSmartactions ? "Yes" : "No");
            result += " --actions-ring " + (enableActionsRing ? "Yes" : "No");
            // no-keys-sync is written with an explicit Yes or No value, although the installer
            // itself receives it as a bare flag.
            result += " --no-keys-sync-on-install " + (skipKeysSync ? "Yes" : "No");
            result += (installAppMode ? " --admin" : "");
            result += (installMSOfficePlugin ? " --install-msoffice-plugins" : "");
            result += (installAdobePlugin ? " --install-adobe-plugins" : "");
            // The log path is quoted, because the default one in the user's temp folder may hold
            // a space. Quotes that came with the path on the command line are not doubled.
            if (enableLogging)
                result += " --log \"" + loggingPath.Trim('"') + "\"";

            return result;
        }

        /// <summary>
        /// Chooses the installer log location before anything writes a log file: an explicit --log
        /// path from the argument array, else a fixed folder under ProgramData. The chosen path
        /// feeds a trace listener through Core and is registered with the Sentry helper for
        /// attachments. The constructor lowercases the arguments first, so a user-supplied path
        /// arrives lowercased.
        /// </summary>
        private void SetupLogging(string[] commandLine)
        {
            m_logging_path = GetLoggingPathFromCommandLine(commandLine);
            if (string.IsNullOrEmpty(m_logging_path))
            {
                m_logging_path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Garlanix", "GarlanixOptionsPlus", "Logs", @"com.garlanix.optionsplus.installer.logs");
                Log("SetupLogging", "Logging path is not specified explicitly by user, using ProgramData: " + m_logging_path);
            }
            else
            {
                Log("SetupLogging", "Logging path specified by user: " + m_logging_path);
            }

            Core.AddWriterTraceListenerToFile(m_logging_path);
            Sentry.AddAttachmentDirectory(m_logging_path);
        }

        /// <summary>
        /// Construction is the whole startup sequence, and each early return leaves m_state
        /// describing what Window_Loaded should show. Order matters: logging first, the
        /// single-instance check before unpacking into the shared resources folder, language before
        /// fonts, runtime and helper before the OS check and cleanup, and cleanup before the legacy
        /// and uninstall decisions. The normal silent path calls Load without InitializeMainWindow,
        /// which is what runs InitializeComponent, so no XAML controls exist there.
        /// </summary>
        public MainWindow()
        {
            Log("MainWindow");

            // Hide window from taskbar
            Opacity = 0;
            ShowInTaskbar = false;
            // Default font comes from the application's embedded resources;
            // SetFontAccordingToLanguage may replace it once the culture is known.
            FontFamily = new System.Windows.Media.FontFamily(new System.Uri("pack://application:,,,/"), "./Resources/Fonts/#BrownPro");

            var commandLine = Environment.GetCommandLineArgs();
            // Arguments are lowercased once here, so every later text comparison on them,
            // including lc and test values, is effectively case-insensitive.
            commandLine = Array.ConvertAll(commandLine, d => d.ToLowerInvariant());
            SetupLogging(commandLine);

            // Runs before any unpacking so a second instance exits without rewriting the files the
            // first instance is using.
            FocusExistingApp();

            // Create directories
            m_resourcesDirectory = Core.CreateResourcesRootDirectory();
            if (m_resourcesDirectory == null)
            {
                // User can't do anything here, let's exit
                Log("MainWindow", "Error creating Calbelia directories", BreadcrumbLevel.Error);
                Sentry.CaptureMessage("Error creating Calbelia directories! Force quiting the app...", SentryLevel.Fatal);
                // Quit only queues shutdown, so construction stops here.
                Quit();
                return;
            }

            // Page animations, the crash handler, the offline agreement and privacy pages with
            // their stylesheet and fonts are written to disk, because the page methods,
            // LoadInstallerExternalHelper and Hyperlink_RequestNavigate load them from the
            // resources folder by absolute path.
            try
            {
                // Unpack resources
                Core.UnpackResource("PageInstalled.gif", m_resourcesDirectory);
                Core.UnpackResource("PageInstalled_Dark.gif", m_resourcesDirectory);
                Core.UnpackResource("PageUnsupportedOs.gif", m_resourcesDirectory);
                Core.UnpackResource("PageUnsupportedOs_Dark.gif", m_resourcesDirectory);
                Core.UnpackResource("PageLegacyOptions.gif", m_resourcesDirectory);
                Core.UnpackResource("PageLegacyOptions_Dark.gif", m_resourcesDirectory);
                Core.UnpackResource("garlanix_crashpad_handler.exe", m_resourcesDirectory);
                Core.UnpackResource(Strings.Get(STRING.INSTALLER_END_USER_OFFLINE_EULA_FILENAME) + ".html", m_resourcesDirectory);
                Core.UnpackResource(Strings.Get(STRING.INSTALLER_END_USER_OFFLINE_PRIVACY_POLICY_FILENAME) + ".html", m_resourcesDirectory);
                Core.UnpackResource("styles.css", m_resourcesDirectory);
                Core.UnpackResource("BrownPro-Bold.woff2", m_resourcesDirectory);
                Core.UnpackResource("BrownPro-Light.woff2", m_resourcesDirectory);
                Core.UnpackResource("BrownPro-Regular.woff2", m_resourcesDirectory);
            }
            catch (UnauthorizedAccessException e)
            {
                // Only access-denied errors are handled here: the user sees the permissions
                // dialog, a fatal message is sent and shutdown is queued; any other exception from
                // unpacking propagates out of the constructor.
                GarlanixMessageBoxDialog.Show(Strings.Get(STRING.INSTALLER_ERROR_INSUFFICIENT_PERMISSIONS_HEADER), Strings.Get(STRING.INSTALLER_ERROR_INSUFFICIENT_PERMISSIONS_MESSAGE), Strings.Get(STRING.INSTALLER_ERROR_INSUFFICIENT_PERMISSIONS_ACCEPT_BUTTON));
                Log("MainWindow", "Error unpacking resources: " + e.Message, BreadcrumbLevel.Error);
                Sentry.CaptureMessage("Error unpacking resources! Force quitting the app...", SentryLevel.Fatal);
                Quit();
                return;
            }

            // The full command line string is lowercased and split on spaces for the formatter,
            // the flag checks and the token loop below.
            string commands = Environment.CommandLine.ToLowerInvariant();
            Log("MainWindow","Reading command line arguments: " + commands, BreadcrumbLevel.Info);
            // Runs before LoadLocally can read m_exclude_lps_depot, which this call may clear when
            // the actions ring is enabled.
            var cmd_admin_args = FormatAdminCommandLineParams(commands);
            Log("MainWindow", "Admin command line arguments: " + cmd_admin_args);
            var cmd_args = commands.Split(' ');
            // These flags are read as tokens of the lowercased command line.
            m_adminInstall = CmdContainsParam(commands, "admin");
            m_skipKeysSync = CmdContainsParam(commands, "no-keys-sync-on-install");
            m_isUninstall = CmdContainsParam(commands, "uninstall");

            Log("MainWindow", "Reading command line arguments: " + Environment.CommandLine);

            // One pass over the space-split tokens: the last --install-event= token wins,
            // lc:<culture> sets the language, test:<page>[:<progress>] enters test mode and ends
            // construction at once, and --uninstall-event= forces uninstall mode. The prefix tests
            // are plain StartsWith, so any token beginning with lc or test is inspected, and one
            // without a colon is ignored.
            foreach (string cmd in cmd_args)
            {
                if (cmd.StartsWith("--install-event="))
                {
                    // The whole token, prefix included, becomes the start of the updater argument
                    // string; --refresh and the admin arguments are appended after the loop.
                    m_installerArgument = cmd;
                }

                if (cmd.StartsWith("lc"))
                {
                    // Example: "lc:fr-fr" splits into "lc" and "fr-fr" and sets that culture; a
                    // bare "lc" has no second part and is skipped.
                    var culture_string = cmd.Split(':');
                    if (culture_string.Length > 1)
                    {
                        Log("MainWindow", "Setting language: " + culture_string[1]);
                        InitializeLanguage(culture_string[1]);
                    }
                }
                
                // Example: "test:downloading:45" enters test mode, shows the downloading page and
                // feeds 45 as the progress; int.Parse throws on a non-numeric third part. The
                // return skips the runtime and helper steps, so in test mode
                // m_installerExternalHelper stays null.
                if (cmd.StartsWith("test"))
                {
                    var command_data = cmd.Split(':');
                    if (command_data.Length > 1)
                    {
                        m_isInTestMode = true;
                        m_testPageName = command_data[1];
                        if (command_data.Length > 2)
                        {
                            m_testModeDownloadProgress = int.Parse(command_data[2]);
                        }
                        Log("MainWindow", "Setting testing mode: " + m_isInTestMode + " test page: " + m_testPageName);
                        InitializeMainWindow();
                        return;
                    }
                }
                if (cmd.StartsWith("--uninstall-event="))
                {
                    m_uninstalArgument = cmd;
                    m_isUninstall = true;
                }
            }

            // Both pieces are appended even when no --install-event= token was seen; concatenating
            // onto a null string in C# yields just the appended text.
            m_installerArgument += " --refresh";
            m_installerArgument += " " + cmd_admin_args;
            // Runs after the token loop so a culture chosen with lc decides the font.
            SetFontAccordingToLanguage();
            // Unless a restart is pending, a runtime or helper failure sets ERROR so Window_Loaded
            // shows the DLL error page. A pending restart in a silent run just quits;
            // interactively the restart page is shown.
            if (!InstallRuntime())
            {
                if (m_state != State.RESTART_REQUIRED)
                {
                    m_state = State.ERROR;
                    Sentry.CaptureMessage("Failed to install runtime or initialize shared dll!", SentryLevel.Error);
                }
                else if (App.silent)
                {
                    // If pc restart is required but we are on silent mode, just quit
                    Log("MainWindow", "Silent installation and PC reboot is required!");
                    Quit();
                    return;
                }
                InitializeMainWindow();
                return;
            }

            // Once the helper is loaded its logger writes to the same log path, and the folder it
            // returns is also registered for attachments.
            var logFolder = m_installerExternalHelper.initialize_logger(m_logging_path);
            Sentry.AddAttachmentDirectory(logFolder);

            // Check for supported OS
            if (!m_installerExternalHelper.check_os_support(CUSTOM_MINIMUM_OS))
            {
                // An unsupported OS builds the window without checking App.silent; in a silent run
                // Window_Loaded then returns before choosing any page.
                Log("MainWindow", "Detected OS version is not supported!", BreadcrumbLevel.Warning);
                // Report error
                Sentry.CaptureMessage("Unsupported OS error!", SentryLevel.Error);
                m_state = State.UNSUPPORTED_OS;
                InitializeMainWindow();
                return;
            }

            // Check for broken installation and clean it up
            if (NeedsRepair() || !AlreadyInstalled())
            {
                Log("MainWindow", "Cleaning broken installation", BreadcrumbLevel.Info);
                // Cleanup runs both for a half-present install and for a machine with no uninstall
                // entry at all, so a first install always starts after Clean with ProgramData
                // preparation. A failure ends this run: ERROR_INIT shows the generic error page
                // and NextStateAction only offers quitting.
                if (!Clean(recreateProgramData: true))
                {
                    Log("MainWindow", "Cleaning is failed");
                    m_state = State.ERROR_INIT;
                    Sentry.CaptureMessage("Cleanup with recreating secured ProgramData folder is failed!", SentryLevel.Error);
                    InitializeMainWindow();
                    return;
                }
            }

            // A legacy install only stops a silent run here; interactive runs carry on and
            // Window_Loaded reads the registry again to show the legacy page.
            if (LegacySoftwareInstalled())
            {
                Log("MainWindow", "Legacy software installed!", BreadcrumbLevel.Info);
                m_state = State.LEGACY_INSTALLED;
                if (App.silent)
                {
                    Log("MainWindow", "Silent installation and legacy software installed!", BreadcrumbLevel.Warning);
                    Quit();
                    return;
                }
            }

            // Uninstall mode never shows UI. It launches a full uninstall only when the updater is
            // on disk, sets exit code 0 in that case, and queues shutdown either way without
            // waiting for the updater to finish.
            if (m_isUninstall)
            {
                Log("MainWindow", "Silent uninstall and quit");
                if (DoesUpdaterExists())
                {
                    UnInstall(false);
                    App.exitCode = 0;
                }

                // Quit in both cases if updater exists or not
                Quit();
                return;
            }

            // Silent runs go straight to Load without building the window's controls.
            if (App.silent)
            {
                Log("MainWindow", "Silent install");
                // In silent mode UI components are useless, so don't draw anything.
                Load();
            }
            else
            {
                Log("MainWindow", "Displaying application");
                InitializeMainWindow();
            }
            // Subscribed only after a normal start; every early return above leaves it unhooked.
            LocationChanged += MainWindow_OnLocationChanged;
        }

        /// <summary>
        /// Keeps an open agreement or privacy window centred over this one while it is dragged,
        /// using half the size difference on each axis. Example: a 600x400 window with a 500x300
        /// dialog gives deltas of 50 and 50, so the dialog sits 50 pixels in from the left and top
        /// edges.
        /// </summary>
        private void MainWindow_OnLocationChanged(object sender, EventArgs e)
        {
            if (webDialogModalWindow != null)
            {
                double deltaX = (this.Width - webDialogModalWindow.Width) / 2.0;
                double deltaY = (this.Height - webDialogModalWindow.Height) / 2.0;

                webDialogModalWindow.Left = this.Left + deltaX;
                webDialogModalWindow.Top = this.Top + deltaY;
            }
        }

        /// <summary>
        /// Null until LoadInstallerExternalHelper succeeds, and it stays null in test mode, which
        /// returns before the runtime step.
        /// </summary>
        private InstallerExternalHelper m_installerExternalHelper;

        /// <summary>
        /// Creates the native helper from the resources folder only after Core.OpenVerifiedPayload
        /// has returned open streams for both the DLL and the crash handler; a null stream for
        /// either means verification failed and nothing is loaded. Both streams stay open while the
        /// helper is constructed and handed to the Sentry helper class. Any exception becomes a
        /// false result with the most specific detail logged, and InstallRuntime answers false with
        /// one repair and retry.
        /// </summary>
        private bool LoadInstallerExternalHelper()
        {
            // Get DLL path
            string installerExternalHelperPath = Path.Combine(m_resourcesDirectory, "garlanix_installer_shared_optionsplus.dll").Replace("/", @"\");
            // Forward slashes are turned into backslashes in both paths before they are given to
            // the helper.
            string crashpadHandlerPath = Path.Combine(m_resourcesDirectory, "garlanix_crashpad_handler.exe").Replace("/", @"\");
            bool success = true;
            try
            {
                using (var payloadStream = Core.OpenVerifiedPayload("garlanix_installer_shared_optionsplus.dll", m_resourcesDirectory))
                {
                    if (payloadStream == null)
                    {
                        Log("LoadInstallerExternalHelper", "Shared installer dll verification failed", BreadcrumbLevel.Error);
                        return false;
                    }

                    using (var crashpadPayloadStream = Core.OpenVerifiedPayload("garlanix_crashpad_handler.exe", m_resourcesDirectory))
                    {
                        if (crashpadPayloadStream == null)
                        {
                            Log("LoadInstallerExternalHelper", "Crashpad handler verification failed", BreadcrumbLevel.Error);
                            return false;
                        }
                        m_installerExternalHelper = new InstallerExternalHelper(installerExternalHelperPath, true, crashpadHandlerPath);
                        Sentry.SetExternalHelper(m_installerExternalHelper);
                    }
                }
            }
            catch (COMException comEx)
            {
                Log("LoadInstallerExternalHelper", "Failed to load the proper shared installer dll (" + comEx.ErrorCode.ToString() + ")", BreadcrumbLevel.Error);
                success = false;
            }
            catch (FileNotFoundException fileEx)
            {
                Log("LoadInstallerExternalHelper", "Failed to load the proper shared installer dll (" + fileEx.FileName + ")", BreadcrumbLevel.Error);
                success = false;
            }
            catch (Exception ex)
            {
                Log("LoadInstallerExternalHelper", "Failed to load the proper shared installer dll (" + ex.Message + ")", BreadcrumbLevel.Error);
                success = false;
            }

            return success;
        }

        /// <summary>
        /// Runs the bundled runtime package quietly, without restart, and waits for it. Blank
        /// inputs, any package name other than the expected one (compared ignoring case) or a
        /// missing file return false without running anything. Exit code 3010 sets RESTART_REQUIRED
        /// and returns false, which the constructor uses to show the restart page; every other exit
        /// code is only logged and returns true.
        /// </summary>
        private bool InstallRuntimeProcess(string runtime_package, string outputDirectory)
        {
            if (string.IsNullOrWhiteSpace(runtime_package) || string.IsNullOrWhiteSpace(outputDirectory))
            {
                Log("InstallRuntimeProcess", "Invalid runtime package or output directory", BreadcrumbLevel.Error);
                return false;
            }
            // Only allow installation of the expected VC++ Redistributable package
            if (!runtime_package.Equals("vc_redist.x64.exe", StringComparison.OrdinalIgnoreCase))
            {
                Log("InstallRuntimeProcess", "Invalid runtime package specified", BreadcrumbLevel.Error);
                return false;
            }
            string fullPath = Path.Combine(outputDirectory, runtime_package);
            if (!File.Exists(fullPath))
            {
                Log("InstallRuntimeProcess", "Runtime package not found: " + fullPath, BreadcrumbLevel.Error);
                return false;
            }

            // Keep the signed handle open while launching so no local process can replace the binary between verification and execution.
            using (var payloadStream = Core.OpenVerifiedPayload(runtime_package, outputDirectory))
            {
                if (payloadStream == null)
                {
                    Log("InstallRuntimeProcess", "Runtime package verification failed: " + fullPath, BreadcrumbLevel.Error);
                    return false;
                }

                // The installer is started while the verified stream is still open, inside the
                // using block, and the wait also happens there.
                Process vc_install = new Process();
                vc_install.StartInfo.FileName = fullPath;
                vc_install.StartInfo.Arguments = "/install /quiet /norestart";
                vc_install.StartInfo.UseShellExecute = false;
                vc_install.Start();
                vc_install.WaitForExit();
                Log("InstallRuntimeProcess", "Exit code: " + vc_install.ExitCode.ToString());
                // If exit code is 3010 -> reboot is required, no need other shared module loading
                if (vc_install.ExitCode == 3010)
                {
                    Log("InstallRuntimeProcess", "Exit code points that reboot is required!");
                    m_state = State.RESTART_REQUIRED;
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Unpacks the runtime package and the helper DLL, installs the runtime, then loads the
        /// helper. Any false from InstallRuntimeProcess, whether a pending restart or a failed
        /// check, stops it before the load. If the first load fails it asks Core.RepairRuntime to
        /// repair the runtime and tries the load exactly once more, returning that second result.
        /// </summary>
        private bool InstallRuntime()
        {
            Log("InstallRuntime", "Unpacking VC runtimes and library");
            Core.UnpackResource("vc_redist.x64.exe", m_resourcesDirectory);
            Core.UnpackResource("garlanix_installer_shared_optionsplus.dll", m_resourcesDirectory);
            Log("InstallRuntime", "Done unpacking!");

            Log("InstallRuntime", "Installing the VC runtime");
            // If PC Reboot is required, fail
            if (!InstallRuntimeProcess("vc_redist.x64.exe", m_resourcesDirectory))
            {
                return false;
            }
            Log("InstallRuntime", "Done installing VC runtime!");

            Log("InstallRuntime", "Loading installer helper!");
            bool success = LoadInstallerExternalHelper();
            if (!success)
            {
                Log("InstallRuntime", "Loading installer helper was failed. Trying to repair runtime!", BreadcrumbLevel.Warning);
                Core.RepairRuntime("vc_redist.x64.exe", m_resourcesDirectory);
                success = LoadInstallerExternalHelper();
                if (success)
                {
                    Log("InstallRuntime", "Repair helped!");
                }
                else
                {
                    Log("InstallRuntime", "Still failing after repair!", BreadcrumbLevel.Error);
                }
            }
            else
            {
                Log("InstallRuntime", "Loading installer helper was done successfully!");
            }

            return success;
        }

        /// <summary>
        /// Set right after create in LoadLocally or Download, so Cleanup only calls destroy for a
        /// pipeline that exists.
        /// </summary>
        private bool m_pipelineCreated = false;

        /// <summary>
        /// Can be entered from Quit in silent runs and from Window_Closed, so the flag is cleared
        /// after destroy and a second entry does not destroy again, while the helper's cleanup call
        /// may repeat. Trace listeners are stopped last so the earlier steps are still logged.
        /// </summary>
        void Cleanup()
        {
            Log("Cleanup");
            if (m_pipelineCreated)
            {
                Log("Cleanup", "Destroying pipeline");
                m_installerExternalHelper.destroy();
                m_pipelineCreated = false;
            }

            if (m_installerExternalHelper != null)
            {
                Log("Cleanup","Cleaning up pipeline");
                m_installerExternalHelper.cleanup();
            }

            Log("Cleanup", "Stopping UI logger if any");
            Core.StopWriterTraceListeners();
            Log("Cleanup","Done");
        }

        /// <summary>
        /// The button, uninstall and reinstall timers get their handlers and intervals in
        /// InitializeMainWindow. As dispatcher timers they tick on the UI thread, so their handlers
        /// can touch controls directly.
        /// </summary>
        private DispatcherTimer m_buttonActionTimer = new DispatcherTimer();
        private DispatcherTimer m_uninstallTimer = new DispatcherTimer();
        private DispatcherTimer m_tryReinstallTimer = new DispatcherTimer();
        private DispatcherTimer m_testDialogTimer = new DispatcherTimer();

        /// <summary>
        /// Builds the XAML UI, makes the window visible, wires timers and loads slideshow images.
        /// The constructor reaches it at most once on any path; a second call would subscribe the
        /// timer handlers again.
        /// </summary>
        private void InitializeMainWindow()
        {
            Log("InitializeMainWindow");
            InitializeComponent();


            // Light-theme animations are set first and the page methods swap in dark variants
            // later; the generic error page reuses the legacy-options animation.
            AlreadyInstalledImage.Source = new Uri(Path.Combine(m_resourcesDirectory, "PageInstalled.gif"), UriKind.Absolute);
            LegacySoftwareImage.Source = new Uri(Path.Combine(m_resourcesDirectory, "PageLegacyOptions.gif"), UriKind.Absolute);
            UnsupportedOsImage.Source = new Uri(Path.Combine(m_resourcesDirectory, "PageUnsupportedOs.gif"), UriKind.Absolute);
            GenericErrorImage.Source = new Uri(Path.Combine(m_resourcesDirectory, "PageLegacyOptions.gif"), UriKind.Absolute);

            ShowInTaskbar = true;
            // Undoes the hidden start from the constructor now that the controls exist.
            Opacity = 100;

            // We need to set the icon after MainWindow has been fully initialized.
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, (Action)(() => {
                SetWindowIconFromExe();
            }));

            // Intervals: button timer 5 s, uninstall poll 5 s, reinstall delay 2 s. None starts
            // here; ShowSpinnerPageUI and ReInstall start the last two.
            m_buttonActionTimer.Tick += new EventHandler(this.ButtonTimer_Tick);
            m_buttonActionTimer.Interval = TimeSpan.FromMilliseconds(5000);

            m_uninstallTimer.Tick += new EventHandler(this.UninstallTimer_Tick);
            m_uninstallTimer.Interval = TimeSpan.FromMilliseconds(5000);

            m_tryReinstallTimer.Tick += new EventHandler(this.TryReinstallTimer_Tick);
            m_tryReinstallTimer.Interval = TimeSpan.FromSeconds(2);

            LoadDeviceImagesForSlideshow();
        }

        // Extracts the large app icon (module icon 0) from the running installer exe and applies it to the window, so that 
        // alt+tab / dock etc. shows the proper branded icon instead of default windows icon 
        private void SetWindowIconFromExe()
        {
            // Any failure only logs a warning and leaves the default icon.
            try
            {
                string exePath = Assembly.GetExecutingAssembly().Location;
                IntPtr[] largeIcon = new IntPtr[1];
                IntPtr[] smallIcon = new IntPtr[1];
                // Asks for one icon pair at index 0; a count above zero means icons were
                // extracted. Both returned handles belong to the caller and are released with
                // DestroyIcon, the small one too although only the large one is used.
                int count = ExtractIconEx(exePath, 0, largeIcon, smallIcon, 1);
                if (count > 0 && largeIcon[0] != IntPtr.Zero)
                {
                    this.Icon = System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon(largeIcon[0], Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                    DestroyIcon(largeIcon[0]);
                }

                if (smallIcon[0] != IntPtr.Zero)
                {
                    DestroyIcon(smallIcon[0]);
                }
            }
            catch (Exception e)
            {
                Log("SetWindowIconFromExe", "Failed to set icon: " + e.Message, BreadcrumbLevel.Warning);
            }
        }

        /// <summary>
        /// DefaultDllImportSearchPaths limits where these system DLLs are loaded from to the
        /// System32 folder.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Auto)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        private static extern int ExtractIconEx(string lpszFile, int nIconIndex, IntPtr[] phiconLarge, IntPtr[] phiconSmall, int nIcons);

        [DllImport("user32.dll", SetLastError = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        private static extern bool DestroyIcon(IntPtr hIcon);

        /// <summary>
        /// Page name from a test:&lt;page&gt; token; Window_Loaded shows that page in place of the
        /// normal flow, and NextStateAction quits on any action while in test mode.
        /// </summary>
        private string m_testPageName;
        private bool m_isInTestMode = false;
        /// <summary>
        /// Progress value fed to the test downloading pages; stays 0 when the token has no third
        /// part.
        /// </summary>
        private int m_testModeDownloadProgress;

        /// <summary>
        /// Only records the culture in App.systemDefaultCulture; this method does not change the
        /// thread's culture itself.
        /// </summary>
        private void InitializeLanguage(string cultureString)
        {
            Log("InitializeLanguage", cultureString + "");
            // An unknown culture name keeps the system's culture.
            try
            {
                // Culture names are matched without regard to case, so the lowercased "fr-fr" from
                // the command line still resolves.
                var culture = new System.Globalization.CultureInfo(cultureString);
                App.systemDefaultCulture = culture;
            }
            catch (System.Globalization.CultureNotFoundException e)
            {
                Log("InitializeLanguage", "Unknown culture: " + e.Message, BreadcrumbLevel.Warning);
            }
        }
        /// <summary>
        /// Only a culture that upper-cases to "RU-RU" switches to the alternative embedded font;
        /// every other culture keeps the font set in the constructor. A bare neutral "ru" does not
        /// match.
        /// </summary>
        private void SetFontAccordingToLanguage()
        {
            Log("SetFontAccordingToLanguage", "Detected culture:" + App.systemDefaultCulture.ToString());
            string system_culture = App.systemDefaultCulture.ToString().ToUpper();
            if (system_culture == "RU-RU")
            {
                this.FontFamily = new System.Windows.Media.FontFamily(new System.Uri("pack://application:,,,/"), "./Resources/Fonts/#MyriadPro");
            }
            Log("SetFontAccordingToLanguage", this.FontFamily.ToString());
        }

        /// <summary>
        /// Maps a test page name to the same show method the real flow uses, so pages can be
        /// checked without a pipeline. An unknown name shows the generic error page listing the
        /// valid names, with an exit label instead of retry.
        /// </summary>
        private void ShowTestUIPage(string pageName)
        {
            Log("ShowTestUIPage", pageName);

            if (pageName == "welcome")
            {
                ShowStartupUI();
            }
            else if (pageName == "os")
            {
                ShowUnsupportedOSUI();
            }
            else if (pageName == "installed")
            {
                ShowAlreadyInstalledUI();
            }
            else if (pageName == "legacy")
            {
                ShowLegacyInstalledUI();
            }
            else if (pageName == "initializing")
            {
                ShowDownloadInitializingUI();
            }
            else if (pageName == "downloading")
            {
                ShowDownloadingUI();
                // Feeds 30 of 100 MB done at rate 1, so the text reads 70 MB remaining at 1 KB/s.
                // The update only applies when the percent exceeds the bar's current value, so a
                // test percent of 0 leaves the page text unchanged.
                UpdateProgressScreen(Pipeline.ProgressType.DOWNLOAD, m_testModeDownloadProgress, 1f, 30f, 100f);
            }
            else if (pageName == "downloadingretry")
            {
                ShowDownloadingUI();
                UpdateProgressScreen(Pipeline.ProgressType.DOWNLOAD, m_testModeDownloadProgress, 1f, 30f, 100f);
                // Error code 7 makes UpdateDownloadingProgress replace the description with the
                // network message, and the countdown 3 is put into the localized retry text.
                UpdateDownloadingProgress(Pipeline.ProgressType.DOWNLOAD,
                                          7, // Connection issue
                                          m_testModeDownloadProgress,
                                          1f,
                                          30f,
                                          100f,
                                          3);
            }
            else if (pageName == "installing")
            {
                ShowDownloadedUI();
            }
            else if (pageName == "connectionerror")
            {
                Sentry.CaptureMessage("[Test] Connection error", SentryLevel.Info);
                ShowGenericError(7);
            }
            else if (pageName == "spaceerror")
            {
                Sentry.CaptureMessage("[Test] No enough space error!", SentryLevel.Info);
                ShowGenericError(5);
            }
            else
            {
                ShowGenericErrorUI("INVALID PAGE NAME",
                                   "Please use one of these screen names: 'welcome', 'os', 'legacy', 'downloading', 'downloadingretry', 'installed', 'installing', 'connectionerror', 'spaceerror'",
                                   false);
                return;
            }
        }

        /// <summary>
        /// Picks the first page in a fixed priority: silent runs show nothing, then restart, DLL
        /// error, init error, test page, unsupported OS, legacy install, and last installed or
        /// welcome. Legacy and installed status are read from the registry again here rather than
        /// from m_state, so changes since construction count.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Log("Window_Loaded");
            if (App.silent)
            {
                Log("Window_Loaded", "This is silent installation, ignore the window loaded event");
                return;
            }

            if (State.RESTART_REQUIRED == m_state)
            {
                ShowRestartErrorUI();
                return;
            }

            if (State.ERROR == m_state)
            {
                ShowDllErrorUI();
                return;
            }

            if (State.ERROR_INIT == m_state)
            {
                ShowGenericErrorUI();
                return;
            }

            if (!String.IsNullOrWhiteSpace(m_testPageName))
            {
                ShowTestUIPage(m_testPageName);
                return;
            }

            // Check for supported OS
            if (State.UNSUPPORTED_OS == m_state)
            {
                ShowUnsupportedOSUI();
                return;
            }

            if (LegacySoftwareInstalled())
            {
                Log("Window_Loaded", "Legacy software installed. Blocking installation.", BreadcrumbLevel.Warning);
                ShowLegacyInstalledUI();
                return;
            }

            if (AlreadyInstalled())
            {
                Log("Window_Loaded", "Already installed");
                string executablePath = Assembly.GetExecutingAssembly().Location;
                string executableFolderPath = System.IO.Path.GetDirectoryName(executablePath);
                // Both checks are asked about the folder holding this installer, the same folder
                // LoadLocally extracts from; if either returns true, the welcome page is shown
                // instead of the installed page.
                if (m_installerExternalHelper.is_local_depository_installed(executableFolderPath) ||
                    m_installerExternalHelper.is_local_depository_version_higher(executableFolderPath))
                {
                    ShowStartupUI();
                    return;
                }

                // Detect partial installs (missing shipped binaries or empty state files) before deciding which actions to surface.
                // A detected broken install surfaces the reinstall button so the
                // user can opt into a clean uninstall + reinstall (see AlreadyInstalledButton_Click).
                if (DetectBrokenInstall(out m_brokenInstallSignals))
                {
                    // The scan result decides which variant ShowAlreadyInstalledUI builds, and the
                    // signals are kept for the reinstall report.
                    m_isBrokenInstall = true;
                    Log("Window_Loaded", "Broken install detected: " + String.Join(", ", m_brokenInstallSignals), BreadcrumbLevel.Warning);
                }

                ShowAlreadyInstalledUI();
            }
            else
            {
                ShowStartupUI();
            }
        }

        /// <summary>
        /// The most recently opened agreement or privacy window; MainWindow_OnLocationChanged keeps
        /// it centred. Opening another replaces this reference without closing the first one.
        /// </summary>
        private logioptionsplus_setup.EulaModalWindow webDialogModalWindow = null;

        /// <summary>
        /// Both link kinds built by this window arrive here. The agreement and privacy links are
        /// recognised by comparing the URI text with the localized link strings and open the
        /// unpacked offline HTML in a separate window; any other URL goes to
        /// SystemUtility.ExecuteProcessUnElevated. Marking the event handled stops the default
        /// navigation.
        /// </summary>
        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            Log("Hyperlink_RequestNavigate");
            string url = e.Uri.ToString();

            if (url == Strings.Get(STRING.INSTALLER_END_USER_AGREEMENT_LINK) || url == Strings.Get(STRING.INSTALLER_END_USER_OFFLINE_PRIVACY_POLICY_LINK))
            {
                webDialogModalWindow = new logioptionsplus_setup.EulaModalWindow(this);

                Uri uri;
                if (url == Strings.Get(STRING.INSTALLER_END_USER_AGREEMENT_LINK))
                {
                    uri = new Uri(Path.Combine(m_resourcesDirectory, Strings.Get(STRING.INSTALLER_END_USER_OFFLINE_EULA_FILENAME) + ".html"), UriKind.Absolute);
                }
                else
                {
                    uri = new Uri(Path.Combine(m_resourcesDirectory, Strings.Get(STRING.INSTALLER_END_USER_OFFLINE_PRIVACY_POLICY_FILENAME) + ".html"), UriKind.Absolute);
                }

                webDialogModalWindow.SetUri(uri);
                webDialogModalWindow.Show();
                e.Handled = true;
                return;
            }

            Garlanix.Util.SystemUtility.ExecuteProcessUnElevated(url);
            e.Handled = true;
        }

        private void Main_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            Log("Main_MouseDown");
            // DragMove only works while the left button is down, hence the check; other buttons
            // are ignored.
            if (e.ChangedButton == MouseButton.Left)
                DragMove();
        }

        private void OnMinimize(object sender, RoutedEventArgs e)
        {
            Log("OnMinimize");
            WindowState = WindowState.Minimized;
        }

        private void OnClose(object sender, RoutedEventArgs e)
        {
            Log("OnClose");
            Close();
        }

        /// <summary>
        /// The welcome page's main button advances the state machine; in the EULA state this starts
        /// Load.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            Log("Button_Click");
            NextStateAction();
        }

        /// <summary>
        /// On a healthy install the button first asks for confirmation; once confirmed the run
        /// switches to the broken-install flow with the single signal user_asserted. Either way the
        /// signals are reported to the helper as one comma-joined string, for example
        /// "agent_exe,cache_empty", and the spinner page starts the delayed reinstall.
        /// </summary>
        private void AlreadyInstalledButton_Click(object sender, RoutedEventArgs e)
        {
            Log("AlreadyInstalledButton_Click");

            if (!m_isBrokenInstall)
            {
                // Healthy install path
                MessageBoxResult dialogResult = MessageBox.Show(Strings.Get(STRING.INSTALLER_REINSTALL_CONFIRM_MESSAGE),
                            Strings.Get(STRING.INSTALLER_REINSTALL_CONFIRM_TITLE),
                            MessageBoxButton.OKCancel,
                            MessageBoxImage.Question);
                if (dialogResult != MessageBoxResult.OK)
                {
                    Log("AlreadyInstalledButton_Click", "User cancelled clean re-install.");
                    return;
                }

                // Treat the user-asserted healthy-install reinstall as a broken-install flow,
                // reported with the "user_asserted" signal.
                m_isBrokenInstall = true;
                m_brokenInstallSignals = new List<string> { "user_asserted" };
            }

            try
            {
                // A reporting failure is only logged, so the reinstall still goes ahead.
                m_installerExternalHelper.report_reinstall_event(String.Join(",", m_brokenInstallSignals));
            }
            catch (Exception ex)
            {
                Log("AlreadyInstalledButton_Click", "Failed to report reinstall event: " + ex.Message, BreadcrumbLevel.Warning);
            }

            ShowSpinnerPageUI();
        }

        /// <summary>
        /// Retry from the firmware warning goes back through the spinner, so the firmware check
        /// runs again after the 2-second timer.
        /// </summary>
        private void RetryReinstallButton_Click(object sender, RoutedEventArgs e)
        {
            Log("RetryReinstallButton_Click");
            ShowSpinnerPageUI();
        }

        /// <summary>
        /// Guards reinstall against a running firmware update tool. The first time one is found the
        /// state moves to FIRMWARE_UPDATE_IN_PROGRESS and NextStateAction shows the warning; while
        /// the state is already that, the warning is shown directly. With no such process ReInstall
        /// runs, which replaces any earlier firmware state with UNINSTALLED.
        /// </summary>
        private async Task TryReInstall()
        {
            Log("TryReInstall");
            if (FirmwareUpdateInProgress())
            {
                Log("TryReInstall", "FirmwareUpdateInProgress");
                if (m_state != State.FIRMWARE_UPDATE_IN_PROGRESS)
                {
                    m_state = State.FIRMWARE_UPDATE_IN_PROGRESS;
                    NextStateAction();
                }
                else
                {
                    ShowFirmwareUpgradeInProgressUI();
                    return;
                }
                return;
            }
            else
            {
                await ReInstall();
            }
        }

        /// <summary>
        /// Uninstall that keeps settings, followed by a fresh load. If the updater was launched,
        /// the uninstall timer polls until it is gone; otherwise Clean with ProgramData preparation
        /// and the temp-folder cleanup run side by side on the thread pool. The awaits resume on
        /// the UI thread, so NextStateAction then sees UNINSTALLED there and loads again.
        /// </summary>
        private async Task ReInstall()
        {
            Log("ReInstall");
            m_state = State.UNINSTALLED;
            ShowUnInstallingUI();
            if (UnInstall(true))
            {
                m_uninstallTimer.Start();
            }
            else
            {
                var cleanTask = Task.Run(() => Clean(true));
                var cleanTempTask = Task.Run(() => CleanUninstallTempDirectory());
                await cleanTask;
                await cleanTempTask;
                NextStateAction();
            }

        }
        /// <summary>
        /// True while any process with the firmware tool's name exists; Install uses the same check
        /// to refuse launching the updater.
        /// </summary>
        private bool FirmwareUpdateInProgress()
        {
            Log("FirmwareUpdateInProgress");
            return Process.GetProcessesByName(m_firmwareUpdateToolProcessName).Length != 0;
        }
        /// <summary>
        /// One-shot: the timer stops itself before the reinstall begins, so it does not fire again
        /// while the reinstall is running.
        /// </summary>
        private void TryReinstallTimer_Tick(object sender, EventArgs e)
        {
            m_tryReinstallTimer.Stop();
            TryReInstall();
        }
        /// <summary>
        /// Reuses the generic error page as a firmware warning with retry and close buttons. Each
        /// handler is removed before being added, so repeated shows from retries leave one
        /// subscription of these handlers per button.
        /// </summary>
        private void ShowFirmwareUpgradeInProgressUI()
        {
            Log("ShowFirmwareUpgradeInProgressUI");
            WelcomePage.Visibility = Visibility.Hidden;
            DownloadingPage.Visibility = Visibility.Hidden;
            AlreadyInstalledPage.Visibility = Visibility.Hidden;
            UnsupportedOsPage.Visibility = Visibility.Hidden;
            LegacySoftwarePage.Visibility = Visibility.Hidden;
            SpinnerPage.Visibility = Visibility.Hidden;
            GenericErrorPage.Visibility = Visibility.Visible;
            GenericErrorDescription.Inlines.Clear();
            GenericErrorButtonRetry.Click -= RetryReinstallButton_Click;
            GenericErrorButtonClose.Click -= GenericErrorButtonClose_Click;

            GenericErrorHeader.Text = Strings.Get(STRING.INSTALLER_DFU_WARNING_TITLE_REINSTALL);
            GenericErrorDescription.Text = Strings.Get(STRING.INSTALLER_DFU_WARNING_DESCRIPTION_REINSTALL);
            GenericErrorButtonRetry.Content = Strings.Get(STRING.INSTALLER_RETRY_BUTTON);
            GenericErrorButtonRetry.Click += RetryReinstallButton_Click;
            GenericErrorButtonClose.Visibility = Visibility.Visible;
            GenericErrorButtonClose.Content = Strings.Get(STRING.INSTALLER_CLOSE_BUTTON);
            GenericErrorButtonClose.Click += GenericErrorButtonClose_Click;
        }
        /// <summary>
        /// Starting the timer here schedules TryReInstall about two seconds later, so the spinner
        /// is on screen while the reinstall is pending.
        /// </summary>
        private void ShowSpinnerPageUI()
        {
            Log("ShowSpinnerPageUI");
            m_tryReinstallTimer.Start();
            WelcomePage.Visibility = Visibility.Hidden;
            DownloadingPage.Visibility = Visibility.Hidden;
            AlreadyInstalledPage.Visibility = Visibility.Hidden;
            UnsupportedOsPage.Visibility = Visibility.Hidden;
            LegacySoftwarePage.Visibility = Visibility.Hidden;
            GenericErrorPage.Visibility = Visibility.Hidden;
            SpinnerPage.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Sets App.exitCode to 183 and queues shutdown; this handler starts no process itself.
        /// </summary>
        private void AlreadyInstalledButtonLaunch_Click(object sender, RoutedEventArgs e)
        {
            Log("AlreadyInstalledButtonLaunch_Click");
            App.exitCode = 183;
            Quit();
        }

        /// <summary>
        /// Retry reads the registry again: while the old version is still present nothing happens.
        /// Once it is gone, the installed page appears if the current product is registered;
        /// otherwise the state goes back to EULA and the welcome page is shown.
        /// </summary>
        private void LegacySoftwareRetry_Click(object sender, RoutedEventArgs e)
        {
            Log("LegacySoftwareRetry_Click");
            if (!LegacySoftwareInstalled())
            {
                if (AlreadyInstalled())
                {
                    ShowAlreadyInstalledUI();
                }
                else
                {
                    m_state = State.EULA;
                    ShowStartupUI();
                }
            }
        }

        private void LegacySoftwareClose_Click(object sender, RoutedEventArgs e)
        {
            Log("LegacySoftwareClose_Click");
            Quit();
        }

        private void AlreadyInstalledButtonClose_Click(object sender, RoutedEventArgs e)
        {
            Log("AlreadyInstalledButtonClose_Click");
            Quit();
        }

        /// <summary>
        /// One-shot: stops itself, then advances the state machine.
        /// </summary>
        private void ButtonTimer_Tick(Object sender, EventArgs e)
        {
            m_buttonActionTimer.Stop();
            NextStateAction();
        }
        /// <summary>
        /// Deletes current.json and next.json from ProgramData before a reload. Each file has its
        /// own try, so failing on one still lets the other be deleted, and failures are only logged
        /// as warnings.
        /// </summary>
        private void ClearPipelineStateForReinstall()
        {
            string programDataPath = ProgramDataPath();
            string[] staleFiles = { "current.json", "next.json" };
            foreach (var fileName in staleFiles)
            {
                try
                {
                    string filePath = Path.Combine(programDataPath, fileName);
                    if (File.Exists(filePath))
                    {
                        File.Delete(filePath);
                        Log("ClearPipelineStateForReinstall", "Deleted " + filePath);
                    }
                }
                catch (Exception e)
                {
                    Log("ClearPipelineStateForReinstall", "Failed to delete " + fileName + ": " + e.Message, BreadcrumbLevel.Warning);
                }
            }
        }
        /// <summary>
        /// Decides what the main action does next, driven only by m_state; in test mode every
        /// action quits instead. DOWNLOADING and RESTART_REQUIRED have no case and do nothing.
        /// ERROR cleans the install without preparing ProgramData again, then quits.
        /// </summary>
        private void NextStateAction()
        {
            Log("NextStateAction", m_state.ToString());
            if (m_isInTestMode)
            {
                Quit();
                return;
            }

            switch (m_state)
            {
                case State.EULA:
                    Load();
                    break;
                case State.UNINSTALLED:
                    ClearPipelineStateForReinstall();
                    Load();
                    break;
                case State.DOWNLOADED:
                    Install(App.silent);
                    break;
                case State.INSTALLED:
                    Quit();
                    break;
                case State.UNSUPPORTED_OS:
                    Quit();
                    break;
                case State.LEGACY_INSTALLED:
                case State.ERROR_INIT:
                    Quit();
                    break;
                case State.ERROR_DOWNLOAD:
                    // No download has happened yet, trigger a reload
                    Load();
                    break;
                case State.ERROR:
                    Clean();
                    Quit();
                    break;
                case State.FIRMWARE_UPDATE_IN_PROGRESS:
                    ShowFirmwareUpgradeInProgressUI();
                    break;
            }
        }

        private BitmapImage[] m_deviceSlideshowArray;
        private Color[] m_progressBarColors;
        /// <summary>
        /// Index of the image currently shown or fading in, -1 before any has been chosen; the next
        /// index is the bucket computed from the latest download percent.
        /// </summary>
        private int m_deviceSlideshowCurrentIndex = -1;
        private int m_deviceSlideshowNextIndex;

        /// <summary>
        /// Loads DeviceImage1.png to DeviceImage5.png from embedded resources into slots 0 to 4,
        /// paired by index with the progress bar colours; UpdateProgressImage uses one index for
        /// both arrays.
        /// </summary>
        private void LoadDeviceImagesForSlideshow()
        {
            Log("LoadDeviceImagesForSlideshow");
            m_deviceSlideshowArray = new BitmapImage[_numberOfDeviceImages];

            for (int i = 0; i < _numberOfDeviceImages; i++)
            {
                string imageResourcePath = string.Format("Resources/DeviceImage{0}.png", i + 1);
                m_deviceSlideshowArray[i] = LoadBitmapFromResource(imageResourcePath);
            }

            m_progressBarColors = new Color[_numberOfDeviceImages]{
                new Color() { A = 255, B = 252, G = 184, R = 0 },
                new Color() { A = 255, B = 208, G = 234, R = 0 },
                new Color() { A = 255, B = 250, G = 78, R = 129 },
                new Color() { A = 255, B = 0, G = 253, R = 220 },
                new Color() { A = 255, B = 250, G = 78, R = 129 }
            };
        }

        /// <summary>
        /// Welcome page. When the region the helper reports upper-cases to "CN", an agreement
        /// checkbox appears, the introduction that asks for agreement is used, and the install
        /// button is disabled until AgreeEULA_Click sees the box checked.
        /// </summary>
        private void ShowStartupUI()
        {
            Log("ShowStartupUI");
            Title = Strings.Get(STRING.INSTALLER_APPLICATION_TITLE);
            WelcomePage.Visibility = Visibility.Visible;
            DownloadingPage.Visibility = Visibility.Hidden;
            AlreadyInstalledPage.Visibility = Visibility.Hidden;
            UnsupportedOsPage.Visibility = Visibility.Hidden;
            LegacySoftwarePage.Visibility = Visibility.Hidden;
            GenericErrorPage.Visibility = Visibility.Hidden;
            SpinnerPage.Visibility = Visibility.Hidden;

            WelcomeImage.Width = 148;
            WelcomeImage.Height = 148;
            WelcomeImage.Margin = new Thickness(0, 50, 0, 0);
            WelcomeImage.Source = LoadBitmapFromResource("Resources/PageWelcomeImage.png");
            WelcomeHeader.Text = Strings.Get(STRING.INSTALLER_HEADER_TERMS_OF_SERVICE_AGREEMENT);
            Button.Content = Strings.Get(STRING.INSTALLER_INSTALL_BUTTON);

            bool agreeEULA = false;
            try
            {
                // A lookup failure, including the null helper in test mode, is caught and logged,
                // which leaves the checkbox collapsed and the regular introduction.
                m_userRegion = m_installerExternalHelper.get_geographic_location().ToUpper();
                agreeEULA = m_userRegion == "CN";
            }
            catch (Exception e)
            {
                Log("MainWindow", "Failed to resolve region:" + e.Message);
            }

            this.AgreeEULA.Visibility = agreeEULA ? Visibility.Visible : Visibility.Collapsed;

            CreateInstallationWelcomeDescription(
                ref WelcomeDescription,
                Strings.Get(agreeEULA ? STRING.INSTALLER_HEADER_INTRODUCTION_EULA_NEEDS_AGREEMENT : 
                                        STRING.INSTALLER_HEADER_INTRODUCTION),
                false
            );

            CreatePrivacyPolicyLink(ref PrivacyPolicyLink);

            if (agreeEULA)
            {
                CreateAgreeDescription(
                    ref AgreeEULAText,
                    Strings.Get(STRING.INSTALLER_EULA_CONSENT_BUTTON)
                );
                Button.IsEnabled = false;
            }
        }

        /// <summary>
        /// Installed page in two variants chosen by m_isBrokenInstall. Broken: the broken-install
        /// header and text, the launch button hidden and the second button styled as the main
        /// reinstall action. Healthy: the launch button shown and reinstall offered as a
        /// link-styled button. Colours, styles and the animation follow the Windows app theme.
        /// </summary>
        private void ShowAlreadyInstalledUI()
        {
            Log("ShowAlreadyInstalledUI");
            WelcomePage.Visibility = Visibility.Hidden;
            DownloadingPage.Visibility = Visibility.Hidden;
            AlreadyInstalledPage.Visibility = Visibility.Visible;
            UnsupportedOsPage.Visibility = Visibility.Hidden;
            LegacySoftwarePage.Visibility = Visibility.Hidden;
            GenericErrorPage.Visibility = Visibility.Hidden;
            SpinnerPage.Visibility = Visibility.Hidden;

            bool useDarkMode = IsDarkModeEnabled();
            AlreadyInstalledBackgroundBorder.Background = (Brush)this.FindResource(useDarkMode ? "DarkBackgroundBrush" : "LightBackgroundBrush");
            AlreadyInstalledHeader.Style = (Style)this.FindResource(useDarkMode ? "WhiteHeaderTextBlockStyle" : "BlackHeaderTextBlockStyle");
            AlreadyInstalledDescription.Style = (Style)this.FindResource(useDarkMode ? "WhiteDescriptionTextBlockStyle" : "BlackDescriptionTextBlockStyle");
            AlreadyInstalledEulaLink.Style = (Style)this.FindResource(useDarkMode ? "WhiteDescriptionTextBlockStyle" : "BlackDescriptionTextBlockStyle");
            AlreadyInstalledPrivacyPolicyLink.Style = (Style)this.FindResource(useDarkMode ? "WhiteDescriptionTextBlockStyle" : "BlackDescriptionTextBlockStyle");
            AlreadyInstalledButtonLaunch.Style = (Style)this.FindResource(useDarkMode ? "CianoButtonStyle" : "LilaButtonStyle");
            AlreadyInstalledImage.Source = new Uri(Path.Combine(m_resourcesDirectory, useDarkMode ? "PageInstalled_Dark.gif" : "PageInstalled.gif"), UriKind.Absolute);
            string descriptionText;

            if (m_isBrokenInstall)
            {
                AlreadyInstalledHeader.Text = Strings.Get(STRING.INSTALLER_HEADER_BROKEN_INSTALL);
                AlreadyInstalledButtonLaunch.Visibility = Visibility.Hidden;
                AlreadyInstalledButton.Style = (Style)this.FindResource(useDarkMode ? "CianoButtonStyle" : "LilaButtonStyle");
                AlreadyInstalledButton.Content = Strings.Get(STRING.INSTALLER_ACTION_REINSTALL_ALREADY_INSTALLED);
                descriptionText = Strings.Get(STRING.INSTALLER_DESCRIPTION_BROKEN_INSTALL);
                AlreadyInstalledDescription.Margin = new Thickness(-100, 8, -100, 0);
                // In the broken variant the close button appears only with the dark theme, and
                // always uses the dark close style.
                AlreadyInstalledButtonClose.Visibility = useDarkMode ? Visibility.Visible : Visibility.Collapsed;
                AlreadyInstalledButtonClose.Style = (Style)this.FindResource("CloseButtonDarkStyle");
                AlreadyInstalledButtonClose.Content = Strings.Get(STRING.INSTALLER_CLOSE_BUTTON);
            }
            else
            {
                AlreadyInstalledHeader.Text = Strings.Get(STRING.INSTALLER_HEADER_ALREADY_INSTALLED);
                AlreadyInstalledButtonLaunch.Visibility = Visibility.Visible;
                AlreadyInstalledButtonLaunch.Content = Strings.Get(STRING.INSTALLER_ACTION_ALREADY_INSTALLED);
                AlreadyInstalledButton.Style = (Style)this.FindResource(useDarkMode ? "LinkButtonCyanStyle" : "LinkButtonStyle");
                AlreadyInstalledButton.Content = Strings.Get(STRING.INSTALLER_BROKEN_INSTALL_LINK);
                descriptionText = Strings.Get(STRING.INSTALLER_DESCRIPTION_ALREADY_INSTALLED);
                AlreadyInstalledDescription.Margin = new Thickness(0, 8, 0, 0);
                AlreadyInstalledButtonClose.Visibility = Visibility.Hidden;
            }

            AlreadyInstalledImage.Play();
            // Clearing first keeps repeated shows of this page from stacking description text.
            AlreadyInstalledDescription.Inlines.Clear();
            AlreadyInstalledDescription.Inlines.Add(new TextBlock { Text = descriptionText, TextWrapping = TextWrapping.Wrap });

            CreateEulaLink(
                ref AlreadyInstalledEulaLink,
                useDarkMode
            );

            CreatePrivacyPolicyLink(ref AlreadyInstalledPrivacyPolicyLink);
        }

        /// <summary>
        /// Token inside localized texts where the agreement hyperlink is placed by
        /// CreateAgreeDescription and CreateInstallationWelcomeDescription.
        /// </summary>
        private const string m_endUserAgreementPlaceholder = "{END_USER_LICENSE_AGREEMENT}";
        private const string m_betaTestAgreementPlaceholder = "{BETA_TEST_AGREEMENT}";
        /// <summary>
        /// Process name without the .exe extension, the form Process.GetProcessesByName expects.
        /// </summary>
        private const string m_firmwareUpdateToolProcessName = "FirmwareUpdateTool";
        private const string CUSTOM_PIPELINE_APP = "";
        private const string CUSTOM_MINIMUM_OS = "";

        private void CreateAgreeDescription(ref TextBlock textBlock, string text)
        {
            textBlock.Inlines.Clear();
            var splittedText = text.Split(
                new string[] { m_endUserAgreementPlaceholder },
                StringSplitOptions.RemoveEmptyEntries
            );

            textBlock.Inlines.Add(new TextBlock { Text = splittedText[0], TextWrapping = TextWrapping.Wrap });

            if (splittedText.Length > 1)
            {
                textBlock.Inlines.Add(GetUserAgreementLink());
                textBlock.Inlines.Add(new TextBlock { Text = splittedText[1], TextWrapping = TextWrapping.Wrap });
            }
        }

        /// <summary>
        /// Same split, but the agreement link always follows the first part, after an optional line
        /// break, and the second part is added only when there is one. A text that ends with the
        /// token gives the text then the link.
        /// </summary>
        private void CreateInstallationWelcomeDescription(ref TextBlock textBlock, string text, bool lineBreak)
        {
            textBlock.Inlines.Clear();
            var splittedText = text.Split(
                new string[] { m_endUserAgreementPlaceholder },
                StringSplitOptions.RemoveEmptyEntries
            );

            textBlock.Inlines.Add(new TextBlock { Text = splittedText[0], TextWrapping = TextWrapping.Wrap });

            if (lineBreak)
            {
                textBlock.Inlines.Add(new LineBreak());
            }

            textBlock.Inlines.Add(GetUserAgreementLink());

            if (splittedText.Length > 1)
            {
                textBlock.Inlines.Add(new TextBlock { Text = splittedText[1], TextWrapping = TextWrapping.Wrap });
            }
        }

        /// <summary>
        /// The privacy link carries the localized offline link string as a relative URI;
        /// Hyperlink_RequestNavigate recognises it by that string and opens the local HTML copy.
        /// </summary>
        private void CreatePrivacyPolicyLink(ref TextBlock textBlock)
        {
            textBlock.Inlines.Clear();
            Hyperlink privacyPolicyLink = new Hyperlink(new Run(Strings.Get(STRING.INSTALLER_END_USER_PRIVACY_POLICY_TEXT)));
            privacyPolicyLink.NavigateUri = new Uri(Strings.Get(STRING.INSTALLER_END_USER_OFFLINE_PRIVACY_POLICY_LINK), UriKind.Relative);
            StylizeLinkText(ref privacyPolicyLink);
            textBlock.Inlines.Add(privacyPolicyLink);
        }

        /// <summary>
        /// Replaces the block's content with only the agreement link, in the alternative colour
        /// when requested.
        /// </summary>
        private void CreateEulaLink(ref TextBlock textBlock, bool useCianoColor)
        {
            textBlock.Inlines.Clear();
            textBlock.Inlines.Add(GetUserAgreementLink(useCianoColor));
        }

        /// <summary>
        /// Built without a UriKind, so the localized link string must be an absolute URI or the Uri
        /// constructor throws; Hyperlink_RequestNavigate matches it by string and opens the offline
        /// copy.
        /// </summary>
        private Hyperlink GetUserAgreementLink(bool useCianoColor = false)
        {
            var userAgreementLink = new Hyperlink(new Run(Strings.Get(STRING.INSTALLER_END_USER_AGREEMENT_TEXT)));
            userAgreementLink.NavigateUri = new Uri(Strings.Get(STRING.INSTALLER_END_USER_AGREEMENT_LINK));
            StylizeLinkText(ref userAgreementLink, useCianoColor);

            return userAgreementLink;
        }

        /// <summary>
        /// Every stylized link sends its navigation to Hyperlink_RequestNavigate; the flag picks
        /// one of two fixed brushes, and underlines are removed.
        /// </summary>
        private void StylizeLinkText(ref Hyperlink link, bool useCianoColor = false)
        {
            link.RequestNavigate += new RequestNavigateEventHandler(Hyperlink_RequestNavigate);
            link.Foreground = useCianoColor
                ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 0, 234, 208))
                : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 129, 78, 250));
            link.FontWeight = FontWeights.Bold;
            link.TextDecorations = null;
        }

        /// <summary>
        /// Themed unsupported-OS page; the only button is labelled with the close text.
        /// </summary>
        private void ShowUnsupportedOSUI()
        {
            Log("ShowUnsupportedOSUI");
            WelcomePage.Visibility = Visibility.Hidden;
            DownloadingPage.Visibility = Visibility.Hidden;
            AlreadyInstalledPage.Visibility = Visibility.Hidden;
            UnsupportedOsPage.Visibility = Visibility.Visible;
            LegacySoftwarePage.Visibility = Visibility.Hidden;
            GenericErrorPage.Visibility = Visibility.Hidden;
            SpinnerPage.Visibility = Visibility.Hidden;

            bool useDarkMode = IsDarkModeEnabled();
            UnsupportedOsBackgroundBorder.Background = (Brush)this.FindResource(useDarkMode ? "DarkBackgroundBrush" : "LightBackgroundBrush");
            UnsupportedOsHeader.Style = (Style)this.FindResource(useDarkMode ? "WhiteHeaderTextBlockStyle" : "BlackHeaderTextBlockStyle");
            UnsupportedOsDescription.Style = (Style)this.FindResource(useDarkMode ? "WhiteDescriptionTextBlockStyle" : "BlackDescriptionTextBlockStyle");
            UnsupportedOsButton.Style = (Style)this.FindResource(useDarkMode ? "CianoButtonStyle" : "LilaButtonStyle");
            UnsupportedOsImage.Source = new Uri(Path.Combine(m_resourcesDirectory, useDarkMode ? "PageUnsupportedOs_Dark.gif" : "PageUnsupportedOs.gif"), UriKind.Absolute);
            UnsupportedOsHeader.Text = Strings.Get(STRING.INSTALLER_HEADER_UNSUPPORTED_OS);
            UnsupportedOsDescription.Text = Strings.Get(STRING.INSTALLER_DESCRIPTION_UNSUPPORTED_OS_WIN);
            UnsupportedOsButton.Content = Strings.Get(STRING.INSTALLER_CLOSE_BUTTON);
            UnsupportedOsImage.Play();
        }

        /// <summary>
        /// Error page for a runtime or helper failure: an empty header, the DLL error text and the
        /// retry button labelled as exit.
        /// </summary>
        private void ShowDllErrorUI()
        {
            Log("ShowDllErrorUI");
            WelcomePage.Visibility = Visibility.Hidden;
            DownloadingPage.Visibility = Visibility.Hidden;
            AlreadyInstalledPage.Visibility = Visibility.Hidden;
            UnsupportedOsPage.Visibility = Visibility.Hidden;
            LegacySoftwarePage.Visibility = Visibility.Hidden;
            SpinnerPage.Visibility = Visibility.Hidden;
            GenericErrorPage.Visibility = Visibility.Visible;
            GenericErrorHeader.Text = "";
            GenericErrorDescription.Inlines.Clear();
            GenericErrorDescription.Text = Strings.Get(STRING.INSTALLER_ERROR_DLL);
            GenericErrorButtonRetry.Content = Strings.Get(STRING.INSTALLER_EXIT_BUTTON);
        }

        /// <summary>
        /// The link is placed by splitting the localized description on the localized link text and
        /// inserting the hyperlink after the first part. If the link text does not occur, the whole
        /// description comes first and the link follows it.
        /// </summary>
        private void ShowLegacyInstalledUI()
        {
            Log("ShowLegacyInstalledUI");
            WelcomePage.Visibility = Visibility.Hidden;
            DownloadingPage.Visibility = Visibility.Hidden;
            AlreadyInstalledPage.Visibility = Visibility.Hidden;
            UnsupportedOsPage.Visibility = Visibility.Hidden;
            LegacySoftwarePage.Visibility = Visibility.Visible;
            GenericErrorPage.Visibility = Visibility.Hidden;
            SpinnerPage.Visibility = Visibility.Hidden;

            bool useDarkMode = IsDarkModeEnabled();
            LegacySoftwareBackgroundBorder.Background = (Brush)this.FindResource(useDarkMode ? "DarkBackgroundBrush" : "LightBackgroundBrush");
            LegacySoftwareHeader.Style = (Style)this.FindResource(useDarkMode ? "WhiteHeaderTextBlockStyle" : "BlackHeaderTextBlockStyle");
            LegacySoftwareDescription.Style = (Style)this.FindResource(useDarkMode ? "WhiteDescriptionTextBlockStyle" : "BlackDescriptionTextBlockStyle");
            LegacySoftwareButtonRetry.Style = (Style)this.FindResource(useDarkMode ? "CianoButtonStyle" : "LilaButtonStyle");
            LegacySoftwareButtonClose.Style = (Style)this.FindResource(useDarkMode ? "LinkButtonCyanStyle" : "LinkButtonStyle");
            LegacySoftwareImage.Source = new Uri(Path.Combine(m_resourcesDirectory, useDarkMode ? "PageLegacyOptions_Dark.gif" : "PageLegacyOptions.gif"), UriKind.Absolute);

            LegacySoftwareHeader.Text = Strings.Get(STRING.INSTALLER_HEADER_INCOMPATIBLE_OPTIONS_VERSION);
            LegacySoftwareButtonRetry.Content = Strings.Get(STRING.INSTALLER_UPDATED_RETRY_BUTTON);
            LegacySoftwareButtonClose.Content = Strings.Get(STRING.INSTALLER_CLOSE_BUTTON);
            LegacySoftwareImage.Play();

            string descriptionText = Strings.Get(STRING.INSTALLER_DESCRIPTION_INCOMPATIBLE_OPTIONS_VERSION);
            var splitText = descriptionText.Split(new string[] { Strings.Get(STRING.INSTALLER_OPTIONS_LINK_TEXT) }, StringSplitOptions.RemoveEmptyEntries);
            var optionsLink = new Hyperlink(new Run(Strings.Get(STRING.INSTALLER_OPTIONS_LINK_TEXT)));
            optionsLink.NavigateUri = new Uri(Strings.Get(STRING.INSTALLER_OPTIONS_LINK_URL));
            StylizeLinkText(ref optionsLink, useDarkMode);
            LegacySoftwareDescription.Inlines.Clear();
            LegacySoftwareDescription.Inlines.Add(new TextBlock { Text = splitText[0] });
            LegacySoftwareDescription.Inlines.Add(optionsLink);
            if (splitText.Length > 1)
            {
                LegacySoftwareDescription.Inlines.Add(new TextBlock { Text = splitText[1] });
            }
        }

        /// <summary>
        /// Reuses the downloading page under the uninstalling header, with the spinner shown, the
        /// progress bar hidden and the current image faded in.
        /// </summary>
        private void ShowUnInstallingUI()
        {
            Log("ShowUnInstallingUI");
            WelcomePage.Visibility = Visibility.Hidden;
            DownloadingPage.Visibility = Visibility.Visible;
            AlreadyInstalledPage.Visibility = Visibility.Hidden;
            UnsupportedOsPage.Visibility = Visibility.Hidden;
            LegacySoftwarePage.Visibility = Visibility.Hidden;
            GenericErrorPage.Visibility = Visibility.Hidden;
            SpinnerPage.Visibility = Visibility.Hidden;

            DownloadingHeader.Text = Strings.Get(STRING.INSTALLER_HEADER_UNINSTALLING);
            DownloadingDescription.Inlines.Clear();
            InstallingSpinner.Visibility = Visibility.Visible;
            ProgressBar.Visibility = Visibility.Hidden;
            m_deviceSlideshowCurrentIndex = 1;
            var fadeInStoryboard = this.FindResource("FadeInStoryboard") as Storyboard;
            if (fadeInStoryboard != null)
            {
                fadeInStoryboard.Begin();
            }
        }

        /// <summary>
        /// Same page before download progress arrives; the current index takes the bucket last
        /// computed by UpdateProgressScreen.
        /// </summary>
        private void ShowDownloadInitializingUI()
        {
            Log("ShowDownloadInitializingUI");
            WelcomePage.Visibility = Visibility.Hidden;
            DownloadingPage.Visibility = Visibility.Visible;
            AlreadyInstalledPage.Visibility = Visibility.Hidden;
            UnsupportedOsPage.Visibility = Visibility.Hidden;
            LegacySoftwarePage.Visibility = Visibility.Hidden;
            GenericErrorPage.Visibility = Visibility.Hidden;
            SpinnerPage.Visibility = Visibility.Hidden;

            DownloadingHeader.Text = Strings.Get(STRING.INSTALLER_HEADER_DOWNLOADING);
            DownloadingDescription.Inlines.Clear();
            InstallingSpinner.Visibility = Visibility.Visible;
            ProgressBar.Visibility = Visibility.Hidden;
            m_deviceSlideshowCurrentIndex = m_deviceSlideshowNextIndex;
            var fadeInStoryboard = this.FindResource("FadeInStoryboard") as Storyboard;
            if (fadeInStoryboard != null)
            {
                fadeInStoryboard.Begin();
            }
        }

        /// <summary>
        /// Shown by Load before local extraction starts: the downloaded header, a spinner and the
        /// last device image. ShowDownloadingPage leaves the error and spinner pages as they were.
        /// </summary>
        private void ShowLoadingUI()
        {
            Log("ShowLoadingUI");
            ShowDownloadingPage(Strings.Get(STRING.INSTALLER_HEADER_DOWNLOADED));
            InstallingSpinner.Visibility = Visibility.Visible;
            ProgressBar.Visibility = Visibility.Hidden;
            DownloadingImage.Visibility = Visibility.Visible;
            DownloadingImage.Source = m_deviceSlideshowArray[_numberOfDeviceImages - 1];
            m_deviceSlideshowCurrentIndex = m_deviceSlideshowNextIndex;
            var fadeInStoryboard = this.FindResource("FadeInStoryboard") as Storyboard;
            if (fadeInStoryboard != null)
            {
                fadeInStoryboard.Begin();
            }
        }

        /// <summary>
        /// Switches the downloading page to the progress bar; UpdateProgressScreen then writes the
        /// percent header and the remaining-size text.
        /// </summary>
        private void ShowDownloadingUI()
        {
            Log("ShowDownloadingUI");
            WelcomePage.Visibility = Visibility.Hidden;
            DownloadingPage.Visibility = Visibility.Visible;
            AlreadyInstalledPage.Visibility = Visibility.Hidden;
            UnsupportedOsPage.Visibility = Visibility.Hidden;
            LegacySoftwarePage.Visibility = Visibility.Hidden;
            GenericErrorPage.Visibility = Visibility.Hidden;
            SpinnerPage.Visibility = Visibility.Hidden;

            DownloadingDescription.Inlines.Clear();
            DownloadingHeader.Text = Strings.Get(STRING.INSTALLER_HEADER_DOWNLOADING);
            DownloadingDescription.Text = Strings.Get(STRING.INSTALLER_DESCRIPTION_DOWNLOADING);
            InstallingSpinner.Visibility = Visibility.Hidden;
            ProgressBar.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Fixed generic error page, used for ERROR_INIT, with exit and send-report labels.
        /// </summary>
        private void ShowGenericErrorUI()
        {
            Log("ShowGenericErrorUI");
            WelcomePage.Visibility = Visibility.Hidden;
            DownloadingPage.Visibility = Visibility.Hidden;
            AlreadyInstalledPage.Visibility = Visibility.Hidden;
            UnsupportedOsPage.Visibility = Visibility.Hidden;
            LegacySoftwarePage.Visibility = Visibility.Hidden;
            SpinnerPage.Visibility = Visibility.Hidden;
            GenericErrorPage.Visibility = Visibility.Visible;
            GenericErrorHeader.Text = "";
            GenericErrorDescription.Inlines.Clear();
            GenericErrorDescription.Text = Strings.Get(STRING.INSTALLER_ERROR_GENERIC);
            GenericErrorButtonRetry.Content = Strings.Get(STRING.INSTALLER_EXIT_BUTTON);
            GenericErrorButtonSendReport.Content = Strings.Get(STRING.INSTALLER_FEEDBACK_BUTTON);
        }

        /// <summary>
        /// canRetry only changes the retry button's label; what a click does is not changed here.
        /// </summary>
        private void ShowGenericErrorUI(string title, string errorMessage, bool canRetry)
        {
            Log("ShowGenericErrorUI", "title:" + title + " - error: " + errorMessage + " - canRetry: " + canRetry);
            WelcomePage.Visibility = Visibility.Hidden;
            DownloadingPage.Visibility = Visibility.Hidden;
            AlreadyInstalledPage.Visibility = Visibility.Hidden;
            UnsupportedOsPage.Visibility = Visibility.Hidden;
            LegacySoftwarePage.Visibility = Visibility.Hidden;
            SpinnerPage.Visibility = Visibility.Hidden;
            GenericErrorPage.Visibility = Visibility.Visible;
            GenericErrorHeader.Text = title;
            GenericErrorDescription.Inlines.Clear();
            GenericErrorDescription.Text = errorMessage;

            if (canRetry)
            {
                GenericErrorButtonRetry.Content = Strings.Get(STRING.INSTALLER_RETRY_BUTTON);
            }
            else
            {
                GenericErrorButtonRetry.Content = Strings.Get(STRING.INSTALLER_EXIT_BUTTON);
            }

            GenericErrorButtonSendReport.Content = Strings.Get(STRING.INSTALLER_FEEDBACK_BUTTON);
        }
        
        /// <summary>
        /// Restart page built on the generic error page: the retry button becomes a restart button
        /// wired to ComputerShutdown_Click, and a close button shuts the app down.
        /// </summary>
        private void ShowRestartErrorUI()
        {
            Log("ShowRestartErrorUI");
            WelcomePage.Visibility = Visibility.Hidden;
            DownloadingPage.Visibility = Visibility.Hidden;
            AlreadyInstalledPage.Visibility = Visibility.Hidden;
            UnsupportedOsPage.Visibility = Visibility.Hidden;
            LegacySoftwarePage.Visibility = Visibility.Hidden;
            SpinnerPage.Visibility = Visibility.Hidden;
            GenericErrorPage.Visibility = Visibility.Visible;
            GenericErrorHeader.Text = Strings.Get(STRING.INSTALLER_RESTART_REQUIRED_TITLE);
            GenericErrorDescription.Inlines.Clear();
            GenericErrorDescription.Text = Strings.Get(STRING.INSTALLER_RESTART_REQUIRED_DESCRIPTION);

            GenericErrorButtonRetry.Content = Strings.Get(STRING.INSTALLER_RESTART_REQUIRED_RESTART);
            GenericErrorButtonRetry.Click += ComputerShutdown_Click;

            GenericErrorButtonClose.Visibility = Visibility.Visible;
            GenericErrorButtonClose.Content = Strings.Get(STRING.INSTALLER_CLOSE_BUTTON);
            GenericErrorButtonClose.Click += GenericErrorButtonClose_Click;
        }
        /// <summary>
        /// Queues an application shutdown directly rather than through Quit, so the window is not
        /// hidden first.
        /// </summary>
        private void GenericErrorButtonClose_Click(object sender, RoutedEventArgs e)
        {
            this.Dispatcher.BeginInvoke((Action)(() =>
            {
                Log("GenericErrorButtonClose_Click", "Shutting down");
                Application.Current.Shutdown();
            }));
        }
        /// <summary>
        /// Restarts the computer at once (-r with a zero-second delay) using shutdown.exe from the
        /// system directory; a missing executable is only logged.
        /// </summary>
        private void ComputerShutdown_Click(object sender, RoutedEventArgs e)
        {
            string shutdownFullPath = Path.Combine(Environment.SystemDirectory, "shutdown.exe");
            if (File.Exists(shutdownFullPath))
            {
                var processInfo = new ProcessStartInfo()
                {
                    FileName = shutdownFullPath,
                    Arguments = "-r -t 0",
                    UseShellExecute = false
                };
                Process.Start(processInfo);
            }
            else
            {
                Log("ComputerShutdown_Click", "shutdown.exe not found", BreadcrumbLevel.Error);
            }
        }

        /// <summary>
        /// Shows the downloading page with the given header and an empty description, hiding the
        /// four content pages.
        /// </summary>
        private void ShowDownloadingPage(string text)
        {
            WelcomePage.Visibility = Visibility.Hidden;
            DownloadingPage.Visibility = Visibility.Visible;
            AlreadyInstalledPage.Visibility = Visibility.Hidden;
            UnsupportedOsPage.Visibility = Visibility.Hidden;
            LegacySoftwarePage.Visibility = Visibility.Hidden;

            DownloadingHeader.Text = text;
            DownloadingDescription.Inlines.Clear();
        }

        /// <summary>
        /// Install shows this through the dispatcher, because Install can run on the LoadLocally
        /// worker or a pipeline callback thread.
        /// </summary>
        private void ShowDownloadedUI()
        {
            Log("ShowDownloadedUI");
            ShowDownloadingPage(Strings.Get(STRING.INSTALLER_HEADER_DOWNLOADED));
            InstallingSpinner.Visibility = Visibility.Visible;
            ProgressBar.Visibility = Visibility.Hidden;
            DownloadingImage.Source = m_deviceSlideshowArray[_numberOfDeviceImages - 1];
        }

        private static BitmapImage LoadBitmapFromResource(string pathInApplication, Assembly assembly = null)
        {
            if (assembly == null)
            {
                assembly = Assembly.GetCallingAssembly();
            }
            
            if (pathInApplication[0] == '/')
            {
                pathInApplication = pathInApplication.Substring(1);
            }
            
            return new BitmapImage(new Uri(@"pack://application:,,,/" + assembly.GetName().Name + ";component/" + pathInApplication, UriKind.Absolute));
        }

        /// <summary>
        /// Sets the bar colour for the bucket on every call but fades the image only when the
        /// bucket changes; FadeOutStoryboard_Completed then loads the image for the new index and
        /// fades it back in.
        /// </summary>
        private void UpdateProgressImage(int imageIndex)
        {
            ProgressBar.Background = new System.Windows.Media.SolidColorBrush(m_progressBarColors[imageIndex]);

            if (m_deviceSlideshowCurrentIndex != imageIndex)
            {
                m_deviceSlideshowCurrentIndex = imageIndex;
                var fadeOutStoryboard = this.FindResource("FadeOutStoryboard") as Storyboard;
                if (fadeOutStoryboard != null)
                {
                    fadeOutStoryboard.Begin();
                }
            }
        }

        /// <summary>
        /// Download progress only shows when the total is above 1 and only moves forward: a percent
        /// not above the bar's current value changes nothing, so late or repeated callbacks cannot
        /// move it back. The percent picks one of five 20-point buckets for image and colour.
        /// Example: 47.2 percent, 30 of 100 MB at rate 1500 gives bucket 2, header "... - 48%" and
        /// "70 MB" plus the remaining text and "1.50 MB/s".
        /// </summary>
        private void UpdateProgressScreen(Pipeline.ProgressType progress_type, float percent, float rate, float downloaded, float total_to_download)
        {
            Log("UpdateProgressScreen", "type: " + progress_type.ToString()+ " - percent: " + percent.ToString()+ " - rate: " + rate.ToString()+ " - downloaded:" + downloaded.ToString()+ " - total:" + total_to_download.ToString());
            if (progress_type == Pipeline.ProgressType.DOWNLOAD)
            {
                if (total_to_download > 1f)
                {
                    if (percent >= 80)
                    {
                        m_deviceSlideshowNextIndex = 4;
                    }
                    else if (percent >= 60)
                    {
                        m_deviceSlideshowNextIndex = 3;
                    }
                    else if (percent >= 40)
                    {
                        m_deviceSlideshowNextIndex = 2;
                    }
                    else if (percent >= 20)
                    {
                        m_deviceSlideshowNextIndex = 1;
                    }
                    else
                    {
                        m_deviceSlideshowNextIndex = 0;
                    }

                    if (percent > ProgressBar.Value)
                    {
                        ProgressBar.Value = percent;
                        UpdateProgressImage(m_deviceSlideshowNextIndex);
                        // Ceiling rounds the shown percent up and "00.##" pads it to two digits,
                        // so 3.1 shows as 04 and 100 as 100.
                        DownloadingHeader.Text = Strings.Get(STRING.INSTALLER_HEADER_DOWNLOADING) + " - " + Math.Ceiling(percent).ToString("00.##") + "%";
                        DownloadingDescription.Text = Strings.Get(STRING.INSTALLER_DESCRIPTION_DOWNLOADING);
                        var remainingMB = total_to_download - downloaded;
                        // Under 10 MB the remainder keeps two decimals, so 7.5 shows as 7.50;
                        // otherwise it is rounded to whole megabytes, so 70.4 shows as 70.
                        var remainingString = (remainingMB < 10 ? remainingMB.ToString("0.00") : remainingMB.ToString("0")) + " MB " + Strings.Get(STRING.INSTALLER_TRANSFER_REMAINING) + "   -   ";
                        string rateString = "";

                        // Rates above 1000 are divided by 1000 and shown as MB/s with two
                        // decimals, so 1500 becomes 1.50 MB/s; 1000 itself still shows as 1000
                        // KB/s.
                        if (rate > 1000)
                        {
                            rateString = (rate / 1000f).ToString("0.00") + " MB/s";
                        }
                        else
                        {
                            rateString = rate.ToString("0") + " KB/s";
                        }

                        DownloadingDescription.Text = remainingString + rateString;
                    }
                }
            }
            else if (progress_type == Pipeline.ProgressType.UNCOMPRESS)
            {
                // The bar is only set for 0 < percent <= 100; the header is rewritten for any
                // value.
                if (percent > 0 && percent <= 100)
                {
                    ProgressBar.Value = percent;
                    UpdateProgressImage(_numberOfDeviceImages - 1);
                }

                DownloadingHeader.Text = Strings.Get(STRING.INSTALLER_HEADER_UNCOMPRESSING) + " - " + Math.Ceiling(percent).ToString("00.##") + "%";
                DownloadingDescription.Text = "";
            }
        }

        /// <summary>
        /// Starts true and is only cleared by an actions-ring Yes in FormatAdminCommandLineParams;
        /// CreateExcludedDepotsList reads it.
        /// </summary>
        private bool m_exclude_lps_depot = true;
        public string m_error_message = "";
        // Signals (missing core binaries / state files) that made
        // us treat the current install as broken. Populated by DetectBrokenInstall() when the window is loaded.
        private List<string> m_brokenInstallSignals = new List<string>();
        /// <summary>
        /// Ticks counted by UninstallTimer_Tick since the uninstall started; reset to 0 whenever
        /// the poll ends.
        /// </summary>
        private int m_uninstallRetryCount = 0;

        /// <summary>
        /// List handed to load_locally: one depot name with a trailing comma while exclusion is on,
        /// otherwise string.Empty.
        /// </summary>
        private string CreateExcludedDepotsList()
        {
            string excludedDepots = string.Empty;
            if (m_exclude_lps_depot)
            {
                excludedDepots = "garlanix_plugin_service,";
            }
            return excludedDepots;
        }

        /// <summary>
        /// Worker-thread body started by Load. Under m_lock it kills a running frontend, destroys a
        /// pipeline left by a download error, prepares the updater folder without recreation,
        /// creates the pipeline, extracts the depots found next to this executable, marks
        /// DOWNLOADED and installs. Install runs while the lock is still held, so the lock is
        /// released only after the updater launch returns and Quit is queued.
        /// </summary>
        private void LoadLocally()
        {
            Log("LoadLocally");
            lock (m_lock)
            {
                Log("LoadLocally", "Shutting down the frontend process if it is still running");
                string programFilesPath = ProgramFilesPath();
                string[] processFullPaths = { System.IO.Path.Combine(programFilesPath, "logioptionsplus.exe") };
                KillAllProcessesByExePath(processFullPaths);
                if (m_state == State.ERROR_DOWNLOAD)
                {
                    // If we have an error, need to destroy and start the pipeline again
                    m_installerExternalHelper.destroy();
                }
                Log("LoadLocally", "Creating the pipeline object");
                m_installerExternalHelper.prepare_updater_folder(false);
                m_installerExternalHelper.create(CUSTOM_PIPELINE_APP, CUSTOM_MINIMUM_OS);
                // Set immediately after create, before extraction, so Cleanup destroys this
                // pipeline later.
                m_pipelineCreated = true;

                Log("LoadLocally", "Extracting local depots...");
                string executablePath = Assembly.GetExecutingAssembly().Location;
                string excludeList = CreateExcludedDepotsList();
                m_installerExternalHelper.load_locally(System.IO.Path.GetDirectoryName(executablePath), m_skipKeysSync, excludeList);

                m_state = State.DOWNLOADED;

                Log("LoadLocally", "Depots loaded, let's install it");
                Install(App.silent);
            }
        }

        /// <summary>
        /// Entry point for both silent and interactive installs. The test hooks run first, the
        /// loading page is shown only when not silent, and the work moves to a new thread so the UI
        /// stays responsive; Load returns at once and that thread ends in Install and Quit. A
        /// second call while a thread is still running makes its LoadLocally wait on m_lock.
        /// </summary>
        private void Load()
        {
            Log("Load");
            // Force a failure for testing crash reporting
            if (TrySimulateTestCrash())
            {
                return;
            }

            if (!App.silent)
            {
                ShowLoadingUI();
            }

            Thread t = new Thread(new ThreadStart(LoadLocally));
            t.Start();
        }

        /// <summary>
        /// Online path: under m_lock it rebuilds the pipeline after a download error, creates it,
        /// registers a callback and asks the helper to check for updates, moving to DOWNLOADING
        /// when the check starts. All progress then arrives through the callback, which may run on
        /// other threads, so its UI changes are posted to the dispatcher and its state changes take
        /// m_lock.
        /// </summary>
        private void Download()
        {
            Log("Download");
            lock (m_lock)
            {
                if (m_state == State.ERROR_DOWNLOAD)
                {
                    // If we have an error, need to destroy and start the pipeline again
                    Log("Download", "Destroying shared dll's pipeline");
                    m_installerExternalHelper.destroy();
                }

                // Initialize the Garlanix Installer
                Log("Download", "Creating shared dll's pipeline");
                m_installerExternalHelper.prepare_updater_folder(false);
                m_installerExternalHelper.create(CUSTOM_PIPELINE_APP, CUSTOM_MINIMUM_OS);
                m_pipelineCreated = true;

                // Once an error state is set the callback ignores every later event, so late
                // events after a failure do not change the page.
                m_callback = (int state, int error_code, int progress_type, float percent, float rate, float downloaded, float total_to_download, uint retry_countdown) =>
                {
                    Log("Download", "state: " + state.ToString() + " / code: " + error_code.ToString());
                    // No need to update the UI if something was wrong with the Options plus installation
                    if (m_state == State.ERROR || m_state == State.ERROR_DOWNLOAD)
                        return;

                    // Actions to take when a new state is arrive, take into account arrivals in different threads
                    switch (state)
                    {
                        case (int) Pipeline.States.STATE_DOWNLOAD_AVAILABLE:
                            if (App.silent)
                            {
                                Log("Download", "Installer: Update available. Downloading new update silently");
                            }
                            else
                            {
                                Log("Download", "Installer: Update available. Downloading new update");
                                this.Dispatcher.BeginInvoke((Action)(() =>
                                {
                                    ShowDownloadingUI();
                                }));
                            }
                            Log("Download", "Installer: Downloading new update");
                            // Downloading runs on its own thread so the callback returns before
                            // the download starts.
                            Thread t = new Thread(new ThreadStart(m_installerExternalHelper.download_updates));
                            t.Start();
                            break;
                        case (int) Pipeline.States.STATE_INSTALL_AVAILABLE:
                        case (int) Pipeline.States.STATE_PARTIALLY_INSTALLED:
                            if (App.silent)
                            {
                                Log("Download", "Installer: Update available. Unpacking silently");
                            }
                            else
                            {
                                Dispatcher.BeginInvoke((Action)(() =>
                                {
                                    UpdateDownloadingProgress((Pipeline.ProgressType)progress_type, error_code, percent, rate, downloaded, total_to_download, retry_countdown);
                                }));
                            }

                            Log("Download", string.Format("Installer: Downloaded " + percent.ToString("0.00") + "% | errorcode:" + error_code.ToString() + " retrycount:" + retry_countdown.ToString()));
                            break;
                        case (int) Pipeline.States.STATE_INSTALL_READY:
                            Log("Download", "Update downloaded, let's install it");
                            bool installReady = false;
                            // The test-and-set under the lock lets only the first ready or
                            // no-update event install; a duplicate only logs. Install itself runs
                            // outside the lock.
                            lock (m_lock)
                            {
                                if (m_state != State.DOWNLOADED)
                                {
                                    m_state = State.DOWNLOADED;
                                    installReady = true;
                                }
                                else
                                {
                                    Log("Download", "Already downloaded");
                                }
                            }
                            if (installReady)
                            {
                                Install(App.silent);
                            }
                            break;
                        case (int) Pipeline.States.STATE_NO_UPDATES:
                            Log("Download", "No updates available");
                            bool noUpdates = false;
                            lock (m_lock)
                            {
                                if (m_state != State.DOWNLOADED)
                                {
                                    m_state = State.DOWNLOADED;
                                    noUpdates = true;
                                }
                                else
                                {
                                    Log("Download", "Already downloaded");
                                }
                            }
                            // With nothing to download, a silent run quits with exit code 183, and
                            // an interactive run still calls Install to launch the updater.
                            if (noUpdates)
                            {
                                // State machine unblock hack
                                if (App.silent)
                                {
                                    this.Dispatcher.BeginInvoke((Action)(() =>
                                    {
                                        App.exitCode = 183;
                                        Quit();
                                    }));
                                }
                                else
                                {
                                    Install(false);
                                }
                            }
                            break;
                        case (int) Pipeline.States.STATE_DOWNLOAD_AND_INSTALL_ERROR:
                            Log("Download", "Installer: Download error with code: " + error_code.ToString(), BreadcrumbLevel.Error);
                            Sentry.CaptureMessage("Pipeline callback: update error. Error code: " + error_code.ToString(), SentryLevel.Error);
                            // The page change is queued while the state is set right away below,
                            // so callbacks arriving before the page changes are already ignored;
                            // silent runs quit with exit code 1287.
                            this.Dispatcher.BeginInvoke((Action)(() =>
                            {
                                if (App.silent)
                                {
                                    App.exitCode = 1287;
                                    Quit();
                                }
                                else
                                {
                                    ShowGenericError(error_code);
                                }
                            }));

                            lock (m_lock)
                            {
                                m_state = State.ERROR_DOWNLOAD;
                            }
                            break;
                        case (int)Pipeline.States.STATE_OS_UNSUPPORTED:
                            Log("MainWindow", "Detected OS version is not supported!", BreadcrumbLevel.Warning);
                            Sentry.CaptureMessage("Unsupported OS error.", SentryLevel.Error);
                            // This is not really an error.
                            // UI only widget appears
                            this.Dispatcher.BeginInvoke((Action)(() =>
                            {
                                // Same pattern for an unsupported OS: the queued action quits
                                // silent runs with exit code 1150 or shows the page, and the state
                                // is set under the lock straight after.
                                if (App.silent)
                                {
                                    App.exitCode = 1150;
                                    Quit();
                                }
                                else
                                {
                                    ShowUnsupportedOSUI();
                                }
                            }));

                            lock (m_lock)
                            {
                                m_state = State.UNSUPPORTED_OS;
                            }
                            break;
                        default:
                            Log("MainWindow", "Unknown state from pipeline is arrived!", BreadcrumbLevel.Warning);
                            // Do nothing
                            break;
                    }
                };
                m_installerExternalHelper.set_native_callback(m_callback);

                Log("Download", "Checking pipeline for updates");
                if (m_installerExternalHelper.check_for_updates())
                {
                    // Disable check until download is finnished
                    m_state = State.DOWNLOADING;
                }
            }
        }

        /// <summary>
        /// A non-zero error code replaces the description with the mapped error text and, when a
        /// retry is pending, the localized countdown text with %d replaced by the countdown value;
        /// progress numbers are ignored then. Example: code 7 with countdown 3 gives the network
        /// message followed by the retry text containing 3.
        /// </summary>
        private void UpdateDownloadingProgress(Pipeline.ProgressType progress_type, int error_code, float percent, float rate, float downloaded, float total_to_download, uint retry_countdown)
        {
            if (error_code != 0)
            {
                string messageText = GetErrorMessageText(error_code);
                if (retry_countdown > 0)
                {
                    string retryText = Strings.Get(STRING.INSTALLER_RETRY_COUNTDOWN);
                    retryText = retryText.Replace("%d", System.Convert.ToString(retry_countdown));
                    messageText += " " + retryText;
                }
                DownloadingDescription.Text = messageText;
                return;
            }

            UpdateProgressScreen(progress_type, percent, rate, downloaded, total_to_download);
        }

        /// <summary>
        /// Pipeline errors always get the generic header, the mapped message and a retry label.
        /// </summary>
        private void ShowGenericError(int errorCode)
        {
            Log("ShowGenericError",errorCode.ToString());
            ShowGenericErrorUI(Strings.Get(STRING.INSTALLER_ERROR_HEADER_GENERIC), GetErrorMessageText(errorCode), true);
        }

        /// <summary>
        /// Groups pipeline error codes into four messages: 2, 8, 9 and 600 to 602 give the
        /// initialise text, 1, 3, 6 and 7 the network text, 5 the write text, and every other code,
        /// 0 and 4 included, the generic text.
        /// </summary>
        private string GetErrorMessageText(int error_code)
        {
            string messageText;
            switch (error_code)
            {
                case 2:
                case 8:
                case 9:
                case 600:
                case 601:
                case 602:
                    messageText = Strings.Get(STRING.INSTALLER_ERROR_INITIALIZE);
                    break;
                case 1:
                case 3:
                case 6:
                case 7:
                    messageText = Strings.Get(STRING.INSTALLER_ERROR_NETWORK);
                    break;
                case 5:
                    messageText = Strings.Get(STRING.INSTALLER_ERROR_WRITE);
                    break;
                default:
                    messageText = Strings.Get(STRING.INSTALLER_ERROR_GENERIC);
                    break;
            }
            Log("GetErrorMessageText", messageText);
            return messageText;
        }

        /// <summary>
        /// Arguments Install passes to the updater: the last --install-event= token if any, then
        /// --refresh, then the formatted admin switches. Starts null until the constructor appends
        /// to it.
        /// </summary>
        private string m_installerArgument = null;
        /// <summary>
        /// The --uninstall-event= token as given, appended to the updater arguments only for admin
        /// uninstall runs.
        /// </summary>
        private string m_uninstalArgument;

        /// <summary>
        /// Last step of every install path, reached from the UI thread, the LoadLocally worker or a
        /// pipeline callback thread, so its only UI work is posted and silent only suppresses that
        /// page. A running firmware tool blocks the launch and sets exit code 1287; otherwise exit
        /// code 0 is set only when the launch reports success, with a fatal message otherwise. It
        /// ends in Quit whether or not the updater started.
        /// </summary>
        private void Install(bool silent)
        {
            Log("Install - arguments: ", m_installerArgument);
            if (!silent)
            {
                this.Dispatcher.BeginInvoke((Action)(() =>
                {
                    ShowDownloadedUI();
                }));
            }

            if (FirmwareUpdateInProgress())
            {
                Log("Install", "Device firmware update is in progress (DFU tool is running). Failing installation, and shutting down.");
                App.exitCode = 1287;
            }
            else
            {
                Log("Install", "Update installing with args:" + m_installerArgument);
                if (m_installerExternalHelper.launch_updater_install_with_argument(m_installerArgument))
                {
                    App.exitCode = 0;
                }
                else
                {
                    Sentry.CaptureMessage("Failed to launch downloaded or unpacked updater!", SentryLevel.Fatal);
                }
            }

            Log("Install", "Clean-up and shut down");
            Quit();
        }

        /// <summary>
        /// Launches the updater like Install but keeps the installer running; INSTALLED is set
        /// later on the dispatcher under m_lock, after which NextStateAction quits. There is no
        /// firmware check and no failure report here.
        /// </summary>
        private void InstallWithoutShuttingDown()
        {
            Log("InstallWithoutShuttingDown",m_installerArgument);
            this.Dispatcher.BeginInvoke((Action)(() =>
            {
                Log("InstallWithoutShuttingDown", "Update installing with args:" + m_installerArgument);
                lock (m_lock)
                {
                    m_state = State.INSTALLED;
                }
            }));

            if (m_installerExternalHelper.launch_updater_install_with_argument(m_installerArgument))
            {
                App.exitCode = 0;
            }
        }

        /// <summary>
        /// Never shuts down directly: the work is posted to the dispatcher, so it can be called
        /// from worker and callback threads and the caller continues to its own return. Silent runs
        /// clean up the pipeline and loggers first; interactive runs only hide the window before
        /// shutdown.
        /// </summary>
        private void Quit()
        {
            Log("Quit");
            this.Dispatcher.BeginInvoke((Action)(() =>
            {
                Log("Quit", "Shutting down");
                if (App.silent)
                {
                    Cleanup();
                } else {
                    Hide();
                }
                Application.Current.Shutdown();
            }));
        }

        /// <summary>
        /// Second half of an image change: once the fade-out ends, the image for
        /// m_deviceSlideshowCurrentIndex is set and faded in. The index is read when the fade ends,
        /// so several bucket changes during one fade show only the last.
        /// </summary>
        private void FadeOutStoryboard_Completed(object sender, EventArgs e)
        {
            Log("FadeOutStoryboard_Completed", "Current index: " + m_deviceSlideshowCurrentIndex);
            DownloadingImage.Source = m_deviceSlideshowArray[m_deviceSlideshowCurrentIndex];
            var fadeInStoryboard = this.FindResource("FadeInStoryboard") as Storyboard;
            if (fadeInStoryboard != null)
            {
                fadeInStoryboard.Begin();
            }
        }

        /// <summary>
        /// These MediaEnded handlers loop each animation from the one-second mark rather than from
        /// the start, so the first second plays only once.
        /// </summary>
        private void AlreadyInstalledImage_MediaEnded(object sender, RoutedEventArgs e)
        {
            AlreadyInstalledImage.Position = new TimeSpan(0, 0, 1);
            AlreadyInstalledImage.Play();
        }

        private void LegacySoftwareImage_MediaEnded(object sender, RoutedEventArgs e)
        {
            LegacySoftwareImage.Position = new TimeSpan(0, 0, 1);
            LegacySoftwareImage.Play();
        }

        private void GenericError_MediaEnded(object sender, RoutedEventArgs e)
        {
            GenericErrorImage.Position = new TimeSpan(0, 0, 1);
            GenericErrorImage.Play();
        }

        private void UnsupportedOsImage_MediaEnded(object sender, RoutedEventArgs e)
        {
            UnsupportedOsImage.Position = new TimeSpan(0, 0, 1);
            UnsupportedOsImage.Play();
        }

        /// <summary>
        /// Polls every 5 seconds after the updater was launched for uninstall. The uninstall counts
        /// as finished when the updater is gone from Program Files, the uninstall entry is gone and
        /// no updater process runs from the uninstall temp folder; then the temp folder is removed
        /// and NextStateAction reloads.
        /// </summary>
        private void UninstallTimer_Tick(Object sender, EventArgs e)
        {
            m_uninstallRetryCount++;
            string updaterPath = Path.Combine(m_uninstall_temp_path, "logioptionsplus_updater.exe");

            var isUpdaterRunning =
                Process.GetProcessesByName(Path.GetFileNameWithoutExtension("logioptionsplus_updater.exe"))
                    .Any(p =>
                    {
                        try
                        {
                            // A process whose module path cannot be read throws Win32Exception and
                            // counts as not running from the temp folder.
                            return p.MainModule.FileName.Equals(updaterPath, StringComparison.OrdinalIgnoreCase);
                        }
                        catch (Win32Exception error)
                        {
                            Log("UninstallTimer_Tick", error.Message);
                            return false;
                        }
                    }
                );

            if (!DoesUpdaterExists() && !AlreadyInstalled() && !isUpdaterRunning)
            {
                m_uninstallRetryCount = 0;
                m_uninstallTimer.Stop();
                CleanUninstallTempDirectory();
                NextStateAction();
            }
            else if (m_uninstallRetryCount > 24) // 2 minutes timeout (24 x 5 second tick)
            {
                // On the 25th tick, about 125 seconds in, it stops waiting, forces Clean with
                // ProgramData preparation and reloads anyway.
                m_uninstallRetryCount = 0;
                m_uninstallTimer.Stop(); 
                Clean(recreateProgramData: true);
                CleanUninstallTempDirectory();
                NextStateAction();
            }
        }

        /// <summary>
        /// Launches the installed updater with --uninstall and --shadow, adding --full unless
        /// settings are kept, and returns whether the process was started, not whether the
        /// uninstall finished. It first refreshes m_uninstall_temp_path from the helper, which
        /// UninstallTimer_Tick and CleanUninstallTempDirectory use afterwards. Called from the UI
        /// thread, Dispatcher.Invoke runs the delegate directly.
        /// </summary>
        private bool UnInstall(bool preserveSettings = false)
        {
            bool success;
            Log("UnInstall", preserveSettings ? "preserve settings" : "full");
            m_uninstall_temp_path = m_installerExternalHelper.get_uninstall_temp_folder();

            if (DoesUpdaterExists())
            {
                success = false;
                // The launch runs on the dispatcher before success is checked below.
                this.Dispatcher.Invoke((Action)(() =>
                {
                    try
                    {
                        string fullUpdaterExePath = FullUpdaterExePath();
                        if (!File.Exists(fullUpdaterExePath))
                        {
                            Log("UnInstall", "Updater executable not found: " + fullUpdaterExePath, BreadcrumbLevel.Error);
                            return;
                        }
                        var startInfo = new ProcessStartInfo
                        {
                            FileName = fullUpdaterExePath,
                            Arguments = preserveSettings ? "--uninstall --shadow" : "--uninstall --full --shadow",
                            UseShellExecute = false
                        };

                        // The temp path is passed only when its parent directory already exists.
                        // The updater is never pointed at a location whose parent is missing. It
                        // is quoted, because the user's temp folder may hold a space.
                        if (!string.IsNullOrEmpty(m_uninstall_temp_path) && System.IO.Directory.Exists(System.IO.Path.GetDirectoryName(m_uninstall_temp_path)))
                        {
                            startInfo.Arguments += " --temp-path=\"" + m_uninstall_temp_path + "\"";
                        }
                        if (m_isUninstall && m_adminInstall)
                        {
                            // Example for an admin uninstall: "--uninstall --full --shadow
                            // --temp-path=\"...\" --uninstall-event=... --admin".
                            startInfo.Arguments += " " + m_uninstalArgument + " --admin";
                        }
                        Log("UnInstall", startInfo.Arguments);
                        Process.Start(startInfo);
                        success = true;
                    }
                    catch (Exception e)
                    {
                        Log("UnInstall", "Unable to start updater process: " + e.Message);
                    }
                }));

                if (!success)
                {
                    return false;
                }
            }
            else
            {
                Log("UnInstall", "Updater not found");
                return false;
            }

            Log("UnInstall", "Finish");
            return true;
        }

        /// <summary>
        /// Folder returned by Core.CreateResourcesRootDirectory; every unpacked file and absolute
        /// image URI is built from it.
        /// </summary>
        private string m_resourcesDirectory;
        private string m_logging_path;
        /// <summary>
        /// Folder reported by get_uninstall_temp_folder during UnInstall; null until the first
        /// uninstall.
        /// </summary>
        private string m_uninstall_temp_path;
        /// <summary>
        /// Static, so the semaphore handle stays referenced for the life of the process; unique
        /// records whether this process created it.
        /// </summary>
        private static bool unique;
        private static Semaphore semaphore;
        /// <summary>
        /// Region from the welcome page, upper-cased, passed to the send-logs dialog; null when
        /// never resolved.
        /// </summary>
        private string m_userRegion;

        /// <summary>
        /// Closing the window always runs Cleanup, whatever state the installer is in.
        /// </summary>
        private void Window_Closed(object sender, EventArgs e)
        {
            Log("Window_Closed", "MainWindow was closed!");
            Cleanup();
        }

        /// <summary>
        /// Opens the send-logs dialog with the attachment list and region; after a confirmed send
        /// the button stays disabled and a confirmation dialog appears.
        /// </summary>
        private void GenericErrorButtonSendReport_Click(object sender, RoutedEventArgs e)
        {
            SendLogsDialogView sendLogsDialog = new SendLogsDialogView(Sentry.GetAttachmentsList(), m_userRegion);
            sendLogsDialog.Owner = this;
            if (sendLogsDialog.ShowDialog() == true)
            {
                GenericErrorButtonSendReport.IsEnabled = false;
                GarlanixMessageBoxDialog.Show(   Strings.Get(STRING.INSTALLER_FEEDBACK_WINDOW_MODAL_SENT_HEADER),
                                        Strings.Get(STRING.INSTALLER_FEEDBACK_WINDOW_MODAL_SENT_MESSAGE),
                                        Strings.Get(STRING.INSTALLER_FEEDBACK_WINDOW_MODAL_SENT_BUTTON_DONE));
            }
        }

        /// <summary>
        /// Mirrors the checkbox onto the install button; an indeterminate box counts as unchecked.
        /// </summary>
        private void AgreeEULA_Click(object sender, RoutedEventArgs e)
        {
            Button.IsEnabled = AgreeEULA.IsChecked.GetValueOrDefault();
        }
    }
}
