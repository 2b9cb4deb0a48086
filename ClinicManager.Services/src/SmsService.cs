/*
 * Builds and sends client text messages through the API client: free-form single and bulk sends,
 * and appointment, welcome, birthday and survey messages. It also reads credit, status, history,
 * logs, stats and templates. Each message method first loads its rows in a short-lived context
 * from the factory and disposes it, then composes Persian text and hands it to SendAsync.
 * SendAsync turns send exceptions into a failed SmsResult, so callers branch on Success rather
 * than catching. The two reminder paths then flag the appointment as reminded through the write
 * gate and queue that change for sync.
 */
using ClinicManager.Api;
using ClinicManager.Core.Helpers;
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Models;
using ClinicManager.Core.Sync;
using ClinicManager.Core.Time;
using ClinicManager.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace ClinicManager.Services;

public class SmsService : ISmsService
{
    private readonly IApiClient _apiClient;
    private readonly IDbContextFactory<ClinicDbContext> _dbFactory;
    private readonly IDbWriteGate _writeGate;
    /// <summary>
    /// Logger and offline-first service are optional, so every use goes through a null-conditional
    /// and a missing service silently skips logging or sync queueing.
    /// </summary>
    private readonly ILogger<SmsService>? _logger;
    private readonly IOfflineFirstService? _offlineFirst;

    /// <summary>برچسب نمایشی وقتی نام/نام‌خانوادگی در پیامک ناقص است.</summary>
    private const string DefaultClientLabel = "همراه";

    /// <summary>برچسب نمایشی وقتی نام کلینیک تنظیم نشده.</summary>
    private const string DefaultClinicLabel = "کلینیک";

    public SmsService(
        IApiClient apiClient,
        IDbContextFactory<ClinicDbContext> dbFactory,
        IDbWriteGate writeGate,
        ILogger<SmsService>? logger = null,
        IOfflineFirstService? offlineFirst = null)
    {
        _apiClient = apiClient;
        _dbFactory = dbFactory;
        _writeGate = writeGate;
        _logger = logger;
        _offlineFirst = offlineFirst;
    }

    // نام نمایشی مراجع در پیامک — نام ناقص یا عنوان پیش‌فرض «بدون نام»
    // با «همراه» عوض می‌شود تا متن طبیعی بماند.
    private static string ClientSmsName(Client? client)
    {
        // With no client row the greeting still reads naturally, using the default label.
        if (client is null) return DefaultClientLabel;
        // Concatenating a null name part yields an empty string, so FirstName "Sara" with a null
        // LastName gives "Sara " and trims to "Sara"; two empty parts give " ", which trims to
        // empty and falls to the default label below.
        var name = (client.FirstName + " " + client.LastName).Trim();
        if (string.IsNullOrWhiteSpace(name) || name == "بدون نام")
            return DefaultClientLabel;
        return name;
    }

