/*
 * Shows the end of today's log file and offers refresh and open-folder commands. Each navigation
 * to the view, and each Refresh command, builds the file name from the current local date and
 * reads the file tail on a thread-pool thread. A generation counter drops reads that finish after
 * a newer refresh has started. Only a changed result is written to LogText, and failures are shown
 * in StatusText.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TverDownloader.Helpers;
using TverDownloader.Services;

namespace TverDownloader.ViewModels;

public partial class LogViewModel : ViewModelBase
{
    private readonly ILogService _log;

    // 표시하는 꼬리의 최대 글자 수. 더 길면 앞(오래된) 부분을 잘라
    // <see cref="LogText"/>의 변경·WebView2 재렌더 비용을 일정하게 묶는다.
    private const int MaxChars = 120000;

    // 파일 끝에서 이 바이트만 읽는다(UTF-8 한 글자는 최대 4바이트).
    private const int MaxReadBytes = 524288;

    // 새로고침의 비동기 완료 순서가 뒤바뀌어도 마지막 것만 반영하도록
    // 세대를 센다(연사 시 늦게 끝난 낡은 읽기가 최신 내용을 덮어쓰지 않게).
    private int _refreshGeneration;

    [ObservableProperty]
    private string _logText = "";

    [ObservableProperty]
    private string _fileName = "";

    [ObservableProperty]
    private string _statusText = "";

    public LogViewModel(ILogService log)
    {
        _log = log;
    }

    public override void OnNavigatedTo() => Refresh();

    // 파일 끝의 마지막 MaxChars(이하)만 읽는다. 잘려 나간 경우의
    // <truncated> 여부를 곁의 값으로 돌려준다.
    private static (bool Exists, string Text, bool Truncated) ReadLogTail(string file)
    {
        if (!File.Exists(file))
        {
            return (false, "", false);
        }

        // 로거가 쓰고 있는 파일도 열 수 있게 공유 모드로 연다.
        using var fs = new FileStream(file, FileMode.Open, FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete);
        var truncated = false;
        // Example: a 600,000-byte file is longer than 524,288, so the stream starts 524,288 bytes
        // before the end, and the result is flagged as truncated.
        if (fs.Length > MaxReadBytes)
        {
            fs.Seek(-MaxReadBytes, SeekOrigin.End);
            truncated = true;
        }

        using var reader = new StreamReader(fs, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
        var text = reader.ReadToEnd();
        if (truncated)
        {
            // 잘린 첫 줄은 불완전할 수 있으니 버린다.
            var nl = text.IndexOf('\n');
            // The seek can land mid-line or mid-character, so everything up to the first newline
            // is dropped. With no newline at all, the result is empty.
            text = nl >= 0 ? text[(nl + 1)..] : "";
        }

        if (text.Length > MaxChars)
        {
            // Example: 130,000 characters gives start = 10,000. The cut goes just after the first
            // newline at or past that index, so roughly the last 120,000 characters are kept,
            // starting on a whole line.
            var start = text.Length - MaxChars;
            var nl = text.IndexOf('\n', start);
            // 줄 단위로 자른다(줄 경계가 없으면 그 위치에서).
            text = text[(nl >= start ? nl + 1 : start)..];
            truncated = true;
        }

        return (true, text, truncated);
    }

    [RelayCommand]
    private async Task Refresh()
    {
        // The increment happens on the calling thread before any await, so the newest call always
        // holds the highest generation.
        var gen = ++_refreshGeneration;
        IsBusy = true;
        // The name is "app-" plus the local date as yyyy-MM-dd, so the file followed switches at
        // midnight.
        var file = Path.Combine(_log.LogFolder, $"app-{DateTime.Now:yyyy-MM-dd}.log");
        FileName = Path.GetFileName(file);
        try
        {
            // 큰 파일 읽기를 UI 스레드에서 떼어낸다(실행 중 자동 새로고침·창이 열려 있을 때 버벅임 방지).
            var (exists, text, truncated) = await Task.Run(() => ReadLogTail(file));

            // 이 읽기가 끝나는 사이 다른 새로고침이 시작됐다면 낡은 결과는 버린다.
            if (gen != _refreshGeneration)
            {
                return;
            }

            var value = truncated
                ? Strings.Get("… (앞부분은 생략했습니다. 전체는 폴더 열기로 확인하세요)") + "\n\n" + text
                : text;
            // 같은 내용을 다시 대입하면 WebView2 재렌더·스크롤 리셋이 일어나니 달라질 때만 반영한다.
            if (!string.Equals(LogText, value, StringComparison.Ordinal))
            {
                LogText = value;
            }

            // A missing file is not an error. The text stays empty and the status explains why.
            StatusText = exists ? "" : Strings.Get("오늘 작성된 로그가 없습니다.");
        }
        catch (Exception e)
        {
            // A stale failure must not wipe out the result of a newer refresh.
            if (gen != _refreshGeneration)
            {
                return;
            }

            LogText = "";
            StatusText = Strings.F("로그를 읽지 못했습니다: {0}", e.Message);
        }
        finally
        {
            if (gen == _refreshGeneration)
            {
                IsBusy = false;
            }
        }
    }

    [RelayCommand]
    private void OpenFolder()
    {
        try
        {
            // Explorer receives the log folder as its argument. Any launch failure is reported in
            // StatusText instead of being thrown.
            Process.Start("explorer.exe", _log.LogFolder);
        }
        catch (Exception e)
        {
            StatusText = Strings.F("폴더를 열지 못했습니다: {0}", e.Message);
        }
    }
}
