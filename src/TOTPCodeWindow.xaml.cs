/*
 * Modal prompt for a one-time code. Login stores the text box contents in TOTPCode and closes with
 * DialogResult true; Cancel leaves TOTPCode null and closes with false.
 */
using System.Windows;

namespace EInvVat
{
    /// <summary>
    /// Interaction logic for TOTPCodeWindow.xaml
    /// </summary>
    public partial class TOTPCodeWindow : Window
    {
        private string _totpCode;

        public string TOTPCode
        {
            get { return _totpCode; }
        }

        public TOTPCodeWindow()
        {
            InitializeComponent();
        }

        private void LoginButton_Click(object sender, RoutedEventArgs e)
        {
            _totpCode = TOTPCodeBox.Text;
            this.DialogResult = true;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            _totpCode = null;
            this.DialogResult = false;
        }
    }
}
