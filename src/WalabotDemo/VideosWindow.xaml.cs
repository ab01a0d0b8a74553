/*
 * A window whose content comes entirely from its XAML, loaded by InitializeComponent.
 */
using System.Windows;

namespace WalabotDemo
{
    public partial class VideosWindow : Window
    {
        public VideosWindow()
        {
            InitializeComponent();
        }
    }
}
