// Stand-in for the HandyControl package (not served here); holds only what this project uses.
namespace HandyControl.Controls;

/// <summary>The dialogs' base window: a plain WPF window.</summary>
public class Window : System.Windows.Window
{
}
