/*
 * Main window code-behind that only loads its XAML-defined layout.
 */
using System.Windows;

namespace TverDownloader;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
    }
}
