/*
 * Turns evaluation and session data into read-only display objects for the account pages. Each
 * constructor builds its display text once, when the object is created. Role codes become labels
 * from a fixed table, and scores become text with Persian digits. A record item builds one
 * criterion item for each detail in its source, so a whole evaluation is converted in a single
 * call. Session items are plain settable strings that callers fill in themselves.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using ClinicManager.App.Helpers;
using ClinicManager.App.Services;
using ClinicManager.Core.Helpers;
using ClinicManager.Core.Models;

namespace ClinicManager.App.Views.Account;

public class PeerEvaluationItem
{
    public PeerEvaluationItem(EvaluationColleague source)
    {
        UserId = source.UserId;
        TherapistId = source.TherapistId;
        FullName = source.FullName;
        // A role code missing from the table is shown as the raw code, so a new role appears
        // untranslated instead of failing.
        RoleDisplay = RoleLabels.TryGetValue(source.Role, out var label) ? label : source.Role;
    }

    public int UserId { get; }
    public int? TherapistId { get; }
    public string FullName { get; }
    public string RoleDisplay { get; }

    private static readonly Dictionary<string, string> RoleLabels = new()
    {
        ["admin"] = "مدیر سیستم",
        ["manager"] = "مدیر",
        ["therapist"] = "درمانگر",
        ["psychologist"] = "روان‌شناس",
        ["psychiatrist"] = "روان‌پزشک",
        ["counselor"] = "مشاور",
        ["secretary"] = "مسئول پذیرش",
        ["technical_manager"] = "مدیر فنی",
        ["custom"] = "سمت سفارشی"
    };
}

public class MyEvaluationRecordItem
{
    public MyEvaluationRecordItem(SelfEvaluationRecord source)
    {
        // A blank or whitespace period label is shown as a dash.
        PeriodLabel = string.IsNullOrWhiteSpace(source.PeriodLabel) ? "—" : source.PeriodLabel;
        // When OverallScore has no value, the summary becomes an empty string. The score goes
        // through PersianNumber.Decimal with precision 1, and the maximum goes through
        // ToPersianDigits.
        OverallDisplay = source.OverallScore is { } overall
            ? "میانگین این ارزیابی: " + PersianNumber.Decimal(overall, 1) + " از " + PersianCalendarHelper.ToPersianDigits(source.MaxScore.ToString())
            : string.Empty;
        // Creates one criterion item for each source item, in source order. The list is built only
        // once.
        Items = source.Items.Select(i => new MyEvaluationCriterionItem(i)).ToList();
    }

    public string PeriodLabel { get; }
    public string OverallDisplay { get; }
    public List<MyEvaluationCriterionItem> Items { get; }
}

public class MyEvaluationCriterionItem
{
    public MyEvaluationCriterionItem(SelfEvaluationDetailItem source)
    {
        Title = source.Title;
        var score = PersianNumber.Decimal(source.Score, 1);
        var max = PersianCalendarHelper.ToPersianDigits(source.MaxScore.ToString());
        // A score label that is not blank is added in parentheses after the "score of max" text.
        // Without one, only "score of max" is shown.
        ScoreDisplay = string.IsNullOrWhiteSpace(source.ScoreLabel)
            ? score + " از " + max
            : $"{score} از {max} ({source.ScoreLabel})";
    }

    public string Title { get; }
    public string ScoreDisplay { get; }
}

/// <summary>
/// Every property defaults to an empty string, so unset fields bind as blank text.
/// </summary>
public class SessionDisplayItem
{
    public string ClientName { get; set; } = "";
    public string DateDisplay { get; set; } = "";
    public string StatusDisplay { get; set; } = "";
    public string FeeDisplay { get; set; } = "";
}
