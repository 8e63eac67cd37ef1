using System.Windows;
using TorriTro;

namespace BasicTransitions
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
    }
}
