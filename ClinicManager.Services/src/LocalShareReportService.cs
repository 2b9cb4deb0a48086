/*
 * Builds the therapist/clinic share report for a period from the local database, reading only and
 * changing nothing. Receipts of the period and its held sessions are loaded, each session and each
 * receipt without a loaded session becomes one item, and every receipt is split by
 * TherapistReceiptShare.Allocate into clinic, therapist and second-therapist amounts. Items are
 * then summed into one row per therapist, and rows into totals, with fixed clinic services added
 * to the totals only. Share-journal adjustments are added per therapist, and when a month key is
 * given, payouts read by PaidIn give paid amounts and balances. Receipts whose split cannot be
 * settled go to reconciliation items, and money with no named therapist goes to UnassignedIncome.
 */
using System.Text.Json;
using ClinicManager.Api;
using ClinicManager.Core.Helpers;
using ClinicManager.Core.Models;
using ClinicManager.Data;
using Microsoft.EntityFrameworkCore;

namespace ClinicManager.Services;

/// <summary>
/// Policy keys shared by the share report and the settlement screens.
/// </summary>
public static class ShareReportSettlementPolicy
{
    /// <summary>Payment type of a clinic service line: wholly clinic income, outside a therapist's settlement.</summary>
    public const string ClinicServiceRevenue = PaymentTypes.Service;
}

/// <summary>
/// The therapist/clinic share report built from the device's own database, on the same basis as
/// the server's: shares come from money actually received in the period, split per receipt by
/// <see cref="TherapistReceiptShare.Allocate"/>; sessions of the period show what is still owed.
/// </summary>
public static class LocalShareReportService
{
    /// <summary>A loaded report, whether it is the device's local mirror and whether corrections still wait for the server.</summary>
    public sealed record ReportLoadResult(ShareReportDto Report, bool IsOfflineLocal, bool HasPendingCorrections);

    /// <summary>
    /// Keys missing from these label tables are shown as the raw key by GetValueOrDefault further
    /// down.
    /// </summary>
    private static readonly Dictionary<string, string> ContractLabels = new()
    {
        ["percent"] = "قرارداد درصدی",
        ["package"] = "پکیج",
        ["co_therapy"] = "هم‌درمانی",
        ["clinic_service"] = "خدمت کلینیک",
        ["psych_test"] = "آزمون روان‌شناسی",
    };

    private static readonly Dictionary<string, string> SourceLabels = new()
    {
        ["recorded"] = "سهم ثبت‌شده در دریافت",
        ["receipt_rate"] = "نرخ ثبت‌شده در دریافت",
        ["historic"] = "نرخ پیش‌فرض کلینیک",
        ["service"] = "خدمت ثابت کلینیک",
        ["unresolved"] = "نیازمند بررسی",
        ["unrecorded"] = "بدون سهم ثبت‌شده",
    };

    private static readonly Dictionary<string, string> StatusLabels = new()
    {
        ["completed"] = "انجام‌شده",
        ["scheduled"] = "برنامه‌ریزی‌شده",
        ["cancelled"] = "لغوشده",
        ["no_show"] = "عدم حضور",
        ["receipt"] = "دریافت",
    };

