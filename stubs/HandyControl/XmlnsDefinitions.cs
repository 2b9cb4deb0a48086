// Stand-in for the HandyControl package (not served here); holds only what this project uses.
// The XAML namespace the project's views declare as xmlns:hc.
using System.Windows.Markup;

[assembly: XmlnsDefinition("https://handyorg.github.io/handycontrol", "HandyControl.Controls")]
[assembly: XmlnsPrefix("https://handyorg.github.io/handycontrol", "hc")]
