using ClinicManager.Core.Models;

namespace ClinicManager.Core.Help;

/// <summary>نوع بلوک های راهنما.</summary>
public enum HelpBlockKind
{
    Paragraph,
    Steps,
    Feature,
    Tip,
    Warning,
    Faq,
    Heading
}

/// <summary>
/// یک بلوک راهنما: بسته به نوع، متن، عنوان، نماد، فهرست گام ها یا مثال دارد.
/// در پرسش ها عنوان همان پرسش و متن همان پاسخ است.
/// </summary>
public sealed record HelpBlock(
    HelpBlockKind Kind,
    string Text = "",
    string Title = "",
    string Icon = "",
    IReadOnlyList<string>? Items = null,
    string Example = "")
{
    /// <summary>
    /// Each factory fills only the fields its kind uses and leaves the rest at their empty
    /// defaults.
    /// </summary>
    public static HelpBlock Paragraph(string text) => new(HelpBlockKind.Paragraph, text);
    public static HelpBlock Steps(params string[] items) => new(HelpBlockKind.Steps, Items: items);
    public static HelpBlock Feature(string icon, string title, string text) =>
        new(HelpBlockKind.Feature, text, title, icon);
    public static HelpBlock Tip(string text) => new(HelpBlockKind.Tip, text);
    public static HelpBlock Warning(string text) => new(HelpBlockKind.Warning, text);
    /// <summary>
    /// Question goes into Title and answer into Text, matching the positional order Kind, Text,
    /// Title.
    /// </summary>
    public static HelpBlock Faq(string question, string answer, string example = "") =>
        new(HelpBlockKind.Faq, answer, question, Example: example);
    public static HelpBlock Heading(string text) => new(HelpBlockKind.Heading, text);

    /// <summary>
    /// همه متن های بلوک برای جستجوی راهنما: عنوان، متن، مثال و گام ها؛
    /// نماد <c>Icon</c> شامل نمی شود.
    /// </summary>
    public IEnumerable<string> AllText()
    {
        // Empty fields are skipped so that search never indexes blank strings; Icon is left out on
        // purpose.
        if (!string.IsNullOrEmpty(Title)) yield return Title;
        if (!string.IsNullOrEmpty(Text)) yield return Text;
        if (!string.IsNullOrEmpty(Example)) yield return Example;
        // Items is null for every kind except Steps, so the empty array stands in for it.
        foreach (var item in Items ?? Array.Empty<string>()) yield return item;
    }
}

/// <summary>یک مقاله راهنما: عنوان، معرفی و بلوک ها.</summary>
public sealed record HelpArticle(
    string Title,
    string Intro,
    IReadOnlyList<HelpBlock> Blocks)
{
    /// <summary>همه متن برای جستجو: عنوان و معرفی و متن تمام بلوک ها.</summary>
    public IEnumerable<string> AllText()
    {
        // Title and Intro are yielded even when empty, unlike block fields, which are skipped when
        // empty.
        yield return Title;
        yield return Intro;
        foreach (var block in Blocks.SelectMany(b => b.AllText())) yield return block;
    }

    public bool HasKind(HelpBlockKind kind) => Blocks.Any(b => b.Kind == kind);
}
