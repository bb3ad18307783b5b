using System.Windows;

namespace EInvVat
{
    /// <summary>
    /// Interaction logic for TOTPCodeWindow.xaml
    /// </summary>
    public partial class TOTPCodeWindow : Window
    {
        private string _toptCode;

        public string TOTPCode
        {
            get { return _toptCode; }
        }

        public TOTPCodeWindow()
        {
            InitializeComponent();
        }

        private void LoginButton_Click(object sender, RoutedEventArgs e)
        {
            // The text is taken as typed, without trimming, and may be empty. TOTPCode is null
            // after Cancel.
            _toptCode = TOTPCodeBox.Text;
            this.DialogResult = true;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            _toptCode = null;
            this.DialogResult = false;
        }
    }
}
