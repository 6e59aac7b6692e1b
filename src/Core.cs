/*
 * Writes timestamped trace lines and can send them to an installer.log file, makes a new temp
 * folder per call, and copies embedded resources into it. It can also reopen a copied resource
 * locked and hash-checked against the embedded one, and run a package's repair.
 * OpenVerifiedPayload and RepairRuntime only find what UnpackResource first wrote into the folder
 * that CreateResourcesRootDirectory returned. The listener list is shared state guarded by a lock
 * on itself.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace Garlanix.Util
{
    // Logging, window and payload helpers of the setup. It holds no WPF types, so it also loads
    // where WPF does not run.
    public static class Core
    {
        /// <summary>
        /// Holds only the listeners added here, so StopWriterTraceListeners removes these and
        /// leaves any other Trace listeners in place.
        /// </summary>
        private static readonly List<TraceListener> m_writerTraceListeners = new List<TraceListener>();

        public static void Log(string category, string function, string message)
        {
            // Uses local time with milliseconds, so Log("Core", "UnpackResource", "x") writes
            // "<time> [Core] UnpackResource: x" to every Trace listener.
            Trace.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " [" + category + "] " + function + ": " + message);
        }

        public static void AddWriterTraceListenerToFile(string directory)
        {
            Directory.CreateDirectory(directory);
            var listener = new TextWriterTraceListener(Path.Combine(directory, "installer.log"));
            lock (m_writerTraceListeners)
            {
                m_writerTraceListeners.Add(listener);
            }
            // Each line is flushed as it is written, so the log is complete when a crash report
            // attaches it.
            Trace.AutoFlush = true;
            Trace.Listeners.Add(listener);
        }

        public static void StopWriterTraceListeners()
        {
            lock (m_writerTraceListeners)
            {
                foreach (var listener in m_writerTraceListeners)
                {
                    // Each listener leaves Trace before it is flushed and closed, so no write
                    // reaches a closed listener. Closing releases installer.log, and clearing the
                    // list makes a second call do nothing.
                    Trace.Listeners.Remove(listener);
                    listener.Flush();
                    listener.Close();
                }
                m_writerTraceListeners.Clear();
            }
        }

        [DllImport("user32.dll")]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        public static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        public static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        public static string CreateResourcesRootDirectory()
        {
            try
            {
                // Each call makes a new GUID-named folder under the temp path, so separate runs
                // share no unpacked files; on failure it returns null, which callers must check.
                return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "GarlanixOptionsPlusSetup", Guid.NewGuid().ToString())).FullName;
            }
            catch (Exception e)
            {
                Log("Core", "CreateResourcesRootDirectory", e.Message);
                return null;
            }
        }

        public static void UnpackResource(string name, string directory)
        {
            // The manifest resource name is also the file name on disk; a missing resource is
            // logged and no file is created.
            using (Stream resource = typeof(Core).Assembly.GetManifestResourceStream(name))
            {
                if (resource == null)
                {
                    Log("Core", "UnpackResource", "Resource is not embedded: " + name);
                    return;
                }

                // FileMode.Create overwrites an earlier copy; errors opening or writing it are not
                // caught here.
                using (var file = new FileStream(Path.Combine(directory, name), FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    resource.CopyTo(file);
                }
            }
        }

        // Opens the unpacked payload so that it can't be written, replaced or deleted while the
        // returned stream is open, and checks that it holds the bytes of the embedded resource.
        public static Stream OpenVerifiedPayload(string name, string directory)
        {
            FileStream file = null;
            try
            {
                using (Stream resource = typeof(Core).Assembly.GetManifestResourceStream(name))
                using (var sha256 = SHA256.Create())
                {
                    if (resource == null)
                    {
                        Log("Core", "OpenVerifiedPayload", "Resource is not embedded: " + name);
                        return null;
                    }

                    // FileShare.Read lets others read but refuses writers and deletion until the
                    // returned stream is disposed; a missing file raises FileNotFoundException,
                    // which the catch handles.
                    file = new FileStream(Path.Combine(directory, name), FileMode.Open, FileAccess.Read, FileShare.Read);
                    byte[] expected = sha256.ComputeHash(resource);
                    if (expected.SequenceEqual(sha256.ComputeHash(file)))
                    {
                        // Hashing read the file to its end; rewinding lets the caller read it from
                        // the start.
                        file.Position = 0;
                        return file;
                    }
                    Log("Core", "OpenVerifiedPayload", "Payload differs from the embedded one: " + name);
                }
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                Log("Core", "OpenVerifiedPayload", "Cannot open payload " + name + ": " + e.Message);
            }

            // Reached on a mismatch or a caught error; disposing drops the lock so a refused file
            // can be rewritten.
            file?.Dispose();
            return null;
        }

        public static void RepairRuntime(string package, string directory)
        {
            try
            {
                // Starts the package directly with the quiet repair switches and blocks until it
                // exits. Its exit code is only logged, and a failure to start is logged and
                // swallowed, so callers get no result.
                var repair = new Process();
                repair.StartInfo.FileName = Path.Combine(directory, package);
                repair.StartInfo.Arguments = "/repair /quiet /norestart";
                repair.StartInfo.UseShellExecute = false;
                repair.Start();
                repair.WaitForExit();
                Log("Core", "RepairRuntime", "Exit code: " + repair.ExitCode);
            }
            catch (Exception e)
            {
                Log("Core", "RepairRuntime", "Cannot repair the runtime: " + e.Message);
            }
        }
    }
}
