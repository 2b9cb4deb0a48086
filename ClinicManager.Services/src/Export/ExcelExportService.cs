/*
 * Builds Excel workbooks in memory with ClosedXML and returns them as byte arrays: a single-sheet
 * participant list for a workshop, and a multi-sheet share (settlement) report. ShareReportTables
 * first describes the share report as a sequence of titled tables, and ExportShareReport then
 * renders each table onto its own worksheet, choosing the cell type from each value's runtime
 * type. Both exports follow the same order: ConfigureWorksheet sets right-to-left defaults,
 * AddTableHeaders writes the header row and returns the next free row, StyleDataRow runs once per
 * data row, then AutoFitColumns and SaveToBytes. Row positions pass between helpers as returned
 * ints, so each caller must keep using the value a helper returns.
 */
using ClinicManager.Api;
using ClinicManager.Core.Models;
using ClinicManager.Core.Helpers;
using ClinicManager.Core.Money;
using ClinicManager.Core.Time;
using ClosedXML.Excel;

namespace ClinicManager.Services.Export;

/// <summary>
/// Service for exporting data to Excel files with RTL (Persian) support
/// </summary>
public static class ExcelExportService
{
    /// <summary>
    /// Read-only palette shared by every workbook this class builds; header cells, borders and the
    /// report title draw their colours from here.
    /// </summary>
    private static readonly XLColor PrimaryColor = XLColor.FromHtml("#2196F3");
    private static readonly XLColor HeaderColor = XLColor.FromHtml("#1976D2");
    private static readonly XLColor LightBlue = XLColor.FromHtml("#E3F2FD");
    private static readonly XLColor BorderColor = XLColor.FromHtml("#BDBDBD");

    /// <summary>
    /// Export workshop participants to Excel
    /// </summary>
    public static byte[] ExportWorkshopParticipants(string workshopTitle, IReadOnlyList<WorkshopParticipant> participants, IReadOnlyDictionary<int, double>? attendanceRates = null)
    {
        // The workbook is disposed when the method returns, which happens after SaveToBytes has
        // written its content into the returned array.
        using var workbook = new XLWorkbook();
        var ws = workbook.AddWorksheet("شرکت‌کنندگان");
        
        ConfigureWorksheet(ws);
        
        var row = 1;
        
        // Header
        row = AddReportHeader(ws, row, $"لیست شرکت‌کنندگان — {workshopTitle}", ClinicClock.Now);
        row++;
        
        // Table headers
        var headers = new[] { "ردیف", "نام", "تلفن", "کد ملی", "وضعیت", "وضعیت پرداخت", "مبلغ پرداختی", "درصد حضور", "وضعیت گواهی", "شماره گواهی" };
        row = AddTableHeaders(ws, row, headers);
        
        // Data rows
        var index = 1;
        foreach (var p in participants)
        {
            // A null dictionary or an id missing from it yields null, which is later printed as
            // "-".
            var attendanceRate = attendanceRates?.TryGetValue(p.Id, out var rate) == true ? rate : (double?)null;
            
            // The running number counts participants in enumeration order starting at 1,
            // independent of the sheet row.
            ws.Cell(row, 1).Value = index++;
            ws.Cell(row, 2).Value = p.DisplayName;
            ws.Cell(row, 3).Value = p.Phone ?? "";
            ws.Cell(row, 4).Value = p.NationalId ?? "";
            ws.Cell(row, 5).Value = p.StatusDisplay;
            ws.Cell(row, 6).Value = p.PaymentStatusDisplay;
            // The amount is written as formatted text, not a number, so this column cannot be
            // summed in Excel.
            ws.Cell(row, 7).Value = FormatCurrency(p.AmountPaid);
            // Rounded to a whole percent with the Persian percent sign; for example, 87.6 becomes
            // "88٪".
            ws.Cell(row, 8).Value = attendanceRate.HasValue ? $"{attendanceRate.Value:F0}٪" : "-";
            ws.Cell(row, 9).Value = p.CertificateStatusDisplay;
            ws.Cell(row, 10).Value = p.CertificateNumber ?? "-";
            
            // With data starting on row 7, rows 8, 10 and so on get the alternate fill.
            StyleDataRow(ws, row, headers.Length);
            row++;
        }
        
        AutoFitColumns(ws);
        return SaveToBytes(workbook);
    }

