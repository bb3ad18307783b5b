using System.Windows;
using Microsoft.Win32;

namespace EInvVat
{
    public partial class App : Application
    {
    }
}
