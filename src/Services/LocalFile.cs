namespace TverDownloader.Services;

/// <summary>ダウンロード先のフォルダにある動画 1 本。</summary>
/// <param name="Path">動画の絶対パス。</param>
/// <param name="Title">ファイル名から取ったタイトル。</param>
/// <param name="SeriesTitle">ファイル名の先頭、無ければ最上位のフォルダ名から取ったシリーズ名。分からなければ null。</param>
/// <param name="Label">ファイル名から取った話数ラベル。無ければ null。</param>
/// <param name="Thumbnail">隣に保存されたサムネイルの絶対パス。無ければ null。</param>
public sealed record LocalFile(
    string Path,
    string Title,
    string? SeriesTitle,
    string? Label,
    string? Thumbnail);