    /// <summary>
    /// Labeled table of a share report; each one becomes a worksheet.
    /// </summary>
    public sealed record ShareReportTable(string Title, string[] Headers, IEnumerable<object[]> Rows);

    /// <summary>Persian label of a contract type key.</summary>
    private static string ContractScopeLabel(string key) => key switch
    {
        "percent" => "قرارداد درصدی",
        "package" => "پکیج",
        "co_therapy" => "هم‌درمانی",
        "clinic_service" => "خدمت کلینیک",
        "psych_test" => "آزمون روان‌شناسی",
        _ => "دریافت مستقل",
    };

    /// <summary>
    /// Iterator, so nothing runs until the caller enumerates it, and each enumeration recomputes
    /// everything. The contract filter only narrows the session details and per-receipt sheets; the
    /// summary totals, therapist breakdown and period rates come unfiltered from report.Totals and
    /// report.Rows. Sheets are yielded in a fixed order: summary, therapists, rates, sessions,
    /// receipts, adjustments, reconciliation. The summary, therapists and sessions tables are
    /// always yielded; the others only when they have rows.
    /// </summary>
    public static IEnumerable<ShareReportTable> ShareReportTables(ShareReportDto report, string clinicName = "", string contractFilter = "all")
    {
        // "all" keeps every item; any other value must equal ContractType exactly (ordinal string
        // comparison). The list is built once because it is reused for the label, the session rows
        // and the receipt rows.
        var items = report.Items
            .Where(i => contractFilter == "all" || i.ContractType == contractFilter)
            .ToList();
        // Values mix strings, ints and decimals, and ExportShareReport types each cell from them.
        // In the detail-type row, ?? binds tighter than ?:, so a filter that matches no items
        // falls back to ContractScopeLabel. Extras and overtime are added together into one
        // figure.
        yield return new ShareReportTable(
            "خلاصه گزارش",
            ["شرح", "مقدار"],
            [
                ["کلینیک", string.IsNullOrWhiteSpace(clinicName) ? "—" : clinicName],
                ["بازه", JalaliText(report.FromDate) + " تا " + JalaliText(report.ToDate)],
                ["نوع جزئیات", contractFilter == "all" ? "همه انواع" : items.FirstOrDefault()?.ContractTypeLabel ?? ContractScopeLabel(contractFilter)],
                ["مبنای خلاصه", "همه قراردادهای این بازه و درمانگر"],
                ["منبع داده", report.DataSource == "server" ? "سرور" : "داده محلی دستگاه"],
                ["وضعیت تأیید تسویه", report.Confirmation switch
                {
                    "confirmed" => "تأیید شده",
                    "pending" => "در انتظار تأیید سرور",
                    "blocked" => "تغییر نگه داشته یا رد شده",
                    _ => "نسخه محلی",
                }],
                ["نمایش مبلغ تسویه", report.SettlementAvailable ? "ماه شمسی کامل" : "فقط در ماه شمسی کامل"],
                ["تعداد جلسات تکمیل شده", report.Totals.SessionCount],
                ["جمع ناخالص", report.Totals.Gross],
                ["تخفیف کل", report.Totals.DiscountTotal],
                ["تخفیف از سهم هر دو", report.Totals.DiscountBoth],
                ["تخفیف از سهم کلینیک", report.Totals.DiscountClinic],
                ["تخفیف از سهم درمانگر", report.Totals.DiscountTherapist],
                ["خدمات اضافه و اضافه وقت", report.Totals.ExtrasTotal + report.Totals.OvertimeTotal],
                ["خالص قابل پرداخت", report.Totals.Net],
                ["دریافت شده واقعی", report.Totals.Received],
                ["مانده دریافت نشده", report.Totals.Outstanding],
                ["سهم درمانگران", report.Totals.TherapistShare],
                ["سهم کلینیک", report.Totals.ClinicShare],
                ["خدمات ثابت کلینیک", report.Totals.ServiceIncome],
                ["دریافتی بدون تخصیص به درمانگر", report.UnassignedIncome],
                ["پرداخت شده به درمانگران", report.Totals.PaidAmount],
                ["مانده تسویه", report.Totals.Balance],
                ["تعدیلات تسویه", report.Totals.AdjustmentsTotal],
                ["عودت", report.Totals.RefundedAmount],
                ["اصلاحیه سهم", report.Totals.JournalAdjustmentTotal],
                ["سهم قابل تسویه پس از اصلاحیه", report.Totals.AdjustedTherapistShare],
            ]);

        // The header array and each object array must keep the same length and order, because the
        // export writes values by position and styles exactly as many columns as there are
        // headers.
        yield return new ShareReportTable(
            "تفکیک درمانگران",
            ["درمانگر", "تعداد جلسات", "ناخالص", "تخفیف کل", "تخفیف هر دو", "تخفیف کلینیک", "تخفیف درمانگر", "خدمات اضافه و اضافه‌وقت",
                "خالص", "دریافت‌شده", "مانده دریافت‌نشده", "سهم درمانگر", "سهم کلینیک", "پرداخت‌شده", "مانده تسویه", "تعدیل", "توضیح محاسبه", "عودت", "اصلاحیه سهم", "سهم قابل تسویه پس از اصلاحیه"],
            report.Rows.Select(r => new object[]
            {
                r.Name,
                r.SessionCount,
                r.Gross,
                r.DiscountTotal,
                r.DiscountBoth,
                r.DiscountClinic,
                r.DiscountTherapist,
                r.ExtrasTotal + r.OvertimeTotal,
                r.Net,
                r.Received,
                r.Outstanding,
                r.TherapistShare,
                r.ClinicShare,
                r.PaidAmount,
                r.Balance,
                r.AdjustmentsTotal,
                r.Explanation,
                r.RefundedAmount,
                r.JournalAdjustmentTotal,
                r.AdjustedTherapistShare,
            }));

        // Flattens each therapist's contract rates into rows; a therapist with no rates
        // contributes none. Any RegisteredBy value other than "therapist" is labelled as
        // registered by the clinic.
        var periodRates = report.Rows
            .SelectMany(row => row.ContractRates.Select(rate => new object[]
            {
                row.Name,
                ContractScopeLabel(rate.ContractType),
                rate.RegisteredBy == "therapist" ? "ثبت خود درمانگر" : "ثبت کلینیک",
                rate.SourceLabel,
                rate.ClinicPercent,
                rate.TherapistPoolPercent,
                rate.ClinicShare,
                rate.TherapistShare,
            }))
            .ToList();
        // The rates sheet is skipped entirely when no therapist has any rate.
        if (periodRates.Count > 0)
        {
            yield return new ShareReportTable(
                "نرخ‌های دوره",
                ["درمانگر", "نوع قرارداد", "ثبت نوبت", "مبنای نرخ", "نرخ کلینیک", "درصد از استخر درمانگران", "سهم کلینیک", "سهم درمانگر"],
                periodRates);
        }

        // Always yielded, even when the filter leaves no items; in that case the sheet has headers
        // only.
        yield return new ShareReportTable(
            "جزئیات جلسات",
            ["تاریخ", "مراجع", "درمانگر", "وضعیت", "نوع قرارداد", "ناخالص", "تخفیف کل", "محل کسر تخفیف", "خدمات اضافه و اضافه‌وقت", "خالص", "دریافت‌شده", "مانده دریافت‌نشده", "سهم درمانگر", "سهم کلینیک", "توضیح محاسبه", "عودت",
                "شناسه ردیف", "درمانگر دوم", "سهم درمانگر اول", "سهم درمانگر دوم", "نرخ کلینیک", "درصد از استخر برای درمانگر اول", "پوشش از خرید پکیج"],
            items.Select(i => new object[]
            {
                JalaliText(i.Date),
                i.ClientName,
                i.TherapistName,
                i.StatusLabel,
                i.ContractTypeLabel,
                i.Gross,
                i.DiscountTotal,
                i.DiscountBearerLabel,
                i.ExtrasTotal + i.OvertimeCharge,
                i.Net,
                i.Received,
                i.Outstanding,
                i.TotalTherapistShare,
                i.ClinicShare,
                i.Explanation,
                i.RefundedAmount,
                i.ItemKey,
                i.SecondTherapistName,
                // The row's own cut by its role in the session: first
                // therapist's share for a primary row, second's for a
                // secondary one.
                i.RoleInSession == "primary" ? i.TherapistShare : 0m,
                i.RoleInSession == "secondary" ? i.TherapistShare : i.SecondTherapistShare,
                i.ClinicPercent,
                i.PrimarySplitPercent,
                i.PackageCovered,
            }));

        // One row per receipt, limited to the report's therapist (as first or
        // second therapist) when one is set.
        var splitRows = items.SelectMany(i => i.Receipts
            .Where(r => report.TherapistId == null
                || report.TherapistId == r.TherapistId
                || report.TherapistId == r.SecondTherapistId)
            .Select(r => new object[]
            {
                i.ItemKey,
                r.PaymentId,
                JalaliText(r.PaymentDate),
                r.TherapistName,
                r.SecondTherapistName,
                r.SourceLabel,
                r.ClinicPercent,
                r.PrimarySplitPercent,
                r.OriginalReceived,
                r.RefundedAmount,
                r.Received,
                r.ClinicShare,
                r.TherapistShare,
                r.SecondTherapistShare,
                DiscountIncidence.Label(r.DiscountBearer),
                r.DiscountAmount,
                r.DiscountBasisGross,
                r.OriginalClinicShare,
                r.OriginalTherapistShare,
                r.OriginalSecondShare,
            }))
            .ToList();
        // Omitted when no receipt survives the therapist filter, including when every item has no
        // receipts.
        if (splitRows.Count > 0)
        {
            yield return new ShareReportTable(
                "مبنای سهم هر دریافت",
                ["شناسه ردیف", "شناسه دریافت", "تاریخ دریافت", "درمانگر اول", "درمانگر دوم", "مبنای سهم", "نرخ کلینیک", "درصد از استخر برای درمانگر اول", "دریافت اولیه", "عودت", "وصولی", "سهم کلینیک", "سهم درمانگر اول", "سهم درمانگر دوم",
                    "محل کسر تخفیف", "تخفیف", "مبنای ناخالص", "سهم اولیه کلینیک", "سهم اولیه درمانگر اول", "سهم اولیه درمانگر دوم"],
                splitRows);
        }

        // Optional sheets: adjustments and reconciliation items appear only when the report
        // carries any.
        if (report.Adjustments.Count > 0)
        {
            yield return new ShareReportTable(
                "تعدیلات",
                ["تاریخ", "درمانگر", "نوع", "مبلغ", "توضیح", "ماه کارکرد", "ماه تسویه"],
                report.Adjustments.Select(a => new object[]
                {
                    JalaliText(a.Date), a.TherapistName, a.KindLabel, a.Amount, a.Notes, a.EarningMonth, a.SettlementMonth,
                }));
        }

        if (report.ReconciliationItems.Count > 0)
        {
            yield return new ShareReportTable(
                "دریافت‌های نیازمند بررسی",
                ["شناسه دریافت", "تاریخ", "وصولی", "دلیل"],
                report.ReconciliationItems.Select(r => new object[]
                {
                    r.PaymentId, JalaliText(r.Date), r.Received, r.Reason,
                }));
        }
    }