    /// <param name="from">First day of the period.</param>
    /// <param name="to">Last day of the period, inclusive.</param>
    /// <param name="month">The solar month key when the period is one whole month; settlement figures exist only then.</param>
    /// <param name="therapistId">Limits the report to one therapist, who always gets a row.</param>
    /// <param name="includeRecentlyDeleted">Also counts receipts of sessions deleted after they were paid.</param>
    /// <param name="includeReceipts">False leaves out the explanation texts, for callers that only need the figures.</param>
    public static ShareReportDto Build(ClinicDbContext db, DateTime from, DateTime to, string? month = null,
        int? therapistId = null, bool includeRecentlyDeleted = false, bool includeReceipts = true)
    {
        // The inclusive end date becomes an exclusive bound, so every date test is half-open: with
        // from and to on the same day the window runs from that midnight up to the next one.
        var lo = from.Date;
        var hiExclusive = to.Date.AddDays(1);
        // Deleted therapists are loaded as well so that old receipts still resolve names; the
        // selectable therapist list filters them out.
        var therapists = db.Therapists.AsNoTracking().ToList();
        var names = therapists.ToDictionary(t => t.Id, t => t.FullName);
        // A non-deleted clinic's default share is used for receipts that carry no rate; with no
        // such clinic, the application default applies.
        var fallbackPercent = db.Clinics.Where(c => !c.IsDeleted).Select(c => (decimal?)c.DefaultClinicSharePercent).FirstOrDefault()
            ?? ClinicManager.Core.Configuration.AppSettings.DefaultCommissionPercent;

        // Receipts of the period: delivered money, without write-offs, debts and workshop money.
        var workshopPayments = db.WorkshopParticipants.Where(w => w.PaymentId != null).Select(w => w.PaymentId!.Value);
        var receipts = PaymentRevenueFilter.ExcludingWorkshopMoney(
                PaymentRevenueFilter.ExcludingForgiveness(
                    PaymentSettlement.OnlyGrossIncome(db.Payments.AsNoTracking().Where(p => !p.IsDeleted
                        && p.PaymentType != PaymentTypes.Refund
                        && p.PaymentDate >= lo && p.PaymentDate < hiExclusive))),
                workshopPayments)
            .ToList();

        // Held sessions of the period; one still to come owes nothing yet.
        var sessions = db.Sessions.AsNoTracking()
            .Where(s => s.SessionDate >= lo && s.SessionDate < hiExclusive && !s.IsDeleted
                && (s.Status == "completed" || s.Status == "cancelled" || s.Status == "no_show"))
            .ToList();
        // Sessions outside the period (or deleted) still carry the receipts paid for them here.
        var extraSessionIds = receipts.Where(p => p.SessionId != null).Select(p => p.SessionId!.Value)
            .Except(sessions.Select(s => s.Id)).Distinct().ToList();
        // Paid sessions outside the period are loaded only if not deleted, unless
        // includeRecentlyDeleted is set; a receipt whose session stays unloaded is reported as a
        // standalone receipt item.
        if (extraSessionIds.Count > 0)
            sessions.AddRange(db.Sessions.AsNoTracking()
                .Where(s => extraSessionIds.Contains(s.Id) && (!s.IsDeleted || includeRecentlyDeleted)).ToList());
        // No key repeats here: the first query has unique ids, and extraSessionIds is distinct and
        // excludes them.
        var sessionsById = sessions.ToDictionary(s => s.Id);

        // Client names are needed both for session items and for standalone receipts, so both
        // sources feed the lookup.
        var clientIds = sessions.Select(s => s.ClientId).Concat(receipts.Select(p => p.ClientId)).Distinct().ToList();
        var clientNames = db.Clients.AsNoTracking().Where(c => clientIds.Contains(c.Id)).ToList()
            .ToDictionary(c => c.Id, c => c.FullName);
        var packageIds = sessions.Where(s => s.SessionPackageId != null).Select(s => s.SessionPackageId!.Value).Distinct().ToList();
        var packages = db.SessionPackages.AsNoTracking().Where(p => packageIds.Contains(p.Id)).ToDictionary(p => p.Id);

        // SettlementAvailable is true only when a month key is given, matching the paid and
        // balance figures that are filled in only then.
        var report = new ShareReportDto
        {
            Month = month!,
            FromDate = lo,
            ToDate = to.Date,
            TherapistId = therapistId,
            SettlementAvailable = month != null,
            Therapists = therapists.Where(t => !t.IsDeleted).OrderBy(t => t.FullName)
                .Select(t => new ShareReportTherapistOptionDto { TherapistLocalId = t.LocalId, Name = t.FullName }).ToList(),
        };

        var items = new List<ShareReportItemDto>();
        var serviceIncome = 0m;
        // One item per session of the period or paid in it.
        foreach (var session in sessions)
        {
            // Only this session's own receipts are split into its item; the filter runs once per
            // session over the whole receipt list.
            var own = receipts.Where(p => p.SessionId == session.Id).ToList();
            var item = NewItem(session.TherapistId, session.ClientId, names, clientNames);
            item.ItemKey = $"session:{session.Id}";
            item.SessionId = session.Id;
            item.AppointmentId = session.AppointmentId;
            item.Date = session.SessionDate;
            item.Status = session.Status;
            item.RegisteredBy = session.RegisteredBy ?? "clinic";
            item.DiscountBearer = session.DiscountBearer;
            // Contract type precedence: a clinic service, then co-therapy when any of its receipts
            // names a second therapist, then a package, and otherwise percent.
            item.ContractType = session.ServiceId != null ? "clinic_service"
                : own.Any(p => p.SecondTherapistId != null) ? "co_therapy"
                : session.SessionPackageId != null ? "package"
                : "percent";
            // A session counts as charged when it was completed or when any money was received for
            // it, such as a paid no-show; otherwise all its money figures stay zero.
            var charged = session.Status == "completed" || own.Count > 0;
            // Gross is BaseFee when present, otherwise Fee plus the discount: Fee 900 with
            // discount 100 and no BaseFee gives 1,000.
            item.Gross = charged ? session.BaseFee ?? session.Fee + session.DiscountAmount : 0m;
            item.DiscountTotal = charged ? session.DiscountAmount : 0m;
            item.ExtrasTotal = session.ExtraTotal;
            item.OvertimeCharge = session.Status == "completed" ? session.OvertimeCharge ?? 0m : 0m;
            // Net follows from the figures above: gross 1,000, discount 100, extras 50 and no
            // overtime give 950.
            item.Net = charged ? item.Gross - item.DiscountTotal + item.ExtrasTotal + item.OvertimeCharge : 0m;
            // For a completed session of a package not priced per session, its share of the
            // package price is rounded to whole units and capped at Net: price 1,000 over 3
            // sessions gives 333, and with Net 300 the cover is 300.
            if (session.SessionPackageId is { } packageId && packages.TryGetValue(packageId, out var package)
                && !package.IsPerSession && package.TotalSessions > 0 && session.Status == "completed")
                item.PackageCovered = Math.Min(item.Net, Math.Round(package.FinalPrice / package.TotalSessions, 0, MidpointRounding.AwayFromZero));
            AddReceipts(item, own, fallbackPercent, names, report, ref serviceIncome);
            // Only completed sessions can owe, and never below zero: Net 950, no package cover and
            // 1,000 received give 0.
            item.Outstanding = session.Status == "completed"
                ? Math.Max(0m, item.Net - item.PackageCovered - item.Received) : 0m;
            items.Add(item);
        }
        // Receipts with no session of their own (packages, tests, advances) stand as their own item.
        foreach (var receipt in receipts.Where(p => p.SessionId == null || !sessionsById.ContainsKey(p.SessionId.Value)))
        {
            // A receipt without a therapist takes id 0, and GetValueOrDefault gives an empty name
            // for any id that is not a known therapist.
            var item = NewItem(receipt.TherapistId ?? 0, receipt.ClientId, names, clientNames);
            item.ItemKey = $"payment:{receipt.Id}";
            item.ItemType = "receipt";
            item.PaymentId = receipt.Id;
            item.AppointmentId = receipt.AppointmentId;
            item.Date = receipt.PaymentDate;
            item.Status = "receipt";
            item.DiscountBearer = receipt.DiscountBearer;
            // Precedence for standalone receipts: clinic service by id or payment type, then
            // psychological test, then package, then co-therapy, and otherwise percent.
            item.ContractType = receipt.ServiceId != null || receipt.PaymentType == PaymentTypes.Service ? "clinic_service"
                : receipt.PaymentType == PaymentTypes.PsychTest ? "psych_test"
                : receipt.SessionPackageId != null ? "package"
                : receipt.SecondTherapistId != null ? "co_therapy"
                : "percent";
            // Gross is Amount when positive; otherwise it is rebuilt from the final amount plus
            // the discount.
            item.Gross = receipt.Amount > 0 ? receipt.Amount : receipt.FinalAmount + (receipt.DiscountAmount ?? 0m);
            item.DiscountTotal = receipt.DiscountAmount ?? 0m;
            item.Net = receipt.FinalAmount;
            AddReceipts(item, [receipt], fallbackPercent, names, report, ref serviceIncome);
            items.Add(item);
        }

        foreach (var item in items)
        {
            item.ContractTypeLabel = ContractLabels.GetValueOrDefault(item.ContractType, item.ContractType);
            item.StatusLabel = StatusLabels.GetValueOrDefault(item.Status, item.Status);
            item.DiscountBearerLabel = DiscountIncidence.Label(item.DiscountBearer);
            // Any bearer other than "clinic" or "therapist", null included, is counted as a
            // discount carried by both.
            switch (item.DiscountBearer)
            {
                case "clinic": item.DiscountClinic = item.DiscountTotal; break;
                case "therapist": item.DiscountTherapist = item.DiscountTotal; break;
                default: item.DiscountBoth = item.DiscountTotal; break;
            }
            // The item total covers the primary therapist's share and the second therapist's
            // share.
            item.TotalTherapistShare = item.TherapistShare + item.SecondTherapistShare;
            if (includeReceipts)
                item.Explanation = TherapistReceiptShare.ExplainItem(item.Status, item.ContractType, item.ContractTypeLabel,
                    item.ClinicPercent ?? 0m, item.TherapistPercent ?? 0m, item.PrimarySplitPercent, item.DiscountBearer,
                    item.Gross, item.DiscountTotal, item.ExtrasTotal, item.OvertimeCharge, item.Net, item.Received,
                    item.RefundedAmount, item.Outstanding, item.TherapistShare, item.SecondTherapistShare, item.ClinicShare,
                    item.RegisteredBy, false, item.PackageCovered > 0, false, item.RoleInSession,
                    item.SecondTherapistName, item.TherapistName);
        }

        // Filtering happens after all items are built, so reconciliation items of other therapists
        // are dropped too, and unassigned income is zeroed because no therapist can own it.
        if (therapistId is { } only)
        {
            items = items.Where(i => i.TherapistId == only || i.SecondTherapistId == only).ToList();
            report.ReconciliationItems = report.ReconciliationItems
                .Where(r => r.TherapistId == only || r.SecondTherapistId == only).ToList();
            report.UnassignedIncome = 0m;
        }
        report.Items = items.OrderBy(i => i.Date).ThenBy(i => i.ItemKey).ToList();
        report.ItemCount = null;

        // Share journal adjustments credited to this month (or made in the range).
        var adjustments = db.TherapistShareAdjustments.AsNoTracking().Where(a => !a.IsDeleted);
        // With a month key, adjustments of that settlement or earning month are listed; without
        // one, those created in the range are listed.
        adjustments = month != null
            ? adjustments.Where(a => a.SettlementMonth == month || a.EarningMonth == month)
            : adjustments.Where(a => a.CreatedAt >= lo && a.CreatedAt < hiExclusive);
        if (therapistId is { } adjTherapist) adjustments = adjustments.Where(a => a.TherapistId == adjTherapist);
        var adjustmentRows = adjustments.OrderBy(a => a.Id).ToList();
        report.Adjustments = adjustmentRows.Select(a => new ShareReportAdjustmentDto
        {
            Id = $"adjustment:{a.Id}",
            JournalEntryId = a.Id,
            Date = a.CreatedAt,
            Kind = "share_journal",
            KindLabel = "اصلاحیه سهم",
            TherapistId = a.TherapistId,
            TherapistName = names.GetValueOrDefault(a.TherapistId, ""),
            Notes = a.Reason,
            Amount = a.Delta,
            EarningMonth = a.EarningMonth,
            SettlementMonth = a.SettlementMonth,
        }).ToList();

        var paidByTherapist = month != null ? PaidInMonth(db, month) : new Dictionary<int, decimal>();
        // Rows go to every known therapist who is primary or second on an item; with therapistId
        // set, only that therapist gets a row, even one with no items.
        var rowIds = report.Items.SelectMany(i => new[] { i.TherapistId, i.SecondTherapistId ?? 0 })
            .Where(id => id != 0 && names.ContainsKey(id)).Distinct().ToList();
        if (therapistId is { } single) rowIds = [single];
        foreach (var id in rowIds)
        {
            var therapist = therapists.FirstOrDefault(t => t.Id == id);
            // Clinic-service items stay out of the therapist's figures, and second-therapist items
            // contribute only that therapist's share to the row.
            var primary = report.Items.Where(i => i.TherapistId == id && i.ContractType != "clinic_service").ToList();
            var second = report.Items.Where(i => i.SecondTherapistId == id).ToList();
            // Only adjustments settled in this month count toward the row, so one listed only for
            // its earning month shows in Adjustments but not in the row total.
            var journal = adjustmentRows.Where(a => a.TherapistId == id && (month == null || a.SettlementMonth == month)).Sum(a => (decimal)a.Delta);
            // ContractRates groups the therapist's receipts on their primary items by contract
            // type, registrar, source and clinic percent; the therapist percent is 100 minus the
            // clinic percent, or null when no percent was recorded.
            var row = new ShareReportRowDto
            {
                TherapistId = id,
                Name = names.GetValueOrDefault(id, ""),
                IsActive = therapist?.IsActive == true && therapist.IsDeleted == false,
                SessionCount = primary.Count(i => i.SessionId != null && i.Status == "completed"),
                Gross = primary.Sum(i => i.Gross),
                DiscountTotal = primary.Sum(i => i.DiscountTotal),
                DiscountBoth = primary.Sum(i => i.DiscountBoth),
                DiscountClinic = primary.Sum(i => i.DiscountClinic),
                DiscountTherapist = primary.Sum(i => i.DiscountTherapist),
                ExtrasTotal = primary.Sum(i => i.ExtrasTotal),
                OvertimeTotal = primary.Sum(i => i.OvertimeCharge),
                Net = primary.Sum(i => i.Net),
                Received = primary.Sum(i => i.Received),
                TotalRevenue = primary.Sum(i => i.Received),
                RefundedAmount = primary.Sum(i => i.RefundedAmount),
                Outstanding = primary.Sum(i => i.Outstanding),
                ClinicShare = primary.Sum(i => i.ClinicShare),
                TherapistShare = primary.Sum(i => i.TherapistShare) + second.Sum(i => i.SecondTherapistShare),
                JournalAdjustmentTotal = journal,
                AdjustmentsTotal = journal,
                SelfBookedSessionCount = primary.Count(i => i.SessionId != null && i.Status == "completed" && i.RegisteredBy == "therapist"),
                SelfBookedRevenue = primary.Where(i => i.RegisteredBy == "therapist").Sum(i => i.Received),
                SelfBookedTherapistShare = primary.Where(i => i.RegisteredBy == "therapist").Sum(i => i.TherapistShare),
                ContractRates = primary.SelectMany(i => i.Receipts.Where(r => r.TherapistId == id).Select(r => (i.ContractType, r)))
                    .GroupBy(x => (x.ContractType, x.r.RegisteredBy, x.r.Source, x.r.ClinicPercent))
                    .Select(g => new PeriodContractRate(g.Key.ContractType, g.Key.RegisteredBy, g.Key.Source,
                        SourceLabels.GetValueOrDefault(g.Key.Source, g.Key.Source), g.Key.ClinicPercent,
                        g.Key.ClinicPercent is { } c ? 100m - c : null,
                        g.Sum(x => x.r.ClinicShare), g.Sum(x => x.r.TherapistShare)))
                    .ToList(),
            };
            // The journal total is added on top of the earned share.
            row.AdjustedTherapistShare = row.TherapistShare + journal;
            if (month != null)
            {
                row.PaidAmount = paidByTherapist.GetValueOrDefault(id);
                // Share 5,000 with an adjustment of -200 gives 4,800; with 3,000 paid the balance
                // is 1,800 and CanPay is true.
                row.Balance = row.AdjustedTherapistShare - row.PaidAmount;
                row.CanPay = row.Balance > 0;
            }
            else
            {
                row.PaidAmount = null;
                row.Balance = null;
            }
            // Without a month the balance is null, so OverallBalance falls back to zero.
            row.OverallBalance = row.Balance ?? 0m;
            if (includeReceipts)
                row.Explanation = $"سهم از {TherapistReceiptShare.FormatFaNumber(row.Received)} تومان وصول‌شده در این بازه"
                    + (second.Count > 0 ? $" و سهم درمانگر دوم در {TherapistReceiptShare.FormatFaNumber(second.Count)} ردیف هم‌درمانی" : "")
                    + (journal != 0 ? $"؛ اصلاحیه {TherapistReceiptShare.FormatFaNumber(journal)} تومان" : "");
            report.Rows.Add(row);
        }
        report.Rows = report.Rows.OrderBy(r => r.Name).ToList();

        // Totals start from the report's Totals object and add each therapist row's figures.
        var totals = report.Totals;
        foreach (var row in report.Rows)
        {
            totals.SessionCount += row.SessionCount;
            totals.Gross += row.Gross;
            totals.DiscountTotal += row.DiscountTotal;
            totals.DiscountBoth += row.DiscountBoth;
            totals.DiscountClinic += row.DiscountClinic;
            totals.DiscountTherapist += row.DiscountTherapist;
            totals.ExtrasTotal += row.ExtrasTotal;
            totals.OvertimeTotal += row.OvertimeTotal;
            totals.Net += row.Net;
            totals.Received += row.Received;
            totals.RefundedAmount += row.RefundedAmount;
            totals.Outstanding += row.Outstanding;
            totals.ClinicShare += row.ClinicShare;
            totals.TherapistShare += row.TherapistShare;
            totals.AdjustmentsTotal += row.AdjustmentsTotal;
            totals.JournalAdjustmentTotal += row.JournalAdjustmentTotal;
            totals.AdjustedTherapistShare += row.AdjustedTherapistShare;
        }
        // Fixed clinic services belong to the clinic share and stay outside every therapist row.
        if (therapistId is null)
        {
            // Clinic-service items are added only to a whole-clinic report, and ServiceIncome
            // takes the sum collected by AddReceipts.
            var services = report.Items.Where(i => i.ContractType == "clinic_service").ToList();
            totals.Gross += services.Sum(i => i.Gross);
            totals.Net += services.Sum(i => i.Net);
            totals.Received += services.Sum(i => i.Received);
            totals.RefundedAmount += services.Sum(i => i.RefundedAmount);
            totals.Outstanding += services.Sum(i => i.Outstanding);
            totals.ClinicShare += services.Sum(i => i.ClinicShare);
            totals.ServiceIncome = serviceIncome;
        }
        if (month != null)
        {
            // Paid and balance totals exist only for a month; rows without a value add zero.
            totals.PaidAmount = report.Rows.Sum(r => r.PaidAmount ?? 0m);
            totals.Balance = report.Rows.Sum(r => r.Balance ?? 0m);
        }
        else
        {
            totals.PaidAmount = null;
            totals.Balance = null;
        }
        return report;
    }

