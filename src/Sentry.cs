using logioptionsplus_setup;
using Sentry;
using System.Collections.Generic;
using System.IO;

namespace Garlanix
{
    // Reports through the Sentry SDK, with the files of the registered log directories attached.
    public static class Sentry
    {
        private static readonly List<string> m_attachmentDirectories = new List<string>();
        private static InstallerExternalHelper m_externalHelper;

        public static void CaptureMessage(string message, SentryLevel level)
        {
            // A fatal error also goes through the native crash handler, once the helper is loaded.
            if (level == SentryLevel.Fatal && m_externalHelper != null)
            {
                m_externalHelper.report_fatal_error(message);
            }
            SentrySdk.CaptureMessage(message, scope => AttachFiles(scope, m_attachmentDirectories), level);
        }

        public static void AddAttachmentDirectory(string directory)
        {
            m_attachmentDirectories.Add(directory);
        }

        public static List<string> GetAttachmentsList()
        {
            return new List<string>(m_attachmentDirectories);
        }

        public static void SetExternalHelper(InstallerExternalHelper helper)
        {
            m_externalHelper = helper;
        }

        // The logs are still open for writing, so they are read with write sharing.
        internal static void AttachFiles(Scope scope, IEnumerable<string> directories)
        {
            foreach (string directory in directories)
            {
                if (!Directory.Exists(directory))
                {
                    continue;
                }
                foreach (string file in Directory.GetFiles(directory))
                {
                    using (var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                    using (var data = new MemoryStream())
                    {
                        stream.CopyTo(data);
                        scope.AddAttachment(data.ToArray(), Path.GetFileName(file));
                    }
                }
            }
        }
    }
}
