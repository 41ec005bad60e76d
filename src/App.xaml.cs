using System.Windows;

namespace Box.V2.Samples.WPF
{
    public partial class App : Application
    {
    }
}