    private static ShareReportItemDto NewItem(int therapistId, int clientId,
        IReadOnlyDictionary<int, string> names, IReadOnlyDictionary<int, string> clientNames) => new()
    {
        TherapistId = therapistId,
        TherapistName = names.GetValueOrDefault(therapistId, ""),
        ClientId = clientId,
        ClientName = clientNames.GetValueOrDefault(clientId, ""),
    };

    /// <summary>Splits each receipt of the item and adds its money and shares to the item.</summary>
    private static void AddReceipts(ShareReportItemDto item, IEnumerable<Payment> receipts, decimal fallbackPercent,
        IReadOnlyDictionary<int, string> names, ShareReportDto report, ref decimal serviceIncome)
    {
        // Each receipt adds its received and refunded money to the item, records a receipt line,
        // and then credits the shares in one of four ways.
        foreach (var p in receipts)
        {
            var allocation = TherapistReceiptShare.Allocate(p, fallbackPercent);
            // The refunded amount counted is capped at the receipt's final amount.
            var received = PaymentSettlement.SettledAmount(p);
            item.Received += received;
            item.RefundedAmount += Math.Min(p.RefundedAmount, p.FinalAmount);
            // The second therapist and split come from the last receipt that names one; the
            // primary split defaults to 50 percent.
            if (p.SecondTherapistId is { } secondId)
            {
                item.SecondTherapistId = secondId;
                item.SecondTherapistName = names.GetValueOrDefault(secondId);
                item.PrimarySplitPercent = p.TherapistSharePercent ?? 50m;
            }
            var receipt = new ShareReportReceiptDto
            {
                PaymentId = p.Id,
                PaymentDate = p.PaymentDate,
                PaymentType = p.PaymentType,
                OriginalReceived = p.FinalAmount,
                RefundedAmount = Math.Min(p.RefundedAmount, p.FinalAmount),
                Received = received,
                Source = allocation.Source ?? "",
                SourceLabel = SourceLabels.GetValueOrDefault(allocation.Source ?? "", allocation.Source ?? ""),
                TherapistId = p.TherapistId ?? 0,
                TherapistName = names.GetValueOrDefault(p.TherapistId ?? 0, ""),
                SecondTherapistId = p.SecondTherapistId,
                SecondTherapistName = p.SecondTherapistId is { } s ? names.GetValueOrDefault(s) : null,
                DiscountBearer = p.DiscountBearer,
                DiscountAmount = p.DiscountAmount ?? 0m,
                DiscountBasisGross = p.DiscountBasisGross ?? p.Amount,
                RegisteredBy = item.RegisteredBy,
                PaymentMethod = p.PaymentMethod,
                PaymentMethodDisplay = p.PaymentMethodDisplay,
                PrimarySplitPercent = p.SecondTherapistId != null ? p.TherapistSharePercent ?? 50m : null,
            };
            // Such a receipt still adds to the item's received money and receipt list, but its
            // share fields stay zero.
            if (allocation.Issue != null)
            {
                // A receipt whose split cannot be settled is listed for review and shares nothing.
                report.ReconciliationItems.Add(new ShareReportReconciliationItemDto
                {
                    PaymentId = p.Id, Date = p.PaymentDate, Received = received, Reason = allocation.Issue,
                    TherapistId = p.TherapistId ?? 0, SecondTherapistId = p.SecondTherapistId,
                });
            }
            else if (allocation.IsService)
            {
                // A clinic service gives the whole allocated amount to the clinic at 100 percent
                // and adds it to the service income carried through ref.
                receipt.ClinicShare = allocation.ClinicAmount;
                receipt.ClinicPercent = 100m;
                item.ClinicShare += allocation.ClinicAmount;
                item.ClinicPercent = 100m;
                serviceIncome += allocation.ClinicAmount;
            }
            else if (p.TherapistId is null)
            {
                // Money no therapist was named for stays unassigned until it is attributed.
                report.UnassignedIncome += received;
            }
            else
            {
                // Shares and rate come from the allocation; with several receipts, the item's
                // percentages end up as those of the last one split.
                receipt.ClinicShare = allocation.ClinicAmount;
                receipt.TherapistShare = allocation.PrimaryAmount;
                receipt.SecondTherapistShare = allocation.SecondAmount;
                receipt.ClinicPercent = allocation.Rate;
                // The shares before the refund are kept only when part was refunded and the
                // allocation supplies them.
                if (p.RefundedAmount > 0 && allocation.FinalClinicAmount is { } finalClinic)
                {
                    receipt.OriginalClinicShare = finalClinic;
                    receipt.OriginalTherapistShare = allocation.FinalPrimaryAmount;
                    receipt.OriginalSecondShare = p.SecondTherapistId != null ? allocation.FinalSecondAmount : null;
                }
                item.ClinicShare += allocation.ClinicAmount;
                item.TherapistShare += allocation.PrimaryAmount;
                item.SecondTherapistShare += allocation.SecondAmount;
                item.ClinicPercent = allocation.Rate;
                item.TherapistPercent = 100m - allocation.Rate;
                // Once any receipt's rate differs from what Allocate expects, the item stays
                // marked as a manual override.
                item.IsManualOverride |= allocation.RateMismatch;
            }
            item.Receipts.Add(receipt);
        }
    }

