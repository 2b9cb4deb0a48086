using System.Reflection;
using System.Text;
using System.Text.Json;
using ClinicManager.Core.Models;

namespace ClinicManager.Core.Help;

/// <summary>
/// پرسش های پرتکرار مالی از پرونده JSON جاسازی شده.
/// هر بخش تنها همان چیزهایی را می گیرد که به آن مربوط است؛ یک پرسش می تواند در چند بخش بیاید.
/// </summary>
public static class FinanceFaq
{
    public const string ResourceName = "ClinicManager.Core.Help.finance-faq.json";

    /// <summary>
    /// Lazy parses the resource once on first use and is thread-safe by default; if parsing throws,
    /// the same exception is rethrown on every later access.
    /// </summary>
    private static readonly Lazy<Loaded> Content = new(Load);

    /// <summary>بخش هایی که پرسش های پرتکرار دارند.</summary>
    public static class Screens
    {
        public const string Payments = "payments";
        public const string Sessions = "sessions";
        public const string Debtors = "debtors";
        public const string Financial = "financial";
        public const string Monthly = "monthly";
        public const string Settlement = "settlement";
        public const string Salary = "salary";
        public const string Reports = "reports";
        public const string Packages = "packages";

        public static IReadOnlyList<string> All { get; } = new[]
        {
            Payments, Sessions, Debtors, Financial, Monthly, Settlement, Salary, Reports, Packages
        };
    }

    /// <summary>تمام متن پرونده، برای جستجو در راهنما.</summary>
    public static string RawJson()
    {
        // A null stream means the resource name no longer matches the embedded file's path, so the
        // failure is made loud here instead of returning empty help.
        using var stream = typeof(FinanceFaq).Assembly.GetManifestResourceStream(ResourceName)
                           ?? throw new InvalidOperationException($"منبع {ResourceName} در برنامه نیست.");
        using var reader = new StreamReader(stream, Encoding.UTF8);
        return reader.ReadToEnd();
    }

    private static Loaded Load()
    {
        var json = RawJson();
        // Case-insensitive matching lets the file use camelCase keys such as "q" and "faq" against
        // the PascalCase properties.
        var data = JsonSerializer.Deserialize<Data>(json, new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
        }) ?? throw new InvalidOperationException("پرسش های پرتکرار مالی خوانده نشد.");

        var groups = data.Groups.Select(g => new FinanceFaqGroup(g.Id, g.Title,
            g.Items.Select(i => new FinanceFaqItem(i.Id, i.Q, i.A, i.Example, i.Note, i.App, i.Windows)).ToArray())).ToArray();

        // ToDictionary throws on a duplicate id, so an id repeated anywhere in the file, even
        // across two groups, stops loading entirely.
        var byId = groups.SelectMany(g => g.Items).ToDictionary(i => i.Id);
        // Hint keys are compared case-sensitively, so they must match the lowercase Screens
        // constants exactly.
        var hints = data.Hints.ToDictionary(
            h => h.Key,
            h => new FinanceHint(h.Value.Text, h.Value.Faq.ToArray()));

