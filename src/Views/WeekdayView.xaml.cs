/*
 * Code-behind for the weekday view; it only loads its XAML content.
 */
using System.Windows.Controls;

namespace TverDownloader.Views;

public partial class WeekdayView : UserControl
{
    public WeekdayView()
    {
        InitializeComponent();
    }
}