    /// <summary>
    /// Share report (printable settlement summary) to Excel. Every number is
    /// exported as a real numeric cell, never text, so an Excel user can sum
    /// a column.
    /// </summary>
    public static byte[] ExportShareReport(ShareReportDto report, string clinicName = "", string contractFilter = "all")
    {
        // Each yielded table becomes one worksheet named after its Title, in the order
        // ShareReportTables produces them.
        using var workbook = new XLWorkbook();
        foreach (var table in ShareReportTables(report, clinicName, contractFilter))
        {
            var ws = workbook.AddWorksheet(table.Title);
            ConfigureWorksheet(ws);
            // Headers go on row 1, so data rows start on row 2, and the first data row is even and
            // therefore shaded.
            var next = AddTableHeaders(ws, 1, table.Headers);
            foreach (var values in table.Rows)
            {
                for (var c = 0; c < values.Length; c++)
                {
                    var cell = ws.Cell(next, c + 1);
                    // Chooses the cell type from the value's runtime type; a value of any other
                    // type, or null, leaves the cell empty.
                    switch (values[c])
                    {
                        case decimal d:
                            cell.Value = d;
                            // Positive values get thousands separators and up to two decimals,
                            // negatives show in red parentheses, and zero shows as 0; for example,
                            // -1234.5 displays as a red (1,234.5) but still sums as -1234.5.
                            cell.Style.NumberFormat.Format = "#,##0.##;[Red](#,##0.##);0";
                            break;
                        case int n:
                            cell.Value = n;
                            break;
                        case string s:
                            cell.Value = s;
                            break;
                    }
                }

                // Post-increment styles the row just written, then moves to the next one.
                StyleDataRow(ws, next++, table.Headers.Length);
            }

            AutoFitColumns(ws);
        }
        return SaveToBytes(workbook);
    }

