/*
 * The kinds of block a help page can contain; Paragraph is zero, so it is the default, and Heading
 * is 6.
 */
namespace ClinicManager.Core.Help;

public enum HelpBlockKind
{
    Paragraph = 0,
    Steps,
    Feature,
    Tip,
    Warning,
    Faq,
    Heading
}
