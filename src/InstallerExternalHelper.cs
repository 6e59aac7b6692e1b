/*
 * Loads the native installer library from a given full path, starts it with the crash-reporting
 * settings, and then forwards the setup's calls to it through a private table of P/Invoke
 * declarations. The constructor must finish before any other member is used, because the imports
 * name the library only by file name and rely on the module it loaded. Strings that the library
 * returns as pointers are read as UTF-16. Progress and state reach the setup through the callback
 * delegate, whose values follow Pipeline.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace logioptionsplus_setup
{
    // The setup's wrapper of the native installer library. Each member calls the library's export
    // of the same name.
    public class InstallerExternalHelper
    {
        /// <summary>
        /// Must match the file name in the path given to the constructor; otherwise the first
        /// import call searches for a library by this name instead.
        /// </summary>
        private const string Library = "garlanix_installer_shared_optionsplus.dll";

        /// <summary>
        /// Parameters arrive in this order; state and progress_type carry Pipeline.States and
        /// Pipeline.ProgressType values. The marshaled function pointer stays valid only while this
        /// delegate is reachable, so the instance passed to set_native_callback must stay
        /// referenced as long as the library may call it.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void NativeCallback(int state, int error_code, int progress_type, float percent, float rate, float downloaded, float total_to_download, uint retry_countdown);

        public InstallerExternalHelper(string libraryPath, bool crashReporting, string crashHandlerPath)
        {
            // Checked first so a missing file gives a FileNotFoundException carrying the path,
            // which callers tell apart from a library that exists but fails to load.
            if (!File.Exists(libraryPath))
            {
                throw new FileNotFoundException("The installer library is missing", libraryPath);
            }
            // Loaded from its full path first, the module is the one that the DllImports below
            // bind to by its file name.
            if (LoadLibrary(libraryPath) == IntPtr.Zero)
            {
                // SetLastError = true on LoadLibrary keeps its Win32 error, which is turned into
                // an HRESULT and thrown as the matching managed exception.
                Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());
            }
            // The first export called, with the caller's crash-reporting flag and handler path.
            Native.initialize(crashReporting, crashHandlerPath);
        }

        /// <summary>
        /// CharSet.Unicode selects LoadLibraryW, so paths with non-ASCII characters pass intact;
        /// kernel32 itself is taken only from System32.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        private static extern IntPtr LoadLibrary(string lpFileName);

        public void set_native_callback(NativeCallback callback) { Native.set_native_callback(callback); }
        /// <summary>
        /// bool results and arguments use the default P/Invoke marshaling of a four-byte BOOL,
        /// where any nonzero value reads as true.
        /// </summary>
        public bool check_for_updates() { return Native.check_for_updates(); }
        public void download_updates() { Native.download_updates(); }
        public bool prepare_updater_folder(bool recreate) { return Native.prepare_updater_folder(recreate); }
        public void create(string app, string minimumOs) { Native.create(app, minimumOs); }
        public void destroy() { Native.destroy(); }
        public void cleanup() { Native.cleanup(); }
        /// <summary>
        /// The returned pointer is copied as a null-terminated UTF-16 string, and a null pointer
        /// gives null; the other string getters work the same way, so callers must allow for null.
        /// </summary>
        public string initialize_logger(string loggingPath) { return Marshal.PtrToStringUni(Native.initialize_logger(loggingPath)); }
        public bool check_os_support(string minimumOs) { return Native.check_os_support(minimumOs); }
        public bool is_local_depository_installed(string directory) { return Native.is_local_depository_installed(directory); }
        public bool is_local_depository_version_higher(string directory) { return Native.is_local_depository_version_higher(directory); }
        public void report_reinstall_event(string signals) { Native.report_reinstall_event(signals); }
        public string get_geographic_location() { return Marshal.PtrToStringUni(Native.get_geographic_location()); }
        public void load_locally(string directory, bool skipKeysSync, string excludedDepots) { Native.load_locally(directory, skipKeysSync, excludedDepots); }
        public bool launch_updater_install_with_argument(string argument) { return Native.launch_updater_install_with_argument(argument); }
        public string get_uninstall_temp_folder() { return Marshal.PtrToStringUni(Native.get_uninstall_temp_folder()); }
        // Hands a fatal error to the native crash handler.
        public void report_fatal_error(string message) { Native.report_fatal_error(message); }

        /// <summary>
        /// Private, so the setup reaches the exports only through the wrapper. Every declaration
        /// uses Cdecl; those taking strings use CharSet.Unicode and pass UTF-16, and the rest
        /// declare no CharSet.
        /// </summary>
        private static class Native
        {
            [DllImport(Library, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
            internal static extern void initialize(bool crashReporting, string crashHandlerPath);
            /// <summary>
            /// The delegate is passed as a Cdecl function pointer, as its UnmanagedFunctionPointer
            /// attribute declares.
            /// </summary>
            [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
            internal static extern void set_native_callback(NativeCallback callback);
            [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
            internal static extern bool check_for_updates();
            [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
            internal static extern void download_updates();
            [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
            internal static extern bool prepare_updater_folder(bool recreate);
            [DllImport(Library, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
            internal static extern void create(string app, string minimumOs);
            [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
            internal static extern void destroy();
            [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
            internal static extern void cleanup();
            [DllImport(Library, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
            internal static extern IntPtr initialize_logger(string loggingPath);
            [DllImport(Library, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
            internal static extern bool check_os_support(string minimumOs);
            [DllImport(Library, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
            internal static extern bool is_local_depository_installed(string directory);
            [DllImport(Library, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
            internal static extern bool is_local_depository_version_higher(string directory);
            [DllImport(Library, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
            internal static extern void report_reinstall_event(string signals);
            [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
            internal static extern IntPtr get_geographic_location();
            [DllImport(Library, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
            internal static extern void load_locally(string directory, bool skipKeysSync, string excludedDepots);
            [DllImport(Library, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
            internal static extern bool launch_updater_install_with_argument(string argument);
            [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
            internal static extern IntPtr get_uninstall_temp_folder();
            [DllImport(Library, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
            internal static extern void report_fatal_error(string message);
        }
    }
}