        return new Loaded(data.Title, data.Intro, groups, hints, byId);
    }

    public static string Title => Content.Value.Title;
    public static string Intro => Content.Value.Intro;
    public static IReadOnlyList<FinanceFaqGroup> Groups => Content.Value.Groups;
    public static IReadOnlyDictionary<string, FinanceHint> Hints => Content.Value.Hints;

    /// <summary>پرسش با شناسه دلخواه.</summary>
    public static FinanceFaqItem? Item(string id) => Content.Value.ById.TryGetValue(id, out var item) ? item : null;

    /// <summary>نکته و پرسش های پرتکرار یک بخش. بخش نا شناخته → نکته خالی و هیچ پرسشی (خطا نمی دهد).</summary>
    public static FinanceHint Hint(string screen) =>
        Content.Value.Hints.TryGetValue(screen, out var hint) ? hint : new FinanceHint(string.Empty, Array.Empty<string>());

    /// <summary>
    /// پرسش های یک بخش، به ترتیب فهرست نکته آن بخش. شناسه های ناشناخته حذف می شوند —
    /// یک ویرایش نا تمام در پرونده، راهنما را نمی شکند.
    /// </summary>
    public static IReadOnlyList<FinanceFaqItem> ItemsFor(string screen) =>
        Hint(screen).Faq.Select(Item).OfType<FinanceFaqItem>().ToArray();

    /// <summary>
    /// پاسخ نسخه ویندوز: متن مشترک، سپس نکته و متن اختصاصی ویندوز؛ هر بخشی که خالی باشد کنار می رود.
    /// </summary>
    public static string WindowsAnswer(FinanceFaqItem item)
    {
        // A مشترک است و اول می آید؛ نکته مشترک یا اختصاصی ویندوز پس از آن.
        var parts = new[] { item.A, item.Note, item.Windows }
            .Where(t => !string.IsNullOrWhiteSpace(t));
        // Joining with a single space keeps the pieces in one paragraph; with A, a blank Note and
        // Windows "x", the result is "A x".
        return string.Join(" ", parts);
    }

    /// <summary>
    /// آیا این پرسش برای نقش داده شده نشان داده می شود. بدون نقش، همه پرسش ها دیده می شوند.
    /// </summary>
    public static bool ShowsTo(FinanceFaqItem item, string? role)
    {
        // A null or blank role shows everything, so the protected questions stay visible when the
        // caller passes no role.
        if (string.IsNullOrWhiteSpace(role)) return true; // بدون نقش، همه پرسش ها
        // Only the ids "write-off" and "settlement" are gated; renaming either id in the file
        // removes its role check silently.
        return item.Id switch
        {
            // پرسش بخشودگی فقط برای نقشی که اجازه بخشودگی بدهی دارد.
            "write-off" => RoleAccess.CanForgiveDebt(role),
            // تسویه دوره فقط به مدیر مربوط است.
            "settlement" => RoleAccess.IsManagerRole(role!),
            _ => true,
        };
    }

    // ---------------------------------------------------------------- راهنمای عمومی

    private static HelpBlock ToBlock(FinanceFaqItem item) =>
        HelpBlock.Faq(item.Q, WindowsAnswer(item), item.Example);

    /// <summary>
    /// پرسش های چند بخش، بدون تکرار، به شکل بلوک راهنما. صافی <paramref name="include"/> اختیاری است.
    /// </summary>
    public static IReadOnlyList<HelpBlock> BlocksFor(Func<FinanceFaqItem, bool>? include, params string[] screens)
    {
        // The seen set dedupes across screens, so a question listed under two screens appears
        // once, at its first position.
        var seen = new HashSet<string>();
        return screens
            .SelectMany(ItemsFor)
            .Where(i => seen.Add(i.Id) && (include == null || include(i)))
            .Select(ToBlock)
            .ToArray();
    }

    /// <summary>
    /// همه پرسش های پرتکرار مالی، با همان دسته بندی، برای نقش داده شده. پرسش هایی که نقش
    /// نباید ببیند حذف می شوند و گروه های خالی نمی آیند.
    /// </summary>
    public static HelpArticle Article(string? role)
    {
        var blocks = new List<HelpBlock>();
        foreach (var group in Groups)
        {
            // Filtering happens before the heading is added, which keeps a group with no visible
            // questions from leaving a bare heading.
            var items = group.Items.Where(i => ShowsTo(i, role)).ToArray();
            if (items.Length == 0) continue;
            blocks.Add(HelpBlock.Heading(group.Title));
            blocks.AddRange(items.Select(ToBlock));
        }

        // The custom-role note is added after all groups, so it always comes last in the article.
        if (RoleAccess.IsCustomRole(RoleAccess.NormalizeRole(role)))
            blocks.Add(HelpBlock.Tip(
                "سطح دسترسی شما را مدیر کلینیک تعیین کرده است. اگر بخشی را روی صفحه نمی بینید، خراب نیست: برای شما فعال نشده."));

        return new HelpArticle(Title, Intro, blocks);
    }

    // ---------------------------------------------------------------- پرونده JSON

    private sealed class Data
    {
        /// <summary>
        /// Empty defaults keep a missing key in the file from producing null collections or text
        /// further down.
        /// </summary>
        public string Title { get; set; } = "";
        public string Intro { get; set; } = "";
        public List<GroupDto> Groups { get; set; } = new();
        public Dictionary<string, HintDto> Hints { get; set; } = new();
    }

    private sealed class GroupDto
    {
        public string Id { get; set; } = "";
        public string Title { get; set; } = "";
        public List<ItemDto> Items { get; set; } = new();
    }

    private sealed class ItemDto
    {
        public string Id { get; set; } = "";
        public string Q { get; set; } = "";
        public string A { get; set; } = "";
        public string Example { get; set; } = "";
        /// <summary>
        /// Note, App and Windows may be absent; WindowsAnswer drops any that are null or
        /// whitespace.
        /// </summary>
        public string? Note { get; set; }
        public string? App { get; set; }
        public string? Windows { get; set; }
    }

    private sealed class HintDto
    {
        public string Text { get; set; } = "";
        public List<string> Faq { get; set; } = new();
    }

    /// <summary>محتوای خوانده شده از پرونده جاسازی شده.</summary>
    private sealed record Loaded(
        string Title,
        string Intro,
        IReadOnlyList<FinanceFaqGroup> Groups,
        IReadOnlyDictionary<string, FinanceHint> Hints,
        IReadOnlyDictionary<string, FinanceFaqItem> ById);
}