    /// <summary>
    /// A date as a Persian-digit Jalali date (no time-of-day).
    /// </summary>
    internal static string JalaliText(DateTime dt)
    {
        // The year is padded to four digits and the month and day to two, then the digits are
        // converted to Persian ones; the time of day is dropped.
        var (jy, jm, jd) = JalaliDate.ToParts(dt);
        return TomanText.ToPersianDigits($"{jy:0000}/{jm:00}/{jd:00}");
    }

    #region Helper Methods
    
    private static void ConfigureWorksheet(IXLWorksheet ws)
    {
        // Sheet-wide defaults; header and data cells later override the right alignment with
        // centred text.
        ws.RightToLeft = true;
        ws.Style.Font.FontName = "Tahoma";
        ws.Style.Font.FontSize = 10;
        ws.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
    }
    
    /// <summary>
    /// Writes four rows starting at row, namely the clinic name, the title, the generation time and
    /// a bordered rule, each spanning columns 1 to 6, and returns the row after the rule. Starting
    /// at 1, it returns 5.
    /// </summary>
    private static int AddReportHeader(IXLWorksheet ws, int row, string title, DateTime generatedAt)
    {
        // Clinic name
        var clinicCell = ws.Cell(row, 1);
        // The clinic line is fixed text, the same for every report.
        clinicCell.Value = "کلینیک روانشناسی نمونه";
        clinicCell.Style.Font.Bold = true;
        clinicCell.Style.Font.FontSize = 16;
        clinicCell.Style.Font.FontColor = PrimaryColor;
        ws.Range(row, 1, row, 6).Merge();
        row++;
        
        // Report title
        var titleCell = ws.Cell(row, 1);
        titleCell.Value = title;
        titleCell.Style.Font.Bold = true;
        titleCell.Style.Font.FontSize = 14;
        ws.Range(row, 1, row, 6).Merge();
        row++;
        
        // Generated date
        var dateCell = ws.Cell(row, 1);
        dateCell.Value = $"تاریخ تولید: {JalaliDate.ShortWithTime(generatedAt)}";
        dateCell.Style.Font.FontSize = 9;
        dateCell.Style.Font.FontColor = XLColor.Gray;
        ws.Range(row, 1, row, 6).Merge();
        row++;
        
        // Line
        var lineRange = ws.Range(row, 1, row, 6);
        // Only the bottom edge of this otherwise empty row is drawn, which forms a separator under
        // the header block.
        lineRange.Style.Border.BottomBorder = XLBorderStyleValues.Medium;
        lineRange.Style.Border.BottomBorderColor = PrimaryColor;
        row++;
        
        return row;
    }
    
