// Test-only stand-ins for the few WPF types that DownloadService and WeekdayViewModel name, so that
// they compile on net10.0. No WPF Application runs in tests: Application.Current is null, so they
// apply the work meant for the WPF dispatcher inline.
namespace System.Windows
{
    public class Application
    {
        public static Application? Current => null;
        public Threading.Dispatcher Dispatcher { get; } = new();
    }

    public static class Clipboard
    {
        public static void SetText(string text) { }
    }
}

namespace System.Windows.Threading
{
    public enum DispatcherPriority { Background }

    public class Dispatcher
    {
        public void BeginInvoke(DispatcherPriority priority, Action action) => action();
    }

    public class DispatcherSynchronizationContext : SynchronizationContext { }
}
