// Stand-in for the HandyControl package (not served here); holds only what this project uses.
using System.Windows.Controls;

namespace HandyControl.Controls;

/// <summary>A content control that frames one piece of content.</summary>
public class Card : ContentControl
{
}
