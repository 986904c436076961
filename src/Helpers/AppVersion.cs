/*
 * Exposes the entry assembly's version as major.minor.build, or 0.0.0 when it cannot be read.
 */
using System.Reflection;

namespace TverDownloader.Helpers;

public static class AppVersion
{
    /// <summary>어셈블리 버전(예: 1.0.0).</summary>
    public static string String { get; } =
        Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "0.0.0";
}