    /// <summary>
    /// What each therapist was paid for the month: the month's part of each live payout's
    /// allocations, or the whole payout when it carries none and settles a period within the month.
    /// </summary>
    private static Dictionary<int, decimal> PaidInMonth(ClinicDbContext db, string month)
    {
        // Uses the month's date bounds for payouts without allocations and accepts only the
        // month's own allocation key.
        var bounds = MonthlySettlementAllocation.Bounds(month);
        return PaidIn(db, bounds.Start, bounds.EndExclusive, key => key == month);
    }

    /// <summary>
    /// What each therapist was paid for the period from <paramref name="from"/> to <paramref name="to"/>
    /// (inclusive), read as the month's report reads it: the parts of each live payout's allocations
    /// for the months wholly inside the period, or the whole payout when it carries none and settles
    /// a period wholly inside this one.
    /// </summary>
    public static Dictionary<int, decimal> PaidInPeriod(ClinicDbContext db, DateTime from, DateTime to)
    {
        // Month keys ("yyyy-MM") sort in time order: a month lies wholly inside the period when it
        // comes after the day before its first day and before the day after its last.
        var before = MonthlySettlementAllocation.MonthKey(from.Date.AddDays(-1));
        // Keys strictly between before and after count: a period from the 10th of one month to the
        // end of the next gives the first month as before and the month after the next as after,
        // so only the second month counts.
        var after = MonthlySettlementAllocation.MonthKey(to.Date.AddDays(1));
        return PaidIn(db, from.Date, to.Date.AddDays(1),
            key => string.CompareOrdinal(key, before) > 0 && string.CompareOrdinal(key, after) < 0);
    }

