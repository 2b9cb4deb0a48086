/*
 * Shows one psychological test report in a right-to-left window. On load it checks the role,
 * fetches the report brief for the instance id, and then shows a scoring-issue notice, a failure
 * message or a stack of cards built from the brief, the clinical review, the approved
 * interpretation, attachments, answers and client questions. LoadAsync is the only path that
 * fetches data, and a version counter lets only the newest load, and no load after Close, change
 * the UI. Print, review and attachment actions use the brief kept by the last successful load and
 * report failures on the status line instead of throwing.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.Json;
using ClinicManager.Api;
using Microsoft.Win32;
using WpfControl = System.Windows.Controls.Control;
using WpfButton = System.Windows.Controls.Button;
using WpfBrushes = System.Windows.Media.Brushes;
using WpfColor = System.Windows.Media.Color;
using WpfComboBox = System.Windows.Controls.ComboBox;

namespace ClinicManager.App.Views.Clients;

public sealed class PsychReportWindow : System.Windows.Window
{
    private readonly IApiClient _api;
    private readonly int _instanceId;
    /// <summary>
    /// Passed to PsychReportPresentation to decide reading, printing and review rights.
    /// </summary>
    private readonly string _role;
    /// <summary>
    /// Holds every report card inside the scroll area; each load clears it and rebuilds it.
    /// </summary>
    private readonly System.Windows.Controls.StackPanel _cards = new()
    {
        Name = "ReportCards",
        Margin = new(20),
        MaxWidth = 980
    };
    /// <summary>
    /// The single status line, also used for download, browser and print failures.
    /// </summary>
    private readonly System.Windows.Controls.TextBlock _status = PsychBriefCards.Text("در حال خواندن گزارش…", 12, "TextSecondaryBrush");
    private readonly WpfButton _retry = Action("دوباره تلاش کنید");
    private readonly WpfButton _review = Action("بررسی و یادداشت بالینی");
    private readonly WpfButton _print = Action("چاپ / ذخیره PDF");
    /// <summary>
    /// Set only when a load reaches "ready"; Print and OpenReview do nothing while it is null.
    /// </summary>
    private PsychReportBrief? _brief;
    /// <summary>
    /// Raised by each load and by Close; code after an await compares its captured value and
    /// returns on mismatch. Example: Retry is clicked while load 1 is pending, so load 2 sets this
    /// to 2; when load 1's fetch returns, 1 != 2 and it leaves the UI alone.
    /// </summary>
    private int _loadVersion;
    /// <summary>
    /// Takes "loading", "forbidden", "needs_review", "ready" or "failed", all set in LoadAsync.
    /// </summary>
    public string State { get; private set; } = "loading";

    public PsychReportWindow(IApiClient api, int instanceId, string role)
    {
        _api = api; _instanceId = instanceId; _role = role;
        Title = "گزارش آزمون";
        Width = 1000; Height = 800; MinWidth = 360; MinHeight = 320;
        FlowDirection = System.Windows.FlowDirection.RightToLeft;
        FontFamily = new System.Windows.Media.FontFamily("Yekan Bakh, Tahoma");
        WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
        PsychBriefCards.Token(this, BackgroundProperty, "BackgroundBrush");
        // Toolbar and status card dock at the top; the scroll viewer is added last so the
        // DockPanel fills the remaining space with it.
        System.Windows.Controls.DockPanel root = new();
        System.Windows.Controls.WrapPanel bar = new() { Margin = new System.Windows.Thickness(20, 12, 20, 12) };
        bar.Children.Add(_print); bar.Children.Add(_review); bar.Children.Add(_retry);
        var back = Action("بازگشت"); back.Click += (_, _) => Close(); bar.Children.Add(back);
        System.Windows.Controls.DockPanel.SetDock(bar, System.Windows.Controls.Dock.Top); root.Children.Add(bar);
        var status = PsychBriefCards.Card(_status); status.Padding = new(14, 6, 14, 6); status.Margin = new(20, 0, 20, 0);
        System.Windows.Controls.DockPanel.SetDock(status, System.Windows.Controls.Dock.Top); root.Children.Add(status);
        System.Windows.Controls.ScrollViewer scroll = new()
        {
            Content = _cards,
            VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Disabled
        };
        root.Children.Add(scroll);
        Content = root;
        // Print, review and retry stay hidden until a load decides which apply; the back button is
        // always shown.
        _print.Visibility = _review.Visibility = _retry.Visibility = System.Windows.Visibility.Collapsed;
        _retry.Click += async (_, _) => await LoadAsync();
        _print.Click += (_, _) => Print();
        _review.Click += (_, _) => OpenReview();
        // Fetching starts once the window is loaded, not in the constructor.
        Loaded += async (_, _) => await LoadAsync();
        // Bumping the version on close makes any pending load drop its result.
        Closed += (_, _) => _loadVersion++;
    }

    /// <summary>
    /// Builds a toolbar-style button whose style is a resource reference, so it follows the current
    /// theme resources.
    /// </summary>
    private static WpfButton Action(string title)
    {
        WpfButton b = new() { Content = title, Padding = new(16, 8, 16, 8), Margin = new(0, 0, 8, 6), MinHeight = 40 };
        b.SetResourceReference(System.Windows.FrameworkElement.StyleProperty, "ButtonSecondary");
        return b;
    }

    /// <summary>
    /// Resets cards, brief, state and buttons before the first await, so stale content never stays
    /// visible next to a new load.
    /// </summary>
    public async Task LoadAsync()
    {
        int version = ++_loadVersion;
        _brief = null;
        _cards.Children.Clear();
        State = "loading"; _status.Text = "در حال خواندن گزارش…";
        _print.Visibility = _review.Visibility = _retry.Visibility = System.Windows.Visibility.Collapsed;
        // The role check runs before any network call; a forbidden result leaves Retry hidden
        // because retrying cannot help.
        if (!PsychReportPresentation.CanRead(_role))
        {
            State = "forbidden"; _status.Text = "اجازه دیدن گزارش بالینی را ندارید."; return;
        }
        try
        {
            var brief = await _api.GetPsychReportBriefAsync(_instanceId);
            // A newer load or a closed window has taken over, so this result is discarded.
            if (version != _loadVersion) return;
            // A missing brief or one for another instance becomes InvalidDataException and ends in
            // the "failed" branch below.
            if (brief is null || brief.Id != _instanceId.ToString(CultureInfo.InvariantCulture)) throw new InvalidDataException();
            // Any non-null scoring issue stops normal display. Its text is used only when it is an
            // object with a string "message"; otherwise the default notice is shown.
            if (brief.ScoringIssue is { ValueKind: not JsonValueKind.Null })
            {
                State = "needs_review";
                _status.Text = brief.ScoringIssue is { ValueKind: JsonValueKind.Object } issue &&
                    issue.TryGetProperty("message", out var text) && text.ValueKind == JsonValueKind.String
                        ? text.GetString() ?? "نتیجه آزمون نیاز به بررسی دارد."
                        : "نتیجه آزمون نیاز به بررسی دارد.";
                _retry.Visibility = System.Windows.Visibility.Visible;
                // A visible safety message is still shown in this branch; Retry is offered but
                // print and review are not.
                if (brief.Safety is { Show: true } issueSafety && !string.IsNullOrWhiteSpace(issueSafety.Message))
                    _cards.Children.Add(PsychBriefCards.Section("پیام ایمنی و مراقبت", [issueSafety.Message]));
                return;
            }
            // Briefs that fail the contract check are treated like malformed data and end as
            // "failed".
            if (!PsychReportContract.IsDisplayable(brief)) throw new InvalidDataException();
            _brief = brief;
            State = "ready";
            _status.Text = "گزارش از مرکز دریافت شد.";
            foreach (var card in PsychBriefCards.Brief(brief, false)) _cards.Children.Add(card);
            AddClinical(brief);
            _print.Visibility = PsychReportPresentation.CanPrint(_role) ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            // The review queue only decides whether the review button shows: it appears only if
            // CanReview accepts the role together with whether this instance is in the queue. A
            // queue failure hides the button but keeps the report.
            try
            { var queue = await _api.GetPsychReportQueueAsync(); if (version != _loadVersion) return; _review.Visibility = PsychReportPresentation.CanReview(_role, queue?.Exists(q => q.Id == _instanceId) == true) ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed; }
            catch { if (version == _loadVersion) _review.Visibility = System.Windows.Visibility.Collapsed; }
        }
        catch (Exception exception)
        {
            // Handles both API errors and the InvalidDataException thrown above, but only for the
            // current load.
            if (version != _loadVersion) return;
            _brief = null; _cards.Children.Clear();
            State = "failed"; _status.Text = PsychReportPresentation.FailureMessage(exception);
            _retry.Visibility = System.Windows.Visibility.Visible;
        }
    }

    /// <summary>
    /// Appends cards in a fixed order: norm source, review disclosure, clinical review, paid report
    /// or its placeholder, clinical note, answers, then client questions.
    /// </summary>
    private void AddClinical(PsychReportBrief brief)
    {
        if (!string.IsNullOrWhiteSpace(brief.Norm))
            _cards.Children.Add(PsychBriefCards.Section("منبع نمره‌ها و محدوده‌ها", [brief.Norm]));
        if (brief.Offer.ClinicalReviewRequired)
            _cards.Children.Add(PsychBriefCards.Section("محدودیت و شرط مرور بالینی",
                [brief.Offer.ClinicalReviewDisclosure]));
        // The top-level review takes precedence; the one inside the full report is the fallback.
        var review = brief.ClinicalReview ?? brief.Full?.ClinicalReview;
        foreach (var section in ClinicalReviewSections(review))
            _cards.Children.Add(PsychBriefCards.Section(section.Title, section.Paragraphs));
        // The approved interpretation needs a price above zero, the "ready" state and a full
        // report with an approval time. Otherwise a paid offer gets a placeholder, and a free
        // offer gets neither.
        if (brief.Offer.Price > 0 && brief.Offer.State == "ready" &&
            brief.Full is { ApprovedAt: not null } full)
        {
                _cards.Children.Add(PsychBriefCards.Section("تفسیر کامل تاییدشده",
    ["روان‌سنج: " + full.ApprovedBy, "تاریخ تایید: " + PsychReportPresentation.Date(full.ApprovedAt)]));
                foreach (var section in ApprovedSections(full))
                    _cards.Children.Add(PsychBriefCards.Section(section.Title, section.Paragraphs));
                if (full.Attachments.Count > 0)
                {
                    System.Windows.Controls.StackPanel files = new();
                    files.Children.Add(PsychBriefCards.Text("پیوست‌ها", 15, "TextPrimaryBrush", true));
                    foreach (var file in full.Attachments)
                    {
                        System.Windows.Controls.WrapPanel item = new();
                        item.Children.Add(PsychBriefCards.Text(file.Name + " • " +
                            PsychReportPresentation.Number(file.Size / 1024.0) + " کیلوبایت", 13, "TextPrimaryBrush"));
                        WpfButton open = Action("باز کردن"),
                            save = Action("دانلود");
                        // Each handler passes its own button, so only that button is disabled
                        // while its download runs.
                        open.Click += async (_, _) => await DownloadAsync(file, true, open);
                        save.Click += async (_, _) => await DownloadAsync(file, false, save);
                        item.Children.Add(open); item.Children.Add(save); files.Children.Add(item);
                    }
                    _cards.Children.Add(PsychBriefCards.Card(files));
                }
        }
        else if (brief.Offer.Price > 0)
        {
            _cards.Children.Add(PsychBriefCards.Section("گزارش تفصیلی",
                ["گزارش تفصیلی پس از پرداخت هزینه و بررسی و تأیید روان‌سنج در دسترس قرار می‌گیرد."]));
        }

        // The note is suppressed whenever a paid, ready offer has any full report, even one
        // without an approval time, which is looser than the condition above.
        if (!(brief.Offer.Price > 0 && brief.Offer.State == "ready" && brief.Full is not null) &&
            brief.ClinicalNote is { } clinicalNote && !string.IsNullOrWhiteSpace(clinicalNote.Text))
        {
            _cards.Children.Add(PsychBriefCards.Section(
                clinicalNote.Historical ? "یادداشت بالینی تأییدشده پیشین — تأیید هنجار نیست" : "نظر بالینی مستقل روان‌سنج",
                [clinicalNote.Text, clinicalNote.ApprovedBy + " • " + PsychReportPresentation.Date(clinicalNote.ApprovedAt)]));
        }
        // Answers sit in a collapsed expander; answers flagged as a risk use the error brush and
        // get an extra safety marker.
        if (brief.Answers.Count > 0)
        {
            System.Windows.Controls.StackPanel stack = new();
            foreach (var answer in brief.Answers)
            {
                var block = PsychBriefCards.Text(answer.N + ". " + answer.Text + "\nپاسخ: " + answer.Answer +
                    (answer.Risk ? " • نیازمند بررسی ایمنی" : ""), 13,
                    answer.Risk ? "ErrorTextBrush" : "TextPrimaryBrush");
                stack.Children.Add(block);
            }
            System.Windows.Controls.Expander expander = new()
            {
                Header = "مشاهده سوالات و پاسخ‌های مراجع",
                Content = stack
            };
            PsychBriefCards.Token(expander, WpfControl.ForegroundProperty, "TextPrimaryBrush");
            _cards.Children.Add(PsychBriefCards.Card(expander));
        }
        // Each client question becomes its own card; a blank answer shows a waiting text.
        foreach (var question in brief.Questions.Items)
            _cards.Children.Add(PsychBriefCards.Section("سوال مراجع", [question.Text,
                "تاریخ: " + PsychReportPresentation.Date(question.AskedAt),
                "پاسخ روان‌سنج: " + (string.IsNullOrWhiteSpace(question.Answer) ? "منتظر پاسخ" : question.Answer)]));
    }

    /// <summary>
    /// Lazy iterator, so the checks run only when enumerated. It yields nothing unless the review
    /// has a signing time, a non-blank signer and attestation.
    /// </summary>
    public static IEnumerable<(string Title, IEnumerable<string> Paragraphs)> ClinicalReviewSections(
        PsychClinicalReview? review)
    {
        if (review?.SignedAt is null || string.IsNullOrWhiteSpace(review.SignedBy) || !review.Attested)
            yield break;

        string[] sections = [
            review.ReviewedMaterial,
            review.FormLimitations,
            review.IndividualObservations,
            review.NextSteps
        ];
        // All four texts must be at least 20 characters after trimming and differ from each other
        // under ordinal comparison. If NextSteps trims to the same text as ReviewedMaterial,
        // Distinct counts 3 and no section is produced.
        if (sections.Any(text => string.IsNullOrWhiteSpace(text) || text.Trim().Length < 20) ||
            sections.Select(text => text.Trim()).Distinct(StringComparer.Ordinal).Count() != 4)
            yield break;

        yield return ("مرور بالینی مستقل متخصص", [review.SignedBy + " • " + PsychReportPresentation.Date(review.SignedAt),
            "نسخه فرم: " + review.InstrumentVersion,
            "این نوشته نظر اختصاصی متخصص است. امضای آن، هنجار، ترجمه یا راهنمای تأییدنشده را اعتبارسنجی نمی‌کند."]);
        // This extra section appears only for the "stored_version_only" binding value.
        if (review.FormBinding == "stored_version_only")
            yield return ("پیوند با نسخه پاسخ‌داده‌شده", [
                "نتیجه به نسخه ذخیره‌شده متصل است؛ اثر انگشت جداگانه زمان پاسخ‌گویی در سابقه موجود نیست."]);
        yield return ("مواد و منابع بررسی‌شده", [review.ReviewedMaterial]);
        yield return ("محدودیت‌های فرم و برداشت از نمره", [review.FormLimitations]);
        yield return ("مشاهدات اختصاصی درباره فرد و زمینه", [review.IndividualObservations]);
        yield return ("گام‌های بعدی و پرسش‌های پیگیری", [review.NextSteps]);
    }

    /// <summary>
    /// Yields titled paragraph groups for an approved full report, with the summary always first.
    /// </summary>
    public static IEnumerable<(string Title, IEnumerable<string> Paragraphs)> ApprovedSections(
        PsychReportFull full, bool includeClosing = true)
    {
        yield return ("خلاصه نتیجه", [full.Summary]);
        // Explicit sections take the place of the single interpretation text, which is only a
        // fallback when there are none.
        if (full.Sections.Count > 0)
            foreach (var group in full.Sections) yield return (group.Title, group.Paragraphs);
        else if (!string.IsNullOrWhiteSpace(full.Interpretation))
            yield return ("راهنمای خواندن نتیجه", [full.Interpretation]);
        if (!string.IsNullOrWhiteSpace(full.DomainNotice))
            yield return ("راهنمای بخش‌های نتیجه", [full.DomainNotice]);
        // Glossary domains show only their meaning. Others show ValueText or value plus unit, an
        // optional min-to-max range, then meaning and range note.
        foreach (var domain in full.Domains)
            yield return (domain.Label,
                domain.Presentation == "glossary"
                    ? [domain.Meaning]
                    : [(!string.IsNullOrWhiteSpace(domain.ValueText) ? domain.ValueText : PsychReportPresentation.Number(domain.Value) + " " + domain.Unit) +
                        (domain.ShowRange ? "؛ دامنه " + PsychReportPresentation.Number(domain.Min) + " تا " + PsychReportPresentation.Number(domain.Max) : ""),
                    domain.Meaning, domain.RangeNote]);
        if (full.Notes.Count > 0) yield return ("محدودیت‌های خواندن نتیجه", full.Notes.Select(n => "• " + n));
        if (full.Recommendations.Count > 0) yield return ("گام‌های پیشنهادی", full.Recommendations.Select(n => "• " + n));
        if (full.ConsultationQuestions.Count > 0)
            yield return ("پرسش‌هایی برای جلسه مشاوره",
                full.ConsultationQuestions.Select(n => "• " + n));
        if (!string.IsNullOrWhiteSpace(full.Opinion))
            yield return (full.OpinionHistorical ? "یادداشت بالینی تأییدشده پیشین — تأیید هنجار نیست" : "نظر بالینی مستقل روان‌سنج", [full.Opinion]);
        // With includeClosing false the sources and version blocks are left out, but legacy
        // addenda are still yielded.
        if (includeClosing)
        {
            if (full.Sources.Count > 0)
                yield return ("منابع و محدوده استناد",
                    full.Sources.SelectMany(source => new[] { source.Title + " — " + source.Url, source.Claim })
                        .Append(full.EvidenceScope));
            yield return ("نسخه گزارش", new[] {
                "نسخه فرم: " + full.DefinitionVersion + " • شناسه منابع: " + full.EvidenceVersion + " • بهپاد"});
        }
        // Each addendum starts with approver and date, then one line per content value: arrays are
        // joined with "؛ " and other values use ToString.
        foreach (var addendum in full.LegacyAddenda)
        {
            yield return (addendum.Label,
                new[] { addendum.ApprovedBy + " • " + PsychReportPresentation.Date(addendum.ApprovedAt) }.Concat(
                    addendum.Content.Values.Select(value => value.ValueKind == JsonValueKind.Array
                        ? string.Join("؛ ", value.EnumerateArray().Select(item => item.GetString()))
                        : value.ToString())));
        }
    }

    /// <summary>
    /// Disables the clicked button for the whole operation; finally re-enables it, including when
    /// the save dialog is cancelled.
    /// </summary>
    private async Task DownloadAsync(PsychReportAttachment file, bool open, WpfButton button)
    {
        button.IsEnabled = false;
        try
        {
            // The attachment id must parse to a positive integer before any request is made.
            if (!int.TryParse(file.Id, out var id) || id <= 0) throw new InvalidDataException();
            // GetFileName drops any directory part of the server-supplied name before it is used
            // as the suggested save name.
            string safeName = Path.GetFileName(file.Name);
            string ext = Path.GetExtension(safeName).ToLowerInvariant();
            // Only these five extensions are accepted; anything else goes to the shared failure
            // message.
            if (ext is not (".pdf" or ".png" or ".jpg" or ".jpeg" or ".docx")) throw new InvalidDataException();
            string destination;
            if (open)
            {
                // Opening writes into a fresh GUID-named temp folder with a fixed file name plus
                // the extension, so repeated opens never overwrite each other.
                string folder = Path.Combine(Path.GetTempPath(), "renmeren-psych-reports", Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(folder);
                destination = Path.Combine(folder, "پیوست" + ext);
            }
            else
            {
                var dialog = new SaveFileDialog { FileName = safeName, DefaultExt = ext, Filter = "فایل پیوست|*" + ext };
                // A cancelled dialog returns before any download.
                if (dialog.ShowDialog(this) != true) return;
                destination = dialog.FileName;
            }
            var bytes = await _api.DownloadPsychReportAttachmentAsync(id);
            // Empty files and files over 10 MiB (10,485,760 bytes) are rejected before anything is
            // written.
            if (bytes.Length == 0 || bytes.Length > 10 * 1024 * 1024) throw new InvalidDataException();
            await File.WriteAllBytesAsync(destination, bytes);
            // Shell execution opens the written file with the system's default handler for its
            // extension.
            if (open) Process.Start(new ProcessStartInfo(destination) { UseShellExecute = true });
        }
        catch { _status.Text = "پیوست دریافت نشد. اتصال و دسترسی خود را بررسی کنید و دوباره تلاش کنید."; }
        finally { button.IsEnabled = true; }
    }
    private void OpenReview()
    {
        // Repeats the load outcome checks, so a click does nothing unless a brief is loaded and
        // the button is visible.
        if (_brief is null || _review.Visibility != System.Windows.Visibility.Visible) return;
        try { Process.Start(new ProcessStartInfo(PsychReportPresentation.ReviewUri(_instanceId).AbsoluteUri) { UseShellExecute = true }); }
        catch { _status.Text = "مرورگر باز نشد. صفحه آزمون‌ها را در اپ بهپاد باز کنید."; }
    }

    private void Print()
    {
        // Rechecks the print right for the role in addition to the button's visibility, then hands
        // the kept brief to PsychTestResultReport.
        if (_brief is null || !PsychReportPresentation.CanPrint(_role)) return;
        try { PsychTestResultReport.PrintBrief(_brief, _role); }
        catch { _status.Text = "چاپ گزارش انجام نشد. چاپگر یا مسیر ذخیره PDF را بررسی کنید."; }
    }
}
