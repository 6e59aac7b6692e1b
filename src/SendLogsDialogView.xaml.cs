/*
 * Labels its text from Strings. Send captures the typed description as an Info-level Sentry event,
 * tagged with the region when one was given and carrying every file of the passed directories;
 * Cancel sends nothing. Setting DialogResult closes the window and gives ShowDialog its result.
 */
using Garlanix.Util;
using Sentry;
using System.Collections.Generic;
using System.Windows;

namespace logioptionsplus_setup
{
    // Asks what went wrong and sends it to Sentry with the setup's logs.
    public partial class SendLogsDialogView : Window
    {
        private readonly List<string> m_attachmentDirectories;
        private readonly string m_region;

        public SendLogsDialogView(List<string> attachmentDirectories, string region)
        {
            InitializeComponent();
            // The caller's list is kept, not copied, so later changes to it show up in what is
            // sent.
            m_attachmentDirectories = attachmentDirectories;
            m_region = region;
            Header.Text = Strings.Get(STRING.INSTALLER_FEEDBACK_WINDOW_HEADER);
            SendButton.Content = Strings.Get(STRING.INSTALLER_FEEDBACK_WINDOW_SEND_BUTTON);
            CancelButton.Content = Strings.Get(STRING.INSTALLER_FEEDBACK_WINDOW_CANCEL_BUTTON);
        }

        private void SendButton_Click(object sender, RoutedEventArgs e)
        {
            // The text goes as typed, even when empty; files are read only now, so logs written
            // after the dialog opened are included.
            SentrySdk.CaptureMessage(Description.Text, scope =>
            {
                // The region is known only once the welcome page has asked for it.
                if (m_region != null)
                {
                    scope.SetTag("region", m_region);
                }
                Garlanix.Sentry.AttachFiles(scope, m_attachmentDirectories);
            }, SentryLevel.Info);
            DialogResult = true;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
