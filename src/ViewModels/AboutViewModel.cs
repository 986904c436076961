/*
 * Supplies the About screen's version texts: the app version, the running .NET runtime version and
 * the WebView2 browser version. The WebView2 version is probed once at construction and announced
 * again on every language change.
 */
using System.Net.Http;
using TverDownloader.Helpers;

namespace TverDownloader.ViewModels;

public class AboutViewModel : ViewModelBase
{
    private readonly string? _webView2Raw;
    private readonly bool _webView2CheckFailed;

    public string Version => AppVersion.String;

    public string DotNetVersion => Environment.Version.ToString();

    public string WebView2Version
    {
        get
        {
            // A probe that threw shows the "cannot check" text, and a null result shows the "not
            // installed" text.
            if (_webView2CheckFailed) return Strings.Get("확인 불가");
            return _webView2Raw ?? Strings.Get("설치되지 않음");
        }
    }

    public AboutViewModel()
    {
        try
        {
            _webView2Raw = Microsoft.Web.WebView2.Core.CoreWebView2Environment.GetAvailableBrowserVersionString();
        }
        catch
        {
            _webView2CheckFailed = true;
        }
        // 언어 전환 시 "설치되지 않음" 같은 폴백 문구도 즉시 알림을 받아 재번역 반영
        Strings.Instance.LanguageChanged += (_, _) => OnPropertyChanged(nameof(WebView2Version));
    }
}
