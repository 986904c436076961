/*
 * Lets Enter in the URL box run the view model's async add command.
 */
using System.Windows.Controls;
using System.Windows.Input;
using TverDownloader.ViewModels;

namespace TverDownloader.Views;

public partial class DownloadsView : UserControl
{
    public DownloadsView()
    {
        InitializeComponent();
    }

    private void UrlInput_KeyDown(object sender, KeyEventArgs e)
    {
        // The returned task is discarded, so the key handler does not wait for the add.
        if (e.Key == Key.Enter && DataContext is DownloadsViewModel vm)
            vm.AddCommand.ExecuteAsync(null);
    }
}
