using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace TverDownloader.ViewModels;

public partial class LogViewModel : ViewModelBase {
    private readonly Services.ILogService _log;

    public LogViewModel(Services.ILogService log) { _log = log; }

    [ObservableProperty] private string _logText = "";
    [ObservableProperty] private string _fileName = "";
    [ObservableProperty] private string _statusText = "";

    public override void OnNavigatedTo() => Refresh();

    [RelayCommand]
    private async Task Refresh() {
        IsBusy = true;
        // The name uses today's local date, so after midnight this reads the new day's file, which
        // may not exist yet.
        var path = System.IO.Path.Combine(_log.LogFolder, $"app-{DateTime.Now:yyyy-MM-dd}.log");
        FileName = System.IO.Path.GetFileName(path);
        try {
            // The file is read off the UI thread, and a missing file gives empty text instead of
            // an exception.
            var (exists, raw) = await Task.Run(() => System.IO.File.Exists(path)
                ? (true, System.IO.File.ReadAllText(path))
                : (false, ""));
            var text = raw;
            var trimmed = false;
            // This keeps roughly the last 300,000 characters. If the text is 350,000 long, the cut
            // is at 50,000. With a newline at 50,040, the view starts at 50,041, so no partial
            // line is shown. With no later newline, the cut stays at 50,000.
            if (text.Length > 300_000) {
                // 너무 큰 경우 마지막 30만 자만 보여주기 (앞부분은 자름)
                var cut = text.Length - 300_000;
                var nl = text.IndexOf('\n', cut);
                text = text[(nl > cut ? nl + 1 : cut)..];
                trimmed = true;
            }
            LogText = trimmed
                ? Helpers.Strings.Get("… (앞부분은 생략했습니다. 전체는 폴더 열기로 확인하세요)") + "\n\n" + text
                : text;
            StatusText = exists ? "" : Helpers.Strings.Get("오늘 작성된 로그가 없습니다.");
        } catch (Exception ex) {
            LogText = "";
            StatusText = Helpers.Strings.F("로그를 읽지 못했습니다: {0}", ex.Message);
        } finally { IsBusy = false; }
    }

    [RelayCommand]
    private void OpenFolder() {
        try { System.Diagnostics.Process.Start("explorer.exe", _log.LogFolder); }
        catch (Exception ex) { StatusText = Helpers.Strings.F("폴더를 열지 못했습니다: {0}", ex.Message); }
    }
}
