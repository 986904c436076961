/*
 * Keeps the log text box scrolled to its last line each time its text changes.
 */
using System.Windows.Controls;

namespace TverDownloader.Views;

public partial class LogView : UserControl
{
    public LogView()
    {
        InitializeComponent();
    }

    private void LogText_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (sender is TextBox tb) tb.ScrollToEnd();
    }
}
