using System.Globalization;
using System.Text.RegularExpressions;

namespace TverDownloader.Helpers;

/// <summary>
/// Parsed snapshot of one yt-dlp output line. Fields absent from a line stay null.
/// </summary>
public sealed class YtDlpProgress
{
    /// <summary>Download percentage 0-100, when the line is a progress line.</summary>
    public double? Percent { get; set; }

    /// <summary>Bytes downloaded so far.</summary>
    public double? DownloadedBytes { get; set; }

    /// <summary>Total bytes to download (best estimate).</summary>
    public double? TotalBytes { get; set; }

    /// <summary>Current speed in bytes/sec.</summary>
    public double? SpeedBytesPerSec { get; set; }

    /// <summary>Estimated seconds remaining.</summary>
    public double? EtaSeconds { get; set; }

    /// <summary>Destination file path from a "[download] Destination:" line.</summary>
    public string? DestinationPath { get; set; }

    /// <summary>Video title, emitted via the TITLE: marker.</summary>
    public string? Title { get; set; }

    /// <summary>Thumbnail URL, emitted via the THUMB: marker.</summary>
    public string? ThumbnailUrl { get; set; }

    /// <summary>Episode date text, emitted via the DATE: marker.</summary>
    public string? EpisodeDateText { get; set; }

    /// <summary>Series title, emitted via the SERIES: marker.</summary>
    public string? SeriesTitle { get; set; }

    /// <summary>True when the line signals FFmpeg merging of separate streams.</summary>
    public bool IsMerging { get; set; }

    /// <summary>True when a post-processing step is running (Fixup, ExtractAudio, Convert...).</summary>
    public bool IsPostProcessing { get; set; }

    /// <summary>True when the line announces the download destination.</summary>
    public bool IsDestination { get; set; }

    /// <summary>True when the line says the file is already downloaded (skip to completed).</summary>
    public bool AlreadyDownloaded { get; set; }

    /// <summary>The raw line, kept for status text and debugging.</summary>
    public string RawLine { get; set; } = string.Empty;
}

/// <summary>
/// Parses yt-dlp stdout/stderr lines into <see cref="YtDlpProgress"/>.
/// Line formats:
///   [download]   45.2% of    1.89GiB at    3.46MiB/s ETA 04:48
///   [download]   45.2% of ~850MiB at    5.21MiB/s ETA Unknown
///   [download] Destination: /path/to/file.ts
///   [download] /path/to/file.ts has already been downloaded
///   [Merger] Merging formats into "/path/to/file.mp4"
///   [Fixup] / [ExtractAudio] / [VideoConvertor] / [EmbedSubtitle] ...
///   TITLE:/THUMB:/DATE:/SERIES:/MOVED: markers
/// </summary>
public static partial class YtDlpOutputParser
{
    /// <summary>
    /// Markers are matched case-sensitively at the very start of a line.
    /// </summary>
    private const string FinalPathMarker = "MOVED:";
    private const string TitleMarker = "TITLE:";
    private const string ThumbMarker = "THUMB:";
    private const string DateMarker = "DATE:";
    private const string SeriesMarker = "SERIES:";

    /// <summary>
    /// Size may carry a "~" estimate prefix; speed and ETA are optional and may be "Unknown", so a
    /// line with only percent and size still matches.
    /// </summary>
    [GeneratedRegex(@"^\[download\]\s+(?<pct>[\d.]+)%\s+of\s+~?\s*(?<size>[\d.]+\s*\w+)(?:\s+at\s+(?<speed>[\d.]+\s*\w+/s|Unknown\s*\w*/s))?(?:\s+ETA\s+(?<eta>[\d:]+|Unknown))?")]
    private static partial Regex ProgressRegex();

    [GeneratedRegex(@"^\[download\]\s+Destination:\s*(?<path>.+)$")]
    private static partial Regex DestinationRegex();

    [GeneratedRegex(@"^\[download\]\s+(?<path>.+?)\s+has already been downloaded")]
    private static partial Regex AlreadyRegex();

    [GeneratedRegex(@"^\[Merger\]\s+Merging formats into\s+""?(?<path>.+?)""?\s*$")]
    private static partial Regex MergerRegex();

    [GeneratedRegex(@"^\[(?<pp>ExtractAudio|VideoConvertor|VideoRemuxer|Fixup\w+|EmbedSubtitle|Metadata|SponsorBlock|MoveFiles)\]")]
    private static partial Regex PostProcessorRegex();

