using Sentry;
using System;
using System.Configuration;
using System.Globalization;
using System.Linq;
using System.Windows;

namespace logioptionsplus_setup
{
    public partial class App : Application
    {
        // The process exit code, a Win32 error code: ERROR_INSTALL_FAILURE until the setup sets
        // another.
        public static int exitCode = 1603;
        public static bool silent;
        public static CultureInfo systemDefaultCulture;

        private IDisposable m_sentry;

        protected override void OnStartup(StartupEventArgs e)
        {
            silent = e.Args.Any(arg => arg.TrimStart('-', '/').Equals("silent", StringComparison.OrdinalIgnoreCase));
            systemDefaultCulture = CultureInfo.CurrentUICulture;

            // Crash reporting is on only when App.config names a DSN.
            string dsn = ConfigurationManager.AppSettings["SentryDsn"];
            if (!string.IsNullOrEmpty(dsn))
            {
                m_sentry = SentrySdk.Init(options => options.Dsn = dsn);
            }

            base.OnStartup(e);
        }

        protected override void OnExit(ExitEventArgs e)
        {
            m_sentry?.Dispose();
            e.ApplicationExitCode = exitCode;
            base.OnExit(e);
        }
    }
}
