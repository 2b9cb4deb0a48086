/*
 * Builds a printable right-to-left FlowDocument of a client's record by appending blocks in call
 * order: a letterhead band, a general-information page, and, only when confidential content is
 * requested, an assessment and psychometric-test page and a SOAP session page. Each confidential
 * page starts on a new printed page. Build is the single entry point. The private helpers each
 * append to the same document and share the static frozen brushes. AddSection adds nothing for
 * blank text, so missing narratives leave no empty headings. When confidential content is
 * excluded, Build returns right after a notice and never reads the assessment, SOAP or test
 * arguments.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ClinicManager.Core.Enums;
using ClinicManager.Core.Helpers;
using ClinicManager.Core.Models;
using ClinicManager.Core.Time;

namespace ClinicManager.App.Views.Clients;

/// <summary>
/// Renders a client's standard record (pages 1–3) as a FlowDocument for printing.
/// It carries unstructured narratives from the standard record, so the content goes
/// in as text.
/// </summary>
public static class StandardRecordReport
{
    // Brushes are parsed and frozen once.
    private static readonly Brush AccentBrush = MakeBrush("#0F766E");
    private static readonly Brush AccentDarkBrush = MakeBrush("#134E4A");
    private static readonly Brush BandBgBrush = MakeBrush("#F0FDFA");
    private static readonly Brush BandBorderBrush = MakeBrush("#99F6E4");
    private static readonly Brush LabelBrush = MakeBrush("#64748B");
    /// <summary>
    /// The three confidential brushes form one visual style. It is reused for confidential page
    /// titles, the omission notice, the test-fetch failure banner, missing-result notes and
    /// risk-flag banners.
    /// </summary>
    private static readonly Brush ConfidentialBandBrush = MakeBrush("#FDF2F8");
    private static readonly Brush ConfidentialBorderBrush = MakeBrush("#F9A8D4");
    private static readonly Brush ConfidentialTextBrush = MakeBrush("#9D174D");

    /// <summary>
    /// The converter parses the string, and the null-forgiving cast relies on every hex literal
    /// above being valid. Freezing makes each brush immutable, so one instance can be shared by
    /// every document this class builds.
    /// </summary>
    private static Brush MakeBrush(string hex)
    {
        var brush = (Brush)new BrushConverter().ConvertFromString(hex)!;
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Compose the full document. When <paramref name="includeConfidential"/> is false,
    /// the assessment/test page and the session-report page are left out and a notice
    /// is printed in their place, so the omission is visible rather than silent.
    /// </summary>
    public static FlowDocument Build(Client client, string clinicName, byte[]? logo, ClientAssessment? assessment, IReadOnlyList<SoapEntry> soap, PsychTestFetchResult psychTests, bool includeConfidential)
    {
        // ColumnWidth at double.MaxValue keeps the content in a single column across the page
        // width. RightToLeft lays out the Persian text and mirrors the layout to match.
        var doc = new FlowDocument
        {
            FlowDirection = FlowDirection.RightToLeft,
            FontFamily = new FontFamily("B Nazanin, IRANSans, Segoe UI"),
            PagePadding = new Thickness(44),
            ColumnWidth = double.MaxValue,
        };

        // The letterhead is added first so it heads page one. The page-one title does not request
        // a page break.
        AddLetterhead(doc, client, clinicName, logo);

        // --- صفحه 1: identity, personal status, family, illness history, complaints
        AddPageTitle(doc, "صفحه‌ی ۱ — اطلاعات عمومی", breakBefore: false);
        // Optional free-text fields go through Dash, so a blank value prints as a dash instead of
        // an empty slot after its label.
        AddFieldGroup(doc, "هویت",
            ("نام", client.FullName),
            ("شماره پرونده", client.DisplayFileNumber),
            ("کد ملی", Dash(client.NationalId)),
            ("تلفن", Dash(client.Phone)),
            ("جنسیت", client.GenderDisplay),
            ("سن", AgeText(client.BirthDate)),
            ("نشانی", Dash(client.Address)));
        AddFieldGroup(doc, "وضعیت شخصی",
            ("تأهل", MaritalText(client.MaritalStatus)),
            ("تحصیلات", ClinicOptions.EducationDisplay(client.EducationLevel)),
            ("شغل", Dash(client.Occupation)),
            ("تعداد فرزند", client.ChildrenCount?.ToString() ?? "—"));
        // AddFamily and AddIllness add nothing, not even a heading, when their parsed lists are
        // empty.
        AddFamily(doc, client);
        AddIllness(doc, client);
        // Each of these three sections disappears entirely when its text is null or whitespace.
        AddSection(doc, "شکایت اصلی", client.ChiefComplaint);
        AddSection(doc, "سابقه پزشکی", client.MedicalHistory);
        AddSection(doc, "سابقه دارویی", client.MedicationHistory);

        // This early return means pages 2 and 3 are never built. The assessment, SOAP and test
        // arguments are not touched in this case.
        if (!includeConfidential)
        {
            doc.Blocks.Add(new Paragraph
            {
                Background = ConfidentialBandBrush,
                BorderBrush = ConfidentialBorderBrush,
                BorderThickness = new Thickness(0, 0, 3, 0),
                Padding = new Thickness(10, 8, 10, 8),
                Margin = new Thickness(0, 18, 0, 0),
                FontSize = 11.5,
                Inlines =
                {
                    new Italic(new Run("بخش‌های ۲ (ارزیابی/تشخیص) و ۳ (گزارش‌های جلسات) محرمانه‌اند و فقط برای درمانگر در دسترس‌اند."))
                    {
                        Foreground = ConfidentialTextBrush,
                    },
                },
            });
            return doc;
        }

        // --- صفحه 2: clinical assessment + psychometric test results. Confidential.
        AddPageTitle(doc, "صفحه‌ی ۲ — ارزیابی و تشخیص (محرمانه)", breakBefore: true, confidential: true);
        // With a null assessment, every one of these calls receives null, so AddSection skips them
        // all. The page then holds only the title, the placeholder below and the test results.
        AddSection(doc, "شکایت اصلی (C.C.)", assessment?.ChiefComplaint);
        AddSection(doc, "شرح حال بیماری فعلی", assessment?.PresentIllness);
        AddSection(doc, "تاریخچه روانپزشکی", assessment?.PsychiatricHistory);
        AddSection(doc, "وضعیت طبی", assessment?.MedicalStatus);
        AddSection(doc, "ژنوگرام / سابقه خانوادگی", assessment?.FamilyHistory);
        AddSection(doc, "تاریخچه رشدی / اجتماعی", assessment?.DevelopmentalHistory);
        AddSection(doc, "آزمون‌ها و نتایج", assessment?.TestsResults);
        AddSection(doc, "معاینه وضعیت روانی (MSE)", assessment?.MentalStatusExam);
        AddSection(doc, "تشخیص افتراقی", assessment?.DifferentialDiagnosis);
        AddSection(doc, "تشخیص نهایی (DSM)", assessment?.FinalDiagnosis);
        AddSection(doc, "فرمول‌بندی", assessment?.Formulation);
        AddSection(doc, "برنامه درمانی", assessment?.TreatmentPlan);
        // The placeholder appears only when no assessment record exists. An existing record whose
        // fields are all blank produces neither sections nor this placeholder.
        if (assessment is null)
        {
            doc.Blocks.Add(new Paragraph(new Run("— ارزیابی هنوز ثبت نشده —")) { Foreground = Brushes.Gray, FontSize = 12 });
        }
        // Test results always follow the assessment narratives on page 2, whether or not an
        // assessment exists.
        AddPsychTests(doc, psychTests);

        // --- صفحه 3: SOAP per-session reports
        AddPageTitle(doc, "صفحه‌ی ۳ — گزارش‌های جلسات (SOAP، محرمانه)", breakBefore: true, confidential: true);

        // An empty SOAP list prints a single grey placeholder. Otherwise each entry gets a banded
        // header followed by its fields.
        if (soap.Count == 0)
        {
            doc.Blocks.Add(new Paragraph(new Run("— گزارش جلسه‌ای ثبت نشده —")) { Foreground = Brushes.Gray, FontSize = 12 });
        }
        else
        {
            foreach (var entry in soap)
            {
                // The session header brushes are parsed fresh for each entry rather than taken
                // from the static fields.
                var sessionBox = new Paragraph(new Bold(new Run(entry.SessionLabel)))
                {
                    FontSize = 13,
                    Foreground = (Brush)new BrushConverter().ConvertFromString("#5B21B6")!,
                    Background = (Brush)new BrushConverter().ConvertFromString("#F5F3FF")!,
                    Padding = new Thickness(8, 4, 8, 4),
                    Margin = new Thickness(0, 14, 0, 4),
                };
                doc.Blocks.Add(sessionBox);

                foreach (var f in entry.Fields)
                {
                    // Fields with blank values are skipped by AddSection, so a session whose
                    // fields are all blank shows only its label band. The indent of 14 sets the
                    // fields apart under the header.
                    AddSection(doc, f.Label, f.Value, indent: 14);
                }
            }
        }

        return doc;
    }

    /// <summary>
    /// The letterhead band: optional logo, clinic name, the record's subtitle, and the
    /// client's name and file number.
    /// </summary>
    private static void AddLetterhead(FlowDocument doc, Client client, string clinicName, byte[]? logo)
    {
        // A one-row, one-column table with a star-width column is used as a full-width band. The
        // cell supplies the dark background and padding that a paragraph alone would not frame the
        // same way.
        var letterhead = new Table { CellSpacing = 0, Margin = new Thickness(0, 0, 0, 14) };
        letterhead.Columns.Add(new TableColumn { Width = new GridLength(1, GridUnitType.Star) });
        var rowGroup = new TableRowGroup();
        letterhead.RowGroups.Add(rowGroup);
        var row = new TableRow();
        rowGroup.Rows.Add(row);

        var cell = new TableCell
        {
            Background = AccentDarkBrush,
            Padding = new Thickness(18, 14, 18, 14),
            BorderThickness = new Thickness(0),
        };
        row.Cells.Add(cell);

        if (logo is not null && ImageValidation.IsSupportedImage(logo))
        {
            try
            {
                // IsSupportedImage only checks the header; a full decode can still fail
                // (corrupt or truncated file) — skip the logo rather than fail the whole print.
                var bmp = new BitmapImage();
                // OnLoad makes EndInit read all pixel data at once. That lets the MemoryStream be
                // disposed at the end of the using block. Freezing then makes the bitmap
                // immutable.
                using (var ms = new MemoryStream(logo))
                {
                    bmp.BeginInit();
                    bmp.CacheOption = BitmapCacheOption.OnLoad;
                    bmp.StreamSource = ms;
                    bmp.EndInit();
                    bmp.Freeze();
                }
                // The image is forced to LeftToRight so the right-to-left document does not mirror
                // the logo. A fixed height of 46 with Uniform stretch keeps the aspect ratio.
                var logoPara = new Paragraph(new InlineUIContainer(new Image { Source = bmp, Height = 46, Stretch = Stretch.Uniform, FlowDirection = FlowDirection.LeftToRight }))
                {
                    TextAlignment = TextAlignment.Center,
                    Margin = new Thickness(0, 0, 0, 6),
                };
                cell.Blocks.Add(logoPara);
            }
            catch
            {
                // Best-effort — the letterhead stays text-only.
            }
        }

        // The clinic name is printed as given, centered in white on the dark band.
        cell.Blocks.Add(new Paragraph(new Run(clinicName))
        {
            FontSize = 18,
            FontWeight = FontWeights.Bold,
            Foreground = Brushes.White,
            TextAlignment = TextAlignment.Center,
            Margin = new Thickness(0),
        });
        cell.Blocks.Add(new Paragraph(new Run("پرونده روانشناختی استاندارد (سازمان بهزیستی)"))
        {
            FontSize = 12.5,
            Foreground = (Brush)new BrushConverter().ConvertFromString("#99F6E4")!,
            TextAlignment = TextAlignment.Center,
            Margin = new Thickness(0, 4, 0, 0),
        });
        // The meta line puts the client's name and file number on one centered line, separated by
        // a run of spaces.
        var meta = new Paragraph
        {
            FontSize = 11,
            Foreground = (Brush)new BrushConverter().ConvertFromString("#CCFBF1")!,
            TextAlignment = TextAlignment.Center,
            Margin = new Thickness(0, 8, 0, 0),
            Inlines = { new Run("مراجع: " + client.FullName + "      شماره پرونده: " + client.DisplayFileNumber) },
        };
        cell.Blocks.Add(meta);

        // The table is appended only after the cell is fully populated. This keeps the letterhead
        // above all page-one content.
        doc.Blocks.Add(letterhead);
    }

    /// <summary>
    /// When breakBefore is true, the top margin is 0 because the title opens a fresh page.
    /// Otherwise it is 6. For example, the page-one title gets 6 and the page-2 and page-3 titles
    /// get 0.
    /// </summary>
    private static void AddPageTitle(FlowDocument doc, string title, bool breakBefore, bool confidential = false)
    {
        doc.Blocks.Add(new Paragraph(new Bold(new Run(title)))
        {
            FontSize = 15,
            BreakPageBefore = breakBefore,
            Foreground = confidential ? ConfidentialTextBrush : AccentBrush,
            Background = confidential ? ConfidentialBandBrush : BandBgBrush,
            Margin = new Thickness(0, breakBefore ? 0 : 6, 0, 10),
            BorderBrush = confidential ? ConfidentialBorderBrush : BandBorderBrush,
            BorderThickness = new Thickness(0, 0, 3, 0),
            Padding = new Thickness(10, 6, 10, 6),
        });
    }

    /// <summary>
    /// A group of label→value pairs laid out as one paragraph, one pair per line.
    /// </summary>
    private static void AddFieldGroup(FlowDocument doc, string title, params (string Label, string? Value)[] fields)
    {
        // Unlike AddSection, this always adds the heading and every pair, even when a value is
        // blank. Callers therefore pre-fill blanks with a dash.
        doc.Blocks.Add(SectionTitle(title));
        var p = new Paragraph
        {
            FontSize = 12,
            Margin = new Thickness(0, 0, 0, 6),
            LineHeight = 20,
        };
        for (var i = 0; i < fields.Length; i++)
        {
            p.Inlines.Add(new Run(fields[i].Label + ": ") { Foreground = LabelBrush, FontWeight = FontWeights.SemiBold });
            p.Inlines.Add(new Run(fields[i].Value));
            // A LineBreak goes between pairs but not after the last one. The seven identity pairs
            // therefore yield six breaks.
            if (i < fields.Length - 1)
            {
                p.Inlines.Add(new LineBreak());
            }
        }
        doc.Blocks.Add(p);
    }

    /// <summary>
    /// Each call returns a new paragraph, so AddSection can overwrite its Margin without affecting
    /// other headings.
    /// </summary>
    private static Paragraph SectionTitle(string title) => new(new Bold(new Run(title)))
    {
        FontSize = 12.5,
        Foreground = (Brush)new BrushConverter().ConvertFromString("#334155")!,
        Margin = new Thickness(0, 8, 0, 3),
    };

    /// <summary>
    /// Null or whitespace content returns before anything is added, so the heading only appears
    /// with content. Trim removes outer whitespace but keeps interior line breaks. indent shifts
    /// both the heading and the body.
    /// </summary>
    private static void AddSection(FlowDocument doc, string title, string? content, double indent = 0)
    {
        if (string.IsNullOrWhiteSpace(content)) return;
        var heading = SectionTitle(title);
        heading.Margin = new Thickness(indent, 8, 0, 2);
        doc.Blocks.Add(heading);
        doc.Blocks.Add(new Paragraph(new Run(content.Trim()))
        {
            FontSize = 12,
            Margin = new Thickness(indent, 0, 0, 4),
        });
    }

    /// <summary>
    /// Psychometric test results: per test its status, completion date, scores,
    /// subscales, interpretation and any risk flags.
    /// </summary>
    private static void AddPsychTests(FlowDocument doc, PsychTestFetchResult psychTests)
    {
        doc.Blocks.Add(SectionTitle("آزمون‌های روان‌سنجی"));

        // A failed fetch prints one banner with the error message, or a fallback, and stops. This
        // keeps a read failure visibly distinct from a client with no tests.
        if (!psychTests.IsOk)
        {
            doc.Blocks.Add(new Paragraph
            {
                FontSize = 11.5,
                Background = ConfidentialBandBrush,
                BorderBrush = ConfidentialBorderBrush,
                BorderThickness = new Thickness(0, 0, 3, 0),
                Padding = new Thickness(10, 8, 10, 8),
                Margin = new Thickness(0, 2, 0, 6),
                Inlines =
                {
                    new Bold(new Run("نتیجه آزمون‌ها در این نسخه خوانده نشد. ")) { Foreground = ConfidentialTextBrush },
                    new Run(psychTests.ErrorMessage ?? "علت نامشخص.") { Foreground = ConfidentialTextBrush },
                },
            });
            return;
        }

        // A successful fetch with zero tests prints a grey note instead of test blocks.
        if (psychTests.Tests.Count == 0)
        {
            doc.Blocks.Add(new Paragraph(new Run("— آزمونی برای این مراجع ثبت نشده —")) { Foreground = Brushes.Gray, FontSize = 12, Margin = new Thickness(0, 0, 0, 4) });
            return;
        }

        foreach (var test in psychTests.Tests)
        {
            var header = new Paragraph
            {
                FontSize = 12.5,
                Background = BandBgBrush,
                BorderBrush = BandBorderBrush,
                BorderThickness = new Thickness(0, 0, 3, 0),
                Padding = new Thickness(8, 4, 8, 4),
                Margin = new Thickness(0, 10, 0, 4),
                Inlines =
                {
                    new Bold(new Run(test.TitleWithVersion)) { Foreground = AccentDarkBrush },
                    new Run("   وضعیت: " + test.StatusDisplay) { Foreground = LabelBrush, FontSize = 11.5 },
                },
            };
            // The completion date is appended to the header only when the test carries one.
            if (test.CompletedAt is { } completedAt)
            {
                header.Inlines.Add(new Run("   تاریخ تکمیل: " + FormatDate(completedAt)) { Foreground = LabelBrush, FontSize = 11.5 });
            }
            doc.Blocks.Add(header);

            // An incomplete test shows its header plus a note, and skips scores, interpretation
            // and risk flags.
            if (!test.IsCompleted)
            {
                doc.Blocks.Add(new Paragraph(new Run("این آزمون هنوز تکمیل نشده است، پس نتیجه‌ای ندارد.")) { FontSize = 12, Foreground = Brushes.Gray, Margin = new Thickness(14, 0, 0, 2) });
                continue;
            }

            // This case is a completed test with no raw score, blank interpretation and null or
            // empty subscales. It gets a "not available at print time" note, and the continue also
            // skips its risk flags.
            if (test.RawScore is null && string.IsNullOrWhiteSpace(test.InterpretationFa) && (test.SubscaleScores is null || test.SubscaleScores.Count == 0))
            {
                doc.Blocks.Add(new Paragraph(new Run("نتیجه این آزمون در زمان چاپ در دسترس نبود.")) { FontSize = 12, Foreground = ConfidentialTextBrush, Margin = new Thickness(14, 0, 0, 2) });
                continue;
            }

            var body = new Paragraph
            {
                FontSize = 12,
                Margin = new Thickness(14, 0, 0, 3),
                LineHeight = 19,
            };
            // The filled-by line is always present, while the raw score and shared date are
            // optional, so the body has one to three lines. For example, a raw score of 17 formats
            // as "17" in invariant culture and then prints as "۱۷".
            var parts = new List<(string Label, string Value)>();
            if (test.RawScore is { } raw)
            {
                parts.Add(("نمره کل", ToPersianDigits(raw.ToString(CultureInfo.InvariantCulture))));
            }
            parts.Add(("تکمیل‌کننده", test.FilledByDisplay));
            if (test.SharedWithClientAt is { } shared)
            {
                parts.Add(("آزادشده برای مراجع", FormatDate(shared)));
            }
            // This uses the same join pattern as AddFieldGroup: breaks go between lines, never
            // after the last.
            for (var i = 0; i < parts.Count; i++)
            {
                body.Inlines.Add(new Run(parts[i].Label + ": ") { Foreground = LabelBrush, FontWeight = FontWeights.SemiBold });
                body.Inlines.Add(new Run(parts[i].Value));
                if (i < parts.Count - 1)
                {
                    body.Inlines.Add(new LineBreak());
                }
            }
            doc.Blocks.Add(body);

            // The property pattern covers both null and empty subscale collections.
            if (test.SubscaleScores is { Count: > 0 })
            {
                var subPara = new Paragraph
                {
                    Inlines = { new Run("زیرمقیاس‌ها: ") { Foreground = LabelBrush, FontWeight = FontWeights.SemiBold } },
                    FontSize = 12,
                    Margin = new Thickness(14, 0, 0, 3),
                    LineHeight = 19,
                };
                // Subscales print in the collection's enumeration order, joined by a Persian
                // comma. Each value is formatted in invariant culture, then converted to Persian
                // digits, so a value of 12 prints as "۱۲".
                subPara.Inlines.Add(new Run(string.Join("،  ", test.SubscaleScores.Select(kv => kv.Key + ": " + ToPersianDigits(kv.Value.ToString(CultureInfo.InvariantCulture))))));
                doc.Blocks.Add(subPara);
            }

            AddSection(doc, "تفسیر", test.InterpretationFa, indent: 14);

            // The banner shows the flag count, the first non-blank message or a fallback, and
            // every item code. With three flags whose first message is blank, it shows ۳, the
            // second flag's message and all three codes.
            if (test.RiskFlags.Count > 0)
            {
                var flag = new Paragraph
                {
                    Margin = new Thickness(14, 4, 0, 4),
                    FontSize = 11.5,
                    Background = ConfidentialBandBrush,
                    BorderBrush = ConfidentialBorderBrush,
                    BorderThickness = new Thickness(0, 0, 3, 0),
                    Padding = new Thickness(10, 6, 10, 6),
                    Inlines =
                    {
                        new Bold(new Run("پرچم خطر (" + ToPersianDigits(test.RiskFlags.Count.ToString(CultureInfo.InvariantCulture)) + " مورد): ")) { Foreground = ConfidentialTextBrush },
                        new Run(test.RiskFlags.Select(f => f.MessageFa).FirstOrDefault(m => !string.IsNullOrWhiteSpace(m)) ?? "پاسخ پرخطر ثبت شده است.") { Foreground = ConfidentialTextBrush },
                        new Run("  آیتم‌ها: " + string.Join("، ", test.RiskFlags.Select(f => f.ItemCode))) { Foreground = ConfidentialTextBrush },
                    },
                };
                doc.Blocks.Add(flag);
            }
        }
    }

    /// <summary>
    /// Every date in the report, both completion and shared-with-client dates, goes through this
    /// one formatter.
    /// </summary>
    private static string FormatDate(DateTime value) => Helpers.PersianCalendarHelper.FormatShortDate(value);

    /// <summary>
    /// Convert ASCII digits to their Persian (۰-۹) equivalents.
    /// </summary>
    private static string ToPersianDigits(string value) => Helpers.PersianCalendarHelper.ToPersianDigits(value);

    // اعضای خانواده — one line per member: relationship, name, age, education, job.
    private static void AddFamily(FlowDocument doc, Client client)
    {
        // The family list is parsed from the client's stored field. An empty result adds no
        // heading at all.
        var members = ClientSection1Json.ReadFamily(client.FamilyMembers);
        if (members.Count == 0) return;
        doc.Blocks.Add(SectionTitle("اعضای خانواده"));
        foreach (var m in members)
        {
            // Blank parts are dropped before joining. For example, a relationship, a name and an
            // age of 40 with no education or job give three parts joined by Persian commas, the
            // age carrying its suffix.
            var bits = new[] { m.Relationship, m.Name, m.Age is { } a ? a + " ساله" : null, m.Education, m.Job }
                .Where(s => !string.IsNullOrWhiteSpace(s));
            doc.Blocks.Add(new Paragraph(new Run("• " + string.Join("، ", bits))) { FontSize = 12, Margin = new Thickness(0, 0, 0, 2) });
        }
    }

    // سوابق بیماری — one line per illness: type, onset, severity.
    private static void AddIllness(FlowDocument doc, Client client)
    {
        var items = ClientSection1Json.ReadIllness(client.IllnessRecords);
        if (items.Count == 0) return;
        doc.Blocks.Add(SectionTitle("سوابق بیماری"));
        foreach (var it in items)
        {
            // Onset is included only as a non-empty string with its prefix. An unrecognised
            // severity maps to null and is dropped by the Where filter.
            var bits = new[] { it.Type, it.Onset is { Length: > 0 } o ? "شروع: " + o : null, SeverityText(it.Severity) }
                .Where(s => !string.IsNullOrWhiteSpace(s));
            doc.Blocks.Add(new Paragraph(new Run("• " + string.Join("، ", bits))) { FontSize = 12, Margin = new Thickness(0, 0, 0, 2) });
        }
    }

    private static string Dash(string? v) => string.IsNullOrWhiteSpace(v) ? "—" : v.Trim();

    /// <summary>
    /// The age counts years between the birth year and ClinicClock.Today's year, then subtracts one
    /// if this year's birthday has not arrived. For example, a birth in June with a report in March
    /// of a year 24 later gives 23. A birth date in the future gives a negative count, which prints
    /// as a dash.
    /// </summary>
    private static string AgeText(DateTime? birth)
    {
        if (birth is null) return "—";
        var today = ClinicClock.Today; var years = today.Year - birth.Value.Year;
        if (birth.Value.Date > today.AddYears(-years)) years--;
        return years < 0 ? "—" : $"{years} سال";
    }

    /// <summary>
    /// The known status codes map to labels. Anything else goes through Dash, so an unknown value
    /// prints trimmed as stored, and a blank one prints as a dash.
    /// </summary>
    private static string MaritalText(string? s) => s switch { "single" => "مجرد", "married" => "متأهل", "divorced" => "مطلقه", "widowed" => "بیوه", _ => Dash(s) };
    /// <summary>
    /// It returns null rather than a dash for unknown or blank severities, so the illness line
    /// simply omits the severity part.
    /// </summary>
    private static string? SeverityText(string? s) => s switch { "mild" => "شدت: خفیف", "moderate" => "شدت: متوسط", "severe" => "شدت: شدید", _ => null };
}
