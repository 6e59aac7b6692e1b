using Garlanix.Util;
using System;
using System.Windows;

namespace logioptionsplus_setup
{
    // Shows a bundled HTML page, such as the EULA, over the main window.
    public partial class EulaModalWindow : Window
    {
        public EulaModalWindow(Window owner)
        {
            InitializeComponent();
            Owner = owner;
            CloseButton.Content = Strings.Get(STRING.INSTALLER_CLOSE_BUTTON);
        }

        public void SetUri(Uri uri)
        {
            Browser.Navigate(uri);
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
