/*
 * Main window that opens by navigating its frame to the update page.
 */
using System.Windows;

namespace MLoaderNF
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            // Runs after InitializeComponent, which creates the named frame from XAML.
            _NavigationFrame.Navigate(new UpdatePage());

        }
    }
}
