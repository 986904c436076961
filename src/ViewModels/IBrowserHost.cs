namespace TverDownloader.ViewModels;

/// <summary>
/// What the download flow needs from the embedded browser pane: control navigation.
/// </summary>
public interface IBrowserHost
{
    /// <summary>Navigate the embedded browser to a URL (e.g. open a favorite episode).</summary>
    void Navigate(string url);

    /// <summary>
    /// Navigation history of the embedded browser pane.
    /// </summary>
    void GoBack();

    void GoForward();

    void Reload();
}
