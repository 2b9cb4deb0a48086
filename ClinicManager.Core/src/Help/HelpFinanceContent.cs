using System.Collections.Generic;
using System.Text.Json;

namespace ClinicManager.Core.Help;

/// <summary>One finance question/answer pair, optionally with a worked example.</summary>
public sealed record FinanceFaqItem(
    string Id,
    string Q,
    string A,
    string? Example,
    string? Note,
    string? App,
    string? Windows);

/// <summary>
/// Items are read in list order. The Id lets a FinanceHint refer to entries through its Faq list.
/// </summary>
public sealed record FinanceFaqGroup(string Id, string Title, IReadOnlyList<FinanceFaqItem> Items);

/// <summary>
/// A finance hint text together with the ids of related FAQ entries.
/// </summary>
public sealed record FinanceHint(string Text, IReadOnlyList<string> Faq);
