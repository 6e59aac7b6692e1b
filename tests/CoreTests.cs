/*
 * Each test works in its own GUID temp folder from CreateResourcesRootDirectory. The payload tests
 * unpack the native library embedded in Core's assembly, so the test build must embed it under
 * that name. The cases cover a verified and locked payload, an altered one, absent resources, and
 * the release of the log file.
 */
using Garlanix.Util;
using System.IO;
using Xunit;

namespace GarlanixOptionsPlusSetup.Tests
{
    // Core as MainWindow uses it: the payloads it unpacks and verifies before running or loading
    // them, and the log file.
    public class CoreTests
    {
        private const string Library = "garlanix_installer_shared_optionsplus.dll";

        [Fact]
        public void UnpackedPayloadIsVerifiedAndKeptFromWriters()
        {
            string directory = Core.CreateResourcesRootDirectory();
            Core.UnpackResource(Library, directory);

            using (Stream payload = Core.OpenVerifiedPayload(Library, directory))
            {
                Assert.NotNull(payload);
                // Linux enforces sharing only against exclusive opens; Windows refuses any writer.
                Assert.Throws<IOException>(() => new FileStream(Path.Combine(directory, Library), FileMode.Open, FileAccess.Write, FileShare.None));
            }
        }

        [Fact]
        public void AlteredPayloadIsRefusedAndLeftUnlocked()
        {
            string directory = Core.CreateResourcesRootDirectory();
            Core.UnpackResource(Library, directory);
            string path = Path.Combine(directory, Library);
            // One appended byte changes the SHA-256 hash, so verification must refuse the file.
            File.AppendAllText(path, "x");

            Assert.Null(Core.OpenVerifiedPayload(Library, directory));
            // An exclusive open succeeds only if the refused stream was disposed and no lock
            // remains.
            using (new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            {
            }
        }

        [Fact]
        public void MissingPayloadsWriteNothingAndAreRefused()
        {
            string directory = Core.CreateResourcesRootDirectory();

            Core.UnpackResource("not_embedded.exe", directory);

            Assert.Empty(Directory.GetFiles(directory));
            Assert.Null(Core.OpenVerifiedPayload("not_embedded.exe", directory));
            // Never unpacked into this folder, so null comes back whether or not the resource is
            // embedded.
            Assert.Null(Core.OpenVerifiedPayload("vc_redist.x64.exe", directory));
        }

        [Fact]
        public void LoggedLinesLandInTheLogFileWhichStopReleases()
        {
            // The logs subfolder does not exist yet, so this also checks that the listener setup
            // creates it.
            string directory = Path.Combine(Core.CreateResourcesRootDirectory(), "logs");
            Core.AddWriterTraceListenerToFile(directory);

            Core.Log("MainWindow", "Install", "Update installing");

            string path = Assert.Single(Directory.GetFiles(directory));
            // ReadWrite sharing is needed because the listener still holds installer.log open for
            // writing.
            using (var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                Assert.Contains("[MainWindow] Install: Update installing", reader.ReadToEnd());
            }
            Core.StopWriterTraceListeners();
            // An exclusive open works only after StopWriterTraceListeners has closed the file.
            using (new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            {
            }
        }
    }
}
