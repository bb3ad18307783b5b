/*
 * Login dialog. The login button copies the username, the password and the remember-me check into
 * properties and closes with DialogResult true. Cancel nulls the credentials and closes with
 * false.
 */
using System.Windows;

namespace EInvVat
{
    public partial class LoginWindow : Window
    {
        public string? Username { get; private set; }
        public string? Password { get; private set; }
        public bool RememberMe { get; set; }

        public LoginWindow()
        {
            InitializeComponent();
        }

        private void LoginButton_Click(object sender, RoutedEventArgs e)
        {
            Username = UsernameBox.Text;
            Password = PasswordBox.Password;
            RememberMe = RememberMeCheckBox.IsChecked ?? false;
            DialogResult = true;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Clear any stored password references
            Username = null;
            Password = null;
            // RememberMe is still read from the checkbox on cancel, so the caller sees the box
            // state even after a cancelled login.
            RememberMe = RememberMeCheckBox.IsChecked ?? false;
            DialogResult = false;
        }
    }
}