    private static Dictionary<int, decimal> PaidIn(ClinicDbContext db, DateTime start, DateTime endExclusive,
        Func<string, bool> counts)
    {
        var paid = new Dictionary<int, decimal>();
        // Every payout that is neither deleted nor cancelled is read, and matching ones are added
        // per therapist.
        foreach (var settlement in db.TherapistSettlements.AsNoTracking()
                     .Where(s => !s.IsDeleted && s.Status != "cancelled").ToList())
        {
            decimal amount = 0m;
            // Allocation JSON maps month keys to amounts, and only the keys accepted by counts are
            // summed; unreadable JSON leaves the payout at zero with no fallback to AmountPaid,
            // which applies only when there is no JSON and the settled period lies inside the
            // range.
            if (!string.IsNullOrWhiteSpace(settlement.MonthlyAllocationsJson))
            {
                try
                {
                    var allocations = JsonSerializer.Deserialize<Dictionary<string, long>>(settlement.MonthlyAllocationsJson);
                    if (allocations != null) amount = allocations.Where(a => counts(a.Key)).Sum(a => (decimal)a.Value);
                }
                catch (JsonException) { }
            }
            else if (settlement.PeriodStart >= start && settlement.PeriodEnd < endExclusive)
                amount = settlement.AmountPaid;
            // Zero amounts add nothing, so a therapist with no matching payout has no entry and
            // reads as zero through GetValueOrDefault.
            if (amount != 0m)
                paid[settlement.TherapistId] = paid.GetValueOrDefault(settlement.TherapistId) + amount;
        }
        return paid;
    }
}
