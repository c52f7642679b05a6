using System.Windows;
using System.Windows.Threading;

namespace OTLauncher
{
    public partial class App : Application
    {
    }
}
