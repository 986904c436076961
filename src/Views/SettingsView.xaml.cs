/*
 * Code-behind for the settings view; it only loads its XAML content.
 */
using System.Windows.Controls;

namespace TverDownloader.Views;

public partial class SettingsView : UserControl
{
    public SettingsView()
    {
        InitializeComponent();
    }
}
