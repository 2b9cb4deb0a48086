// Stand-in for the HandyControl package (not served here); holds only what this project uses.
namespace HandyControl.Controls;

public enum MessageBoxButton
{
    OK = 0,
    OKCancel = 1,
    YesNoCancel = 3,
    YesNo = 4
}

public enum MessageBoxImage
{
    None = 0,
    Error = 16,
    Question = 32,
    Warning = 48,
    Information = 64
}

public enum MessageBoxResult
{
    None = 0,
    OK = 1,
    Cancel = 2,
    Yes = 6,
    No = 7
}

/// <summary>Hands on to the WPF message box; the enums above carry the same values as WPF's.</summary>
public static class MessageBox
{
    public static MessageBoxResult Show(string messageBoxText, string caption = "",
        MessageBoxButton button = MessageBoxButton.OK, MessageBoxImage icon = MessageBoxImage.None)
        => (MessageBoxResult)System.Windows.MessageBox.Show(messageBoxText, caption,
            (System.Windows.MessageBoxButton)button, (System.Windows.MessageBoxImage)icon);
}
