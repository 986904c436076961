/*
 * Embeds a WebView2 browser for a BrowserViewModel and serves as that model's IBrowserHost.
 * Assigning a view model registers the control and starts a one-time setup: it checks for the
 * runtime, creates an environment on the model's user data folder, hooks navigation events and
 * opens a start page. Browser events flow back to the model, and the model's navigation requests
 * are either sent on or held in PendingNavigationUrl.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Web.WebView2.Core;
using TverDownloader.Helpers;
using TverDownloader.ViewModels;

namespace TverDownloader.Views;

public partial class BrowserView : UserControl, IBrowserHost
{
    /// <summary>
    /// Set before the first await, so a later DataContext change during setup returns early instead
    /// of building a second environment.
    /// </summary>
    private bool _initStarted = false;
    private CoreWebView2Environment? _env = null;
    private bool _navHooked = false;

    private BrowserViewModel? Vm => DataContext as BrowserViewModel;

    public BrowserView()
    {
        InitializeComponent();
        DataContextChanged += (_, _) =>
        {
            if (Vm != null) { Vm.Host = this; _ = InitializeAsync(); }
        };
        // Unloading clears the host only if this control still holds it. Loading reclaims the slot
        // only when it is empty, so another host is never displaced.
        Unloaded += (_, _) => { if (Vm?.Host == this) Vm.Host = null; };
        Loaded += (_, _) => { if (Vm != null && Vm.Host == null) Vm.Host = this; };
    }

    private async Task InitializeAsync()
    {
        if (_initStarted || Vm == null) return;
        _initStarted = true;
        Vm.IsBusy = true;

        try
        {
            // WebView2 런타임 확인
            string? ver = CoreWebView2Environment.GetAvailableBrowserVersionString();
            // A null or empty version means there is no runtime, so the missing-runtime panel is
            // shown. Because _initStarted stays true, this control never retries.
            if (string.IsNullOrEmpty(ver))
            {
                RuntimeMissing.Visibility = Visibility.Visible;
                LoadingOverlay.Visibility = Visibility.Collapsed;
                Vm.IsBusy = false;
                return;
            }

            Directory.CreateDirectory(Vm.UserDataFolder);
            _env = await CoreWebView2Environment.CreateAsync(userDataFolder: Vm.UserDataFolder);
            await WebView.EnsureCoreWebView2Async(_env);

            HookEvents();
            WebView.Visibility = Visibility.Visible;
            LoadingOverlay.Visibility = Visibility.Collapsed;
            Vm.IsBusy = false;

            // The start page is chosen in this order: a URL queued before the browser was ready,
            // then the last known URL, then the home page. The queue is then cleared so it is not
            // replayed.
            string start = !string.IsNullOrEmpty(Vm.PendingNavigationUrl)
                ? Vm.PendingNavigationUrl
                : (!string.IsNullOrEmpty(Vm.CurrentUrl) ? Vm.CurrentUrl : Vm.HomeUrl);
            Vm.PendingNavigationUrl = null;
            WebView.Source = new Uri(start);
        }
        catch (Exception ex)
        {
            ((App)Application.Current).Log.Error("WebView2 초기화 실패", ex);
            RuntimeMissing.Visibility = Visibility.Visible;
            LoadingOverlay.Visibility = Visibility.Collapsed;
            if (Vm != null) Vm.IsBusy = false;
        }
    }

    private void HookEvents()
    {
        // This guard attaches the four handlers only once.
        if (_navHooked || WebView.CoreWebView2 == null) return;
        _navHooked = true;
        WebView.CoreWebView2.SourceChanged += (_, _) => NotifyNav();
        WebView.CoreWebView2.HistoryChanged += (_, _) => NotifyNav();
        WebView.CoreWebView2.DocumentTitleChanged += (_, _) => NotifyNav();
        WebView.CoreWebView2.NavigationCompleted += (_, _) => NotifyNav();
    }

    private void NotifyNav()
    {
        try
        {
            // Source is null before any navigation, and then an empty URL is reported. Exceptions
            // while reading the browser state are swallowed.
            string url = WebView.Source?.ToString() ?? "";
            Vm?.UpdateNavigationState(url, WebView.CanGoBack, WebView.CanGoForward,
                WebView.CoreWebView2?.DocumentTitle);
        }
        catch { }
    }

    // ---- IBrowserHost ----
    public void Navigate(string url)
    {
        try
        {
            // Until initialization finishes, the URL is only stored, and InitializeAsync later
            // opens it as the start page.
            if (WebView.CoreWebView2 != null) WebView.CoreWebView2.Navigate(url);
            else if (Vm != null) Vm.PendingNavigationUrl = url;
        }
        catch (Exception ex) { ((App)Application.Current).Log.Error("탐색 실패", ex); }
    }

    public void GoBack() { try { if (WebView.CanGoBack) WebView.GoBack(); } catch { } }
    public void GoForward() { try { if (WebView.CanGoForward) WebView.GoForward(); } catch { } }
    public void Reload() { try { WebView.Reload(); } catch { } }

    private void Address_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && Vm != null) Vm.NavigateCommand.Execute(null);
    }

    private void WeekdaySave_Click(object sender, RoutedEventArgs e)
    {
        // A click opens the button's context menu, anchored to the button.
        if (sender is Button b && b.ContextMenu != null)
        {
            b.ContextMenu.PlacementTarget = b;
            b.ContextMenu.IsOpen = true;
        }
    }

    private void Address_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        // Only a click into an unfocused address box is intercepted. It focuses the box and
        // selects all text, and it marks the event handled so the box's own mouse handling does
        // not replace the selection.
        if (sender is TextBox tb && !tb.IsKeyboardFocusWithin)
        {
            tb.Focus();
            tb.SelectAll();
            e.Handled = true;
            // 빠른 클립보드 복사 (비포커스 클릭 시)
            if (tb.Text.Trim().Length > 0)
            {
                // Clipboard access can throw when another process holds it; the copy and its notice
                // are just skipped.
                try { Clipboard.SetText(tb.Text.Trim()); Vm?.NotifyAddressCopied(); } catch { }
            }
        }
    }
}
