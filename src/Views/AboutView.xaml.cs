/*
 * Code-behind for the About control; it only loads its XAML.
 */
using System.Windows.Controls;

namespace TverDownloader.Views;

public partial class AboutView : UserControl
{
    public AboutView()
    {
        InitializeComponent();
    }
}
