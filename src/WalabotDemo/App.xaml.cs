using System.Windows;

namespace WalabotDemo
{
    public partial class App : Application
    {
    }
}
