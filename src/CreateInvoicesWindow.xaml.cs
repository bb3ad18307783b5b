/*
 * Code-behind for a window that only loads its XAML-defined layout.
 */
using System.Windows;

namespace EInvVat
{
    public partial class CreateInvoicesWindow : Window
    {
        public CreateInvoicesWindow()
        {
            InitializeComponent();
        }
    }
}