    /// <summary>
    /// Writes a single bold title band merged across columns 1 to 6 and returns the row directly
    /// below it.
    /// </summary>
    private static int AddSectionTitle(IXLWorksheet ws, int row, string title)
    {
        var cell = ws.Cell(row, 1);
        cell.Value = title;
        cell.Style.Font.Bold = true;
        cell.Style.Font.FontSize = 12;
        cell.Style.Font.FontColor = XLColor.White;
        cell.Style.Fill.BackgroundColor = HeaderColor;
        cell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
        
        var range = ws.Range(row, 1, row, 6);
        range.Merge();
        range.Style.Fill.BackgroundColor = HeaderColor;
        
        return row + 1;
    }
    
    /// <summary>
    /// Places label/value pairs in bands of four columns: each label sits above its value, so each
    /// band uses two rows. Returns the row after the last band. With 5 items starting at row r,
    /// items 1 to 4 fill rows r and r+1, item 5 fills r+2 and r+3, and r+4 is returned.
    /// </summary>
    private static int AddSummarySection(IXLWorksheet ws, int row, string title, Dictionary<string, string> items)
    {
        row = AddSectionTitle(ws, row, title);
        
        var col = 1;
        var itemsPerRow = 4;
        var itemCount = 0;
        
        foreach (var item in items)
        {
            var labelCell = ws.Cell(row, col);
            labelCell.Value = item.Key;
            labelCell.Style.Font.FontSize = 9;
            labelCell.Style.Font.FontColor = XLColor.Gray;
            
            var valueCell = ws.Cell(row + 1, col);
            valueCell.Value = item.Value;
            valueCell.Style.Font.Bold = true;
            valueCell.Style.Font.FontSize = 11;
            
            col++;
            itemCount++;
            
            if (itemCount % itemsPerRow == 0)
            {
                row += 2;
                col = 1;
            }
        }
        
        // A partly filled last band still needs its two rows counted, which the loop only does
        // after a full band of four.
        if (itemCount % itemsPerRow != 0)
        {
            row += 2;
        }
        
        // Add borders around section
        var sectionRange = ws.Range(row - ((items.Count / itemsPerRow) + 1) * 2, 1, row - 1, itemsPerRow);
        sectionRange.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
        sectionRange.Style.Border.OutsideBorderColor = BorderColor;
        
        return row;
    }
    
