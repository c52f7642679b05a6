using System.Windows;

namespace OTLauncher
{
    public partial class App : Application
    {
    }
}
