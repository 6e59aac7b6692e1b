using logioptionsplus_setup;
using System.IO;
using Xunit;

namespace GarlanixOptionsPlusSetup.Tests
{
    public class InstallerExternalHelperTests
    {
        // MainWindow logs a missing library apart from one that fails to load, by its FileName.
        [Fact]
        public void MissingLibraryThrowsFileNotFoundWithItsPath()
        {
            string path = Path.Combine(Path.GetTempPath(), "missing", "garlanix_installer_shared_optionsplus.dll");

            var error = Assert.Throws<FileNotFoundException>(() => new InstallerExternalHelper(path, true, "garlanix_crashpad_handler.exe"));

            Assert.Equal(path, error.FileName);
        }
    }
}