    /// <summary>
    /// One row per entry, with the bold key and a colon in column 1 and the value in column 2;
    /// returns the row after the last entry.
    /// </summary>
    private static int AddInfoSection(IXLWorksheet ws, int row, Dictionary<string, string> items)
    {
        foreach (var item in items)
        {
            ws.Cell(row, 1).Value = item.Key + ":";
            ws.Cell(row, 1).Style.Font.Bold = true;
            ws.Cell(row, 2).Value = item.Value;
            row++;
        }
        return row;
    }
    
    /// <summary>
    /// Writes one styled header cell per string starting at column 1, and returns row + 1 as the
    /// first data row.
    /// </summary>
    private static int AddTableHeaders(IXLWorksheet ws, int row, string[] headers)
    {
        for (var i = 0; i < headers.Length; i++)
        {
            var cell = ws.Cell(row, i + 1);
            cell.Value = headers[i];
            cell.Style.Font.Bold = true;
            cell.Style.Font.FontSize = 10;
            cell.Style.Fill.BackgroundColor = LightBlue;
            cell.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
            cell.Style.Border.OutsideBorderColor = BorderColor;
            cell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
        }
        return row + 1;
    }
    
    /// <summary>
    /// Borders and centres exactly colCount cells, so the caller must pass the header count to keep
    /// data rows as wide as the header.
    /// </summary>
    private static void StyleDataRow(IXLWorksheet ws, int row, int colCount)
    {
        for (var col = 1; col <= colCount; col++)
        {
            var cell = ws.Cell(row, col);
            cell.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
            cell.Style.Border.OutsideBorderColor = BorderColor;
            cell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
        }
        
        // Alternate row colors
        if (row % 2 == 0)
        {
            var range = ws.Range(row, 1, row, colCount);
            range.Style.Fill.BackgroundColor = XLColor.FromHtml("#FAFAFA");
        }
    }
    
    private static void AutoFitColumns(IXLWorksheet ws)
    {
        // Fits widths to content first, then clamps every used column to between 10 and 40; for
        // example, a computed width of 55 becomes 40 and one of 6 becomes 10.
        ws.Columns().AdjustToContents();
        
        // Set reasonable min/max width
        foreach (var col in ws.ColumnsUsed())
        {
            if (col.Width > 40) col.Width = 40;
            if (col.Width < 10) col.Width = 10;
        }
    }
    
    /// <summary>
    /// Saves the whole workbook into a memory stream and returns its contents as a byte array,
    /// which callers receive as the file body.
    /// </summary>
    private static byte[] SaveToBytes(XLWorkbook workbook)
    {
        using var ms = new MemoryStream();
        workbook.SaveAs(ms);
        return ms.ToArray();
    }
    
    /// <summary>
    /// Whole-number amount with the current culture's group separators plus the Toman unit, for
    /// example 150000 as "150,000 تومان".
    /// </summary>
    private static string FormatCurrency(decimal amount) => $"{amount:N0} تومان";
    
    /// <summary>
    /// Durations under an hour are shown in whole minutes, longer ones in hours with one decimal;
    /// for example, 45 minutes gives "45 دقیقه" and 90 minutes gives "1.5 ساعت".
    /// </summary>
    private static string FormatTimeSpan(TimeSpan time) => time.TotalMinutes < 60 ? $"{time.TotalMinutes:F0} دقیقه" : $"{time.TotalHours:F1} ساعت";
    
    #endregion
}
