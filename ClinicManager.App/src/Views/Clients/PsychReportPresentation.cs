/*
 * Formats psychological-test report data for a Persian display: scores become 0–1 ratios, and
 * numbers, durations and dates use Persian digits. Load errors become user messages. Role checks
 * pass a null role on as empty. All members are stateless static helpers with no required call
 * order.
 */
using ClinicManager.App.Helpers;using ClinicManager.Core.Models;using ClinicManager.Core.Time;using System.Globalization;using System.Net;using System.Net.Http;using System.IO;using System.Text.RegularExpressions;using ClinicManager.Core.Helpers;
namespace ClinicManager.App.Views.Clients;
public static class PsychReportPresentation
{
    /// <summary>
    /// Gives 0 when any input is not finite or the range is empty or reversed; otherwise clamps, so
    /// value 15 with range 0–10 gives 1, and 5 gives 0.5.
    /// </summary>
    public static double Ratio(double value,double min,double max)=>double.IsFinite(value) && double.IsFinite(min) && double.IsFinite(max) && max > min ? Math.Clamp((value-min)/(max-min),0,1) : 0;
    public static bool CanRead(string? role)=>RoleAccess.CanViewMedicalRecords(role??"");
    public static bool CanPrint(string? role)=>RoleAccess.CanPrintClinicalRecord(role??"");
    public static bool CanReview(string? role,bool inServerQueue)=>CanRead(role) && inServerQueue;
    /// <summary>
    /// Rounds to two decimals first (3.456 gives 3.46, and 2.0 gives 2), then swaps the dot for the
    /// Arabic decimal separator.
    /// </summary>
    public static string Number(double value)=>value.ToString("0.##",CultureInfo.InvariantCulture).Replace(".", "٫").ToPersianDigits();
    public static string Number(double? value)=>value is { } number ? Number(number) : "—";
    /// <summary>
    /// The capturing group makes Split keep matched links and labelled hex identifiers as their own
    /// parts, which pass through unchanged so their digits stay ASCII.
    /// </summary>
    public static string NormalizeText(string? value)=>string.Concat(Regex.Split(value??"",@"(https?://[^\s<>]+|(?<=شناسه منابع: )[A-Fa-f0-9]{12,64}\b)").Select(part=>Regex.IsMatch(part,@"^https?://|\A[A-Fa-f0-9]{12,64}\z")?part:PersianTypography.Normalize(part).ToPersianDigits()));
    public static string Duration(int minutes)=>minutes<=0?"زمان تخمینی ثبت نشده":"حدود "+minutes.ToString(CultureInfo.InvariantCulture).ToPersianDigits()+" دقیقه";
    public static string Date(DateTimeOffset? value)=>value is { } at?PersianCalendarHelper.FormatFullDate(ClinicClock.FromUtc(at.UtcDateTime)):"ثبت نشده";
    /// <summary>
    /// Specific HTTP statuses are checked before the generic fallback.
    /// </summary>
    public static string FailureMessage(Exception error)=>error is HttpRequestException { StatusCode: HttpStatusCode.Unauthorized }?"برای دیدن گزارش دوباره وارد حساب خود شوید.":error is HttpRequestException { StatusCode: HttpStatusCode.Forbidden }?"اجازه دیدن این گزارش را ندارید. برای بررسی دسترسی با مدیر مرکز گفت‌وگو کنید.":error is HttpRequestException { StatusCode: HttpStatusCode.NotFound }?"گزارش این آزمون در دسترس نیست. فهرست آزمون‌ها را تازه کنید و دوباره تلاش کنید.":error is InvalidDataException?"گزارش کامل خوانده نشد. چیزی تغییر نکرده است؛ دوباره تلاش کنید.":"گزارش خوانده نشد. اتصال اینترنت را بررسی کنید و دوباره تلاش کنید. این گزارش برای استفاده آفلاین ذخیره نمی‌شود.";
    /// <summary>
    /// Rejects zero and negative identifiers.
    /// </summary>
    public static Uri ReviewUri(int instanceId)=>instanceId>0? new($"https://panel.clinic-portal.example/clinic/psych-tests?review={instanceId}"):throw new ArgumentOutOfRangeException(nameof(instanceId));
}
