using System.IO;

namespace TverDownloader.Helpers;

public static class AtomicFileWriter
{
    /// <summary>임시 파일에 쓴 뒤 바꿔치기해, 쓰는 도중 종료돼도 기존 파일이 깨지지 않게 한다.</summary>
    public static void WriteAllText(string path, string text)
    {
        var dir = Path.GetDirectoryName(Path.GetFullPath(path));
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, text);
        File.Move(tmp, path, overwrite: true);
    }
}
