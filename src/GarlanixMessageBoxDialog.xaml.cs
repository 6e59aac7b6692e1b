using System.Windows;

namespace logioptionsplus_setup
{
    // A message in the setup's look, with one button that closes it. It has no owner, so it can
    // be shown before the main window is.
    public partial class GarlanixMessageBoxDialog : Window
    {
        private GarlanixMessageBoxDialog()
        {
            InitializeComponent();
        }

        public static void Show(string header, string message, string buttonText)
        {
            var dialog = new GarlanixMessageBoxDialog();
            dialog.Header.Text = header;
            dialog.Message.Text = message;
            dialog.DismissButton.Content = buttonText;
            dialog.ShowDialog();
        }

        private void DismissButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