    /// <summary>
    /// Order matters: the progress regex is tried before the marker and post-processor checks, and
    /// the first match decides which fields are set. Always returns a new object, even on false.
    /// </summary>
    public static bool TryParse(string line, out YtDlpProgress progress)
    {
        progress = new YtDlpProgress { RawLine = line };

        var m = ProgressRegex().Match(line);
        if (m.Success)
        {
            // Invariant culture keeps "45.2" parsing as 45.2 under locales that use a comma
            // decimal separator.
            if (double.TryParse(m.Groups["pct"].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var pct))
            {
                progress.Percent = pct;
            }

            if (FormatHelper.TryParseYtDlpSize(m.Groups["size"].Value, out var total))
            {
                progress.TotalBytes = total;
            }

            // "Unknown B/s" is captured by the regex but skipped here, so SpeedBytesPerSec stays
            // null.
            if (m.Groups["speed"].Success && !m.Groups["speed"].Value.StartsWith("Unknown", StringComparison.OrdinalIgnoreCase))
            {
                // speed text is like "3.46MiB/s"; reuse the size parser by stripping "/s"
                var s = m.Groups["speed"].Value;
                var slash = s.IndexOf("/s", StringComparison.Ordinal);
                // Requires "/s" after at least one character; for "3.46MiB/s" the size parser
                // receives "3.46MiB".
                if (slash > 0 && FormatHelper.TryParseYtDlpSize(s[..slash], out var speed))
                {
                    progress.SpeedBytesPerSec = speed;
                }
            }

            if (m.Groups["eta"].Success && !m.Groups["eta"].Value.Equals("Unknown", StringComparison.OrdinalIgnoreCase) &&
                TryParseEta(m.Groups["eta"].Value, out var eta))
            {
                progress.EtaSeconds = eta;
            }

            // Derived, not read: 45.2% of 1.89GiB gives about 0.854GiB downloaded. When the size
            // is an estimate, this value is one too.
            if (progress.Percent.HasValue && progress.TotalBytes.HasValue)
            {
                progress.DownloadedBytes = progress.TotalBytes.Value * progress.Percent.Value / 100.0;
            }

            return true;
        }

        m = DestinationRegex().Match(line);
        if (m.Success)
        {
            progress.DestinationPath = m.Groups["path"].Value.Trim();
            progress.IsDestination = true;
            return true;
        }

        m = AlreadyRegex().Match(line);
        if (m.Success)
        {
            progress.DestinationPath = m.Groups["path"].Value.Trim();
            progress.AlreadyDownloaded = true;
            // Percent is forced to 100 so an already-downloaded file shows as complete without any
            // progress line.
            progress.Percent = 100;
            return true;
        }

        m = MergerRegex().Match(line);
        if (m.Success)
        {
            progress.IsMerging = true;
            // The regex allows an optional closing quote, and the lazy path may still end with a
            // quote, so quotes are trimmed again.
            progress.DestinationPath = m.Groups["path"].Value.Trim().Trim('"');
            return true;
        }

        // Only the bracketed tag at the line start is checked; the rest of the line is ignored.
        if (PostProcessorRegex().IsMatch(line))
        {
            progress.IsPostProcessing = true;
            return true;
        }

        if (line.StartsWith(TitleMarker, StringComparison.Ordinal))
        {
            progress.Title = line[TitleMarker.Length..].Trim();
            return true;
        }

        if (line.StartsWith(ThumbMarker, StringComparison.Ordinal))
        {
            progress.ThumbnailUrl = line[ThumbMarker.Length..].Trim();
            return true;
        }

        if (line.StartsWith(DateMarker, StringComparison.Ordinal))
        {
            progress.EpisodeDateText = line[DateMarker.Length..].Trim();
            return true;
        }

        if (line.StartsWith(SeriesMarker, StringComparison.Ordinal))
        {
            progress.SeriesTitle = line[SeriesMarker.Length..].Trim();
            return true;
        }

        // A MOVED: line sets both the final path and the post-processing flag.
        if (line.StartsWith(FinalPathMarker, StringComparison.Ordinal))
        {
            progress.DestinationPath = line[FinalPathMarker.Length..].Trim();
            progress.IsPostProcessing = true; // final path known == treat as near-complete
            return true;
        }

        // Recognized but no fields are set, so callers get only RawLine for such a line.
        if (line.StartsWith("[download]", StringComparison.Ordinal) && line.Contains("100%", StringComparison.Ordinal))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Accepts "MM:SS" or "HH:MM:SS": "04:48" gives 288 and "1:02:03" gives 3723. Any other count
    /// of parts, or a non-integer part, fails.
    /// </summary>
    private static bool TryParseEta(string text, out double seconds)
    {
        seconds = 0;
        var parts = text.Split(':');
        if (parts.Length is < 2 or > 3)
        {
            return false;
        }

        // At most three ints, so the stack allocation stays small.
        Span<int> nums = stackalloc int[parts.Length];
        for (var i = 0; i < parts.Length; i++)
        {
            // Parses with the current culture, and no range is checked, so "00:75" gives 75
            // seconds.
            if (!int.TryParse(parts[i], out nums[i]))
            {
                return false;
            }
        }

        seconds = parts.Length == 3
            ? nums[0] * 3600 + nums[1] * 60 + nums[2]
            : nums[0] * 60 + nums[1];
        return true;
    }
}