    // نام کلینیک از جدول Clinics خوانده می‌شود. روی خطا یا نبودن نام، null برمی‌گردد.
    private async Task<string?> ClinicNameAsync()
    {
        try
        {
            using var db = _dbFactory.CreateDbContext();
            // Reads whatever row the Clinics table returns first, with no ordering, so this
            // assumes one clinic row. A whitespace-only name is treated the same as no name.
            var name = (await db.Clinics.FirstOrDefaultAsync())?.Name?.Trim();
            return string.IsNullOrWhiteSpace(name) ? null : name;
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "ClinicNameAsync failed — پیامک بدون نام کلینیک می‌رود");
            return null;
        }
    }

    /// <summary>
    /// Wraps ClinicNameAsync so template messages always have a clinic label; lookup errors were
    /// already logged and turned into null there.
    /// </summary>
    private async Task<string> ClinicSmsNameAsync()
        => (await ClinicNameAsync()) ?? DefaultClinicLabel;

    /// <summary>
    /// نشان «پیامک یادآوری فرستاده شده» را روی نوبت ثبت می‌کند و آن را برای همگام‌سازی در صف می‌گذارد.
    /// </summary>
    private async Task MarkReminderSentAsync(int appointmentId)
    {
        // The whole read-modify-save runs inside the write gate, so this update is serialized with
        // other writes that use the same gate.
        await _writeGate.RunAsync(async () =>
        {
            using var db = _dbFactory.CreateDbContext();
            var appt = await db.Appointments.FirstOrDefaultAsync(a => a.Id == appointmentId);
            if (appt == null) return;
            appt.SmsReminderSent = true;
            appt.UpdatedAt = ClinicClock.Now;
            // Rows without a local id get one here, so the queued sync operation has an identifier
            // to refer to.
            if (appt.LocalId == Guid.Empty) appt.LocalId = Guid.NewGuid();
            appt.SyncStatus = SyncStatus.Pending;
            // Marking Pending and bumping Version flags the row as changed locally for the sync
            // layer; a reminder flag set twice bumps the version twice.
            appt.Version += 1;
            // The queue call is given the same context and runs before SaveChangesAsync. When no
            // offline-first service is registered, a completed task is awaited instead and only
            // the flag is saved.
            await (_offlineFirst?.QueueOperationOnlyAsync(db, appt, OperationType.Update) ?? Task.CompletedTask);
            await db.SaveChangesAsync();
        });
    }

    public async Task<SmsResult> SendAsync(string phoneNumber, string message)
    {
        try
        {
            // Exceptions from the API client are the only failure path handled here; a result the
            // API returns with Success false passes through unchanged.
            var result = await _apiClient.SendSmsAsync(phoneNumber, message);
            _logger?.LogInformation("SMS sent to {Phone}: {MessageId}", phoneNumber, result.MessageId);
            return result;
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to send SMS to {Phone}", phoneNumber);
            // A failed send yields a result that carries the target number and the exception
            // message instead of throwing, which is what lets the bulk and template methods keep
            // going.
            return new SmsResult
            {
                Success = false,
                PhoneNumber = phoneNumber,
                Error = ex.Message
            };
        }
    }

    public async Task<List<SmsResult>> SendBulkAsync(List<string> phoneNumbers, string message)
    {
        var results = new List<SmsResult>();

        // Sends one at a time in list order and returns one result per input, in the same order.
        // Duplicate numbers are sent twice, and an empty list returns an empty list without
        // calling the API.
        foreach (var phoneNumber in phoneNumbers)
        {
            var result = await SendAsync(phoneNumber, message);
            results.Add(result);
        }

        return results;
    }

    public async Task<SmsResult> SendAppointmentReminderAsync(int appointmentId)
    {
        Appointment? appointment;
        Client? client;
        // The context is disposed before the network send, so no database connection is held while
        // waiting on the SMS API.
        using (var db = _dbFactory.CreateDbContext())
        {
            appointment = await db.Appointments
                .FirstOrDefaultAsync(a => a.Id == appointmentId);
            if (appointment == null)
                return new SmsResult { Success = false, Error = "نوبت یافت نشد" };

            client = await db.Clients.FirstOrDefaultAsync(c => c.Id == appointment.ClientId);
        }
        // A missing appointment and a missing client return different error texts, and neither
        // reaches the API.
        if (client == null)
            return new SmsResult { Success = false, Error = "مراجع یافت نشد" };

        var clientName = ClientSmsName(client);
        var jalaliDate = JalaliDate.ShortAscii(appointment.AppointmentDate);
        var time = appointment.TimeDisplay;
        var clinicName = await ClinicSmsNameAsync();

        // The message has four lines: greeting, Jalali date, time, and clinic name, which falls
        // back to the default clinic label.
        var message = $"{clientName} عزیز، یادآوری نوبت شما:\nتاریخ: {jalaliDate}\nساعت: {time}\n{clinicName}";

        // پس از موفقیت نشان ارسال ثبت می‌شود تا پیام تکراری نرود.
        var result = await SendAsync(client.Phone, message);
        // The reminder flag is written only after a successful send, so a failed send can be
        // retried. An exception from MarkReminderSentAsync is not caught here and reaches the
        // caller even though the message already went out.
        if (result.Success)
            await MarkReminderSentAsync(appointmentId);
        return result;
    }

    public async Task<SmsResult> SendAppointmentConfirmationAsync(int appointmentId)
    {
        Appointment? appointment;
        Client? client;
        Therapist? therapist;
        string clinicName;
        string? clinicPhone;
        using (var db = _dbFactory.CreateDbContext())
        {
            appointment = await db.Appointments.FirstOrDefaultAsync(a => a.Id == appointmentId);
            if (appointment == null)
                return new SmsResult { Success = false, Error = "نوبت یافت نشد" };

            client = await db.Clients.FirstOrDefaultAsync(c => c.Id == appointment.ClientId);
            therapist = await db.Therapists.FirstOrDefaultAsync(t => t.Id == appointment.TherapistId);
            var clinic = await db.Clinics.FirstOrDefaultAsync();
            // The clinic name here is read directly rather than through ClinicSmsNameAsync, so an
            // empty name leaves the clinic phrase out instead of using the default label.
            clinicName = clinic?.Name?.Trim() ?? "";
            clinicPhone = clinic?.Phone?.Trim();
        }
        if (client == null)
            return new SmsResult { Success = false, Error = "مراجع یافت نشد" };

        // The fallback therapist label applies only when no therapist row exists; a therapist
        // whose names are both empty yields an empty name in the text.
        var therapistName = therapist != null
            ? $"{therapist.FirstName} {therapist.LastName}".Trim()
            : "درمانگر";

        // Example: clinic name "Sana" gives a segment of a space, the Persian word for "at", and
        // "Sana"; an empty name gives an empty segment and the sentence reads without a location.
        var clinicSegment = string.IsNullOrEmpty(clinicName) ? "" : $" در {clinicName}";
        var dateShort = JalaliDate.ShortAscii(appointment.AppointmentDate);
        // The clinic phone is added on its own line only when it is non-empty, so the
        // call-to-action line ends cleanly when no phone is set.
        var phoneSegment = string.IsNullOrEmpty(clinicPhone) ? "" : $"\n{clinicPhone}";

        var message = $"{ClientSmsName(client)} عزیز 🌿\n" +
                      $"نوبت شما با {therapistName}{clinicSegment} برای {dateShort} ساعت {appointment.TimeDisplay} ثبت شد.\n" +
                      $"در صورت تمایل لغو تماس بگیرید{phoneSegment}";

        return await SendAsync(client.Phone, message);
    }

    /// <summary>پیامک لغو نوبت به مراجع.</summary>
    public async Task<SmsResult> SendAppointmentCancellationAsync(int appointmentId)
    {
        Appointment? appointment;
        Client? client;
        Therapist? therapist;
        string clinicName;
        string? clinicPhone;
        // Same loading and segment rules as the confirmation message; only the verb and the
        // closing line differ, and no reminder flag is touched.
        using (var db = _dbFactory.CreateDbContext())
        {
            appointment = await db.Appointments.FirstOrDefaultAsync(a => a.Id == appointmentId);
            if (appointment == null)
                return new SmsResult { Success = false, Error = "نوبت یافت نشد" };

            client = await db.Clients.FirstOrDefaultAsync(c => c.Id == appointment.ClientId);
            therapist = await db.Therapists.FirstOrDefaultAsync(t => t.Id == appointment.TherapistId);
            var clinic = await db.Clinics.FirstOrDefaultAsync();
            clinicName = clinic?.Name?.Trim() ?? "";
            clinicPhone = clinic?.Phone?.Trim();
        }
        if (client == null)
            return new SmsResult { Success = false, Error = "مراجع یافت نشد" };

        var therapistName = therapist != null
            ? $"{therapist.FirstName} {therapist.LastName}".Trim()
            : "درمانگر";

        var clinicSegment = string.IsNullOrEmpty(clinicName) ? "" : $" در {clinicName}";
        var phoneSegment = string.IsNullOrEmpty(clinicPhone) ? "" : $"\n{clinicPhone}";
        var message = $"{ClientSmsName(client)} عزیز 🌿\n" +
                      $"نوبت شما با {therapistName}{clinicSegment} برای {JalaliDate.ShortAscii(appointment.AppointmentDate)} ساعت {appointment.TimeDisplay} لغو شد.\n" +
                      $"برای هماهنگی مجدد تماس بگیرید{phoneSegment}";

        return await SendAsync(client.Phone, message);
    }

    public async Task<SmsClinicCredit?> GetClinicCreditAsync()
    {
        try
        {
            return await _apiClient.GetSmsClinicCreditAsync();
        }
        catch
        {
            // Any API failure becomes null, so callers must treat null as unknown credit, not
            // zero.
            return null;
        }
    }

    public async Task<SmsStatus> GetStatusAsync(string messageId)
    {
        try
        {
            return await _apiClient.GetSmsStatusAsync(messageId);
        }
        catch
        {
            // Every failure collapses to SmsStatus.Unknown, hiding whether the message id or the
            // connection was the problem.
            return SmsStatus.Unknown;
        }
    }

    public async Task<List<SmsHistory>> GetHistoryAsync(DateTime? startDate = null, DateTime? endDate = null)
    {
        try
        {
            return await _apiClient.GetSmsHistoryAsync(startDate, endDate);
        }
        catch
        {
            // Failures return an empty list, which cannot be told apart from a period with no
            // messages.
            return new List<SmsHistory>();
        }
    }

    // ─── Enhanced SMS Operations ───

    public async Task<SmsSendSummary> SendBulkWithSummaryAsync(List<string> phoneNumbers, string message)
    {
        try
        {
            // The whole batch goes to the API in one call, unlike SendBulkAsync, which loops on
            // the client.
            return await _apiClient.SendBulkSmsAsync(phoneNumbers, message);
        }
        catch (Exception ex)
        {
            // On an exception every number is counted as failed, for example a three-number list
            // gives SentCount 0 and FailedCount 3.
            return new SmsSendSummary { SentCount = 0, FailedCount = phoneNumbers.Count, Message = ex.Message };
        }
    }

    /// <summary>
    /// Skip and limit are passed through unchecked, and the optional status filter is forwarded as
    /// given.
    /// </summary>
    public async Task<List<SmsHistory>> GetLogsPagedAsync(int skip, int limit, string status = null)
    {
        try
        {
            return await _apiClient.GetSmsLogsPagedAsync(skip, limit, status);
        }
        catch
        {
            return new List<SmsHistory>();
        }
    }

    public async Task<SmsStatsSummary?> GetStatsAsync(int days = 30)
    {
        try
        {
            // Defaults to a 30-day window; errors yield null rather than an empty summary.
            return await _apiClient.GetSmsStatsAsync(days);
        }
        catch
        {
            return null;
        }
    }

    public async Task<List<SmsTemplate>> GetTemplatesAsync()
    {
        try
        {
            // Template lookup errors yield an empty list, so a caller sees no templates rather
            // than an error.
            return await _apiClient.GetSmsTemplatesAsync();
        }
        catch
        {
            return new List<SmsTemplate>();
        }
    }

    // ─── Pre-built SMS templates ───

    public async Task<SmsResult> SendWelcomeAsync(int clientId)
    {
        Client? client;
        using (var db = _dbFactory.CreateDbContext())
        {
            client = await db.Clients.FirstOrDefaultAsync(c => c.Id == clientId);
        }
        // Only a missing client is reported before sending; an empty phone number is still passed
        // to SendAsync.
        if (client == null)
            return new SmsResult { Success = false, Error = "مراجع یافت نشد" };

        // This catch covers the composing steps; errors from the send itself are already turned
        // into a result by SendAsync.
        try
        {
            var phone = client.Phone;
            var name = ClientSmsName(client);
            var clinicName = await ClinicSmsNameAsync();
            var result = await SendAsync(phone,
                $"{name} عزیز، به {clinicName} خوش آمدید 🌱");
            _logger?.LogInformation("Welcome SMS to client #{Id}: success={Success}", clientId, result.Success);
            return result;
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "SendWelcomeAsync failed for client #{Id}", clientId);
            return new SmsResult { Success = false, Error = ex.Message, PhoneNumber = client.Phone };
        }
    }

    /// <summary>
    /// Follows the same load, name and clinic-label steps as the welcome message, with the clinic
    /// name on a second line.
    /// </summary>
    public async Task<SmsResult> SendBirthdayAsync(int clientId)
    {
        Client? client;
        using (var db = _dbFactory.CreateDbContext())
        {
            client = await db.Clients.FirstOrDefaultAsync(c => c.Id == clientId);
        }
        if (client == null)
            return new SmsResult { Success = false, Error = "مراجع یافت نشد" };

        try
        {
            var phone = client.Phone;
            var name = ClientSmsName(client);
            var clinicName = await ClinicSmsNameAsync();
            var result = await SendAsync(phone,
                $"{name} عزیز، تولدتان مبارک 🌱\n{clinicName}");
            _logger?.LogInformation("Birthday SMS to client #{Id}: success={Success}", clientId, result.Success);
            return result;
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "SendBirthdayAsync failed for client #{Id}", clientId);
            return new SmsResult { Success = false, Error = ex.Message, PhoneNumber = client.Phone };
        }
    }

    /// <summary>یادآوری نوبت با قالب: نام مراجع، تاریخ، ساعت، نام درمانگر و نام کلینیک</summary>
    public async Task<SmsResult> SendReminderTemplateAsync(int appointmentId)
    {
        Appointment? appt;
        Client? client;
        Therapist? therapist;
        using (var db = _dbFactory.CreateDbContext())
        {
            appt = await db.Appointments.FirstOrDefaultAsync(a => a.Id == appointmentId);
            if (appt == null)
                return new SmsResult { Success = false, Error = "نوبت یافت نشد" };

            client = await db.Clients.FirstOrDefaultAsync(c => c.Id == appt.ClientId);
            therapist = await db.Therapists.FirstOrDefaultAsync(t => t.Id == appt.TherapistId);
        }
        // Unlike the plain reminder, this template needs both client and therapist and fails with
        // one combined error if either row is missing.
        if (client == null || therapist == null)
            return new SmsResult { Success = false, Error = "اطلاعات ناقص" };

        try
        {
            var phone = client.Phone;
            var name = ClientSmsName(client);
            // First and last names are joined with one space without trimming, so a missing last
            // name leaves a trailing space before the clinic phrase.
            var thName = therapist.FirstName;
            var thLast = therapist.LastName;

            var clinicName = await ClinicSmsNameAsync();
            var message = $"{name} عزیز، یادآوری نوبت شما با {thName} {thLast} در {clinicName}:\n" +
                         $"تاریخ: {JalaliDate.ShortAscii(appt.AppointmentDate)}\n" +
                         $"ساعت: {appt.TimeDisplay}";

            var result = await SendAsync(phone, message);
            // Shares the flag-after-success rule with SendAppointmentReminderAsync. Here a failure
            // while marking is caught below and returned as a failed result even though the SMS
            // was sent.
            if (result.Success)
                await MarkReminderSentAsync(appointmentId);
            return result;
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "SendReminderTemplateAsync failed for appt #{Id}", appointmentId);
            return new SmsResult { Success = false, Error = ex.Message, PhoneNumber = client.Phone };
        }
    }

    /// <summary>پیامک نظرسنجی پس از جلسه (لینک فرم)</summary>
    public async Task<SmsResult> SendSurveyAsync(int sessionId, string? surveyLink = null)
    {
        Session? session;
        Client? client;
        using (var db = _dbFactory.CreateDbContext())
        {
            session = await db.Sessions.FirstOrDefaultAsync(s => s.Id == sessionId);
            if (session == null)
                return new SmsResult { Success = false, Error = "جلسه یافت نشد" };

            // The client is found through the session's ClientId; a session row with no matching
            // client returns the client-not-found error.
            client = await db.Clients.FirstOrDefaultAsync(c => c.Id == session.ClientId);
        }
        if (client == null)
            return new SmsResult { Success = false, Error = "مراجع یافت نشد" };

        try
        {
            var phone = client.Phone;
            var name = ClientSmsName(client);
            var clinicName = await ClinicSmsNameAsync();

            // A null surveyLink falls back to the fixed default form address, while an empty
            // string is sent as given.
            var result = await SendAsync(phone,
                $"{name} عزیز، نظر شما برای {clinicName} مهم است.\n" +
                $"فرم نظرسنجی: {surveyLink ?? "https://panel.clinicapp.example/survey"}");
            return result;
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "SendSurveyAsync failed for session #{Id}", sessionId);
            return new SmsResult { Success = false, Error = ex.Message, PhoneNumber = client.Phone };
        }
    }
}
