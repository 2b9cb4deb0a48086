// ClinicSwitchService (007) is compiled into the tests from its own source (see the csproj), so
// CompleteSwitch runs off WPF. These are only the names the rest of that file uses, which the
// tests never call: the WPF window and application, the app's dialogs and its container.

namespace System.Windows
{
    public class Window;

    public class Application
    {
        public static Application Current { get; } = new();
        public void Shutdown() => throw new NotSupportedException();
    }
}

namespace ClinicManager.App
{
    public class App
    {
        public static App Current { get; } = new();
        public T GetService<T>() where T : class => throw new NotSupportedException();
    }
}

namespace ClinicManager.App.Views.Shared
{
    public enum ConfirmType { Info }

    public static class MessageDialog
    {
        public static void ShowInfo(string message, string title, System.Windows.Window? owner)
            => throw new NotSupportedException();
    }

    public static class ConfirmDialog
    {
        public static bool Show(string message, string title, string confirmText, string cancelText,
            ConfirmType type, System.Windows.Window? owner) => throw new NotSupportedException();
    }
}
