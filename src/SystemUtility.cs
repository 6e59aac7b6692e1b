using System;
using System.Diagnostics;
using System.IO;

namespace Garlanix.Util
{
    public static class SystemUtility
    {
        // The setup runs elevated. explorer.exe hands the link to the desktop user's shell, so the
        // browser does not start with administrator rights.
        public static void ExecuteProcessUnElevated(string url)
        {
            var startInfo = new ProcessStartInfo()
            {
                FileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe"),
                Arguments = "\"" + url + "\"",
                UseShellExecute = false
            };
            Process.Start(startInfo);
        }
    }
}
