/*
 * Handles a clinic user's patient intake actions against the server API: reading a client's intake
 * forms, sending a form link, resending it and revoking it. Each public method checks the current
 * user's role, then that the app is online, and reports outcomes as result objects; exceptions
 * inside its try blocks are caught and turned into failure results. Reading and sending first pass
 * the client through ResolveServerClientAsync, which may process the offline sync queue so that a
 * client created locally has a server id. Resend and revoke call the API directly with a form id.
 * HTTP failures are mapped to user-facing messages by status code.
 */
using System.Net;
using ClinicManager.Api;
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Models;
using ClinicManager.Core.Sync;
using Microsoft.Extensions.Logging;

namespace ClinicManager.Services;

/// <summary>
/// The online clinic-side Patient Intake lifecycle.
///
/// This class enforces the caller's role, resolves the client's stable server
/// identity first, and forwards the server's own answer. The
/// <see cref="IntakeSendResult.SmsSent"/> flag decides whether the UI says "sent".
/// </summary>
public class IntakeFormService : IIntakeFormService
{
    private readonly IApiClient _apiClient;
    private readonly IOfflineFirstService _offlineFirst;
    private readonly IAuthService _authService;
    private readonly IClientService _clientService;
    /// <summary>
    /// Optional; when null, every _logger?. call is skipped and failures are reported only through
    /// the returned results.
    /// </summary>
    private readonly ILogger<IntakeFormService>? _logger;

    public IntakeFormService(
        IApiClient apiClient,
        IOfflineFirstService offlineFirst,
        IAuthService authService,
        IClientService clientService,
        ILogger<IntakeFormService>? logger = null)
    {
        _apiClient = apiClient;
        _offlineFirst = offlineFirst;
        _authService = authService;
        _clientService = clientService;
        _logger = logger;
    }

    /// <summary>
    /// Gives an empty string when no user is signed in, so the role checks below receive a string
    /// and never null.
    /// </summary>
    private string CurrentRole => _authService.GetCurrentUser()?.Role ?? string.Empty;

    /// <summary>
    /// The Therapist match is ordinal, so only that exact casing adds read access beyond what
    /// RoleAccess.CanViewAllClients allows.
    /// </summary>
    private static bool CanReadIntake(string role)
        => RoleAccess.CanViewAllClients(role) || string.Equals(role, "Therapist", StringComparison.Ordinal);

    // Sending/resending/revoking is a clinical-file action.
    private static bool CanManageIntake(string role)
        => RoleAccess.CanEditClient(role);

    /// <summary>
    /// Reading uses CanReadIntake, while send, resend and revoke use CanManageIntake, so a role can
    /// be allowed to read without being allowed to manage.
    /// </summary>
    public async Task<IntakeFetchResult> GetForClientAsync(Client client)
    {
        if (!CanReadIntake(CurrentRole))
            return IntakeFetchResult.Failed(IntakeOperationStatus.NotPermitted,
                "شما دسترسی مشاهده پرونده مراجع را ندارید.");
        // The online check runs before identity resolution, because resolving the client may
        // process the sync queue.
        if (!_offlineFirst.IsOnline)
            return IntakeFetchResult.Failed(IntakeOperationStatus.Offline,
                "وضعیت فرم پذیرش فقط در حالت آنلاین خوانده می‌شود.");

        // The returned status tells PendingSync (client not yet on the server) apart from Failed,
        // and it is passed to the caller unchanged.
        var (server, status, error) = await ResolveServerClientAsync(client);
        if (server == null)
            return IntakeFetchResult.Failed(status, error ?? "شناسه سرور مراجع قابل بازیابی نیست.");

        try
        {
            // Uses the resolved server.Id rather than the Id on the passed client, which can be
            // out of date for a client created offline.
            var forms = await _apiClient.GetIntakeFormsByClientApiAsync(server.Id);
            return IntakeFetchResult.Ok(forms);
        }
        catch (HttpRequestException ex)
        {
            // HttpRequestException is caught before the general handler so that the status-code
            // message from DescribeHttpFailure reaches the user. Any other exception gets a fixed
            // generic message.
            _logger?.LogWarning(ex, "Intake: read failed for client {ClientId}", server.Id);
            return IntakeFetchResult.Failed(IntakeOperationStatus.Failed, DescribeHttpFailure(ex));
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Intake: read failed for client {ClientId}", server.Id);
            return IntakeFetchResult.Failed(IntakeOperationStatus.Failed,
                "خواندن وضعیت فرم پذیرش ممکن نشد.");
        }
    }

    public async Task<IntakeOperationResult> SendAsync(Client client)
    {
        if (!CanManageIntake(CurrentRole))
            return IntakeOperationResult.Failure(IntakeOperationStatus.NotPermitted,
                "شما دسترسی ارسال فرم پذیرش را ندارید.");
        if (!_offlineFirst.IsOnline)
            return IntakeOperationResult.Failure(IntakeOperationStatus.Offline,
                "ارسال لینک فقط در حالت آنلاین امکان‌پذیر است.");

        var (server, status, error) = await ResolveServerClientAsync(client);
        if (server == null)
            return IntakeOperationResult.Failure(status, error ?? "شناسه سرور مراجع قابل بازیابی نیست.");

        try
        {
            var result = await _apiClient.CreateIntakeFormApiAsync(server.Id);
            // Describe only picks the message and leaves the outcome status to FromSend. If
            // SmsSent is true it uses sentMessage; if false it uses result.SmsError, or a fixed
            // manual-send message when SmsError is null.
            return Describe(result, sentMessage: "لینک فرم پذیرش برای مراجع پیامک شد.");
        }
        catch (HttpRequestException ex)
        {
            _logger?.LogWarning(ex, "Intake: send failed for client {ClientId}", server.Id);
            return IntakeOperationResult.Failure(IntakeOperationStatus.Failed, DescribeHttpFailure(ex));
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Intake: send failed for client {ClientId}", server.Id);
            return IntakeOperationResult.Failure(IntakeOperationStatus.Failed,
                "ارسال لینک فرم پذیرش ممکن نشد.");
        }
    }

    /// <summary>
    /// Takes a form id, not a client, so no identity resolution or queue processing happens here;
    /// the id goes to the API as given.
    /// </summary>
    public async Task<IntakeOperationResult> ResendAsync(int intakeFormId)
    {
        if (!CanManageIntake(CurrentRole))
            return IntakeOperationResult.Failure(IntakeOperationStatus.NotPermitted,
                "شما دسترسی ارسال فرم پذیرش را ندارید.");
        if (!_offlineFirst.IsOnline)
            return IntakeOperationResult.Failure(IntakeOperationStatus.Offline,
                "ارسال مجدد فقط در حالت آنلاین امکان‌پذیر است.");

        try
        {
            var result = await _apiClient.ResendIntakeFormApiAsync(intakeFormId);
            return Describe(result, sentMessage: "لینک تازه برای مراجع پیامک شد؛ لینک قبلی دیگر کار نمی‌کند.");
        }
        catch (HttpRequestException ex)
        {
            _logger?.LogWarning(ex, "Intake: resend failed for form {FormId}", intakeFormId);
            return IntakeOperationResult.Failure(IntakeOperationStatus.Failed, DescribeHttpFailure(ex));
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Intake: resend failed for form {FormId}", intakeFormId);
            return IntakeOperationResult.Failure(IntakeOperationStatus.Failed,
                "ارسال مجدد لینک ممکن نشد.");
        }
    }

    public async Task<IntakeOperationResult> RevokeAsync(int intakeFormId)
    {
        if (!CanManageIntake(CurrentRole))
            return IntakeOperationResult.Failure(IntakeOperationStatus.NotPermitted,
                "شما دسترسی باطل‌کردن لینک را ندارید.");
        if (!_offlineFirst.IsOnline)
            return IntakeOperationResult.Failure(IntakeOperationStatus.Offline,
                "باطل‌کردن لینک فقط در حالت آنلاین امکان‌پذیر است.");

        try
        {
            var record = await _apiClient.RevokeIntakeFormApiAsync(intakeFormId);
            // A null record from the API counts as an invalid server answer, so the method returns
            // Failed instead of success.
            return record != null
                ? IntakeOperationResult.Ok("لینک باطل شد و دیگر کار نمی‌کند.")
                : IntakeOperationResult.Failure(IntakeOperationStatus.Failed,
                    "سرور پاسخ معتبری برنگرداند.");
        }
        catch (HttpRequestException ex)
        {
            _logger?.LogWarning(ex, "Intake: revoke failed for form {FormId}", intakeFormId);
            return IntakeOperationResult.Failure(IntakeOperationStatus.Failed, DescribeHttpFailure(ex));
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Intake: revoke failed for form {FormId}", intakeFormId);
            return IntakeOperationResult.Failure(IntakeOperationStatus.Failed,
                "باطل‌کردن لینک ممکن نشد.");
        }
    }

    // ------------------------------------------------------------------ //
    // Shared result shaping - the SmsSent flag, nothing else.
    // ------------------------------------------------------------------ //

    private static IntakeOperationResult Describe(IntakeSendResult result, string sentMessage)
        => IntakeOperationResult.FromSend(result, result.SmsSent ? sentMessage : result.SmsError ?? "پیامک ارسال نشد؛ لینک برای ارسال دستی آماده است.");

    /// <summary>
    /// Resolve the client's stable server id. A client created offline has a
    /// local row id and a separate server id that only exists after syncing,
    /// so the stored row is re-read (after processing the sync queue if it is
    /// not yet synced) and its persisted Id is used.
    /// </summary>
    private async Task<(Client? client, IntakeOperationStatus status, string? error)> ResolveServerClientAsync(Client original)
    {
        try
        {
            Client? current;
            // A client with a LocalId is read again from local storage so that the latest
            // SyncStatus and Id are used. When LocalId is Guid.Empty, the passed object is used as
            // given.
            if (original.LocalId != Guid.Empty)
            {
                current = await _clientService.GetByLocalIdAsync(original.LocalId);
                if (current == null)
                    return (null, IntakeOperationStatus.Failed,
                        "رکورد محلی مراجع با شناسه‌ی پایدارش پیدا نشد؛ پرونده را ببندید و دوباره باز کنید.");
            }
            else
            {
                current = original;
            }

            // An unsynced client triggers one pass of the sync queue. Only a client with a LocalId
            // is read again afterwards; one without it is checked again as the same object.
            if (current.SyncStatus != SyncStatus.Synced)
            {
                await _offlineFirst.ProcessQueueAsync();
                if (original.LocalId != Guid.Empty)
                    current = await _clientService.GetByLocalIdAsync(original.LocalId);
            }

            // Null is possible here only after the second read, when no row is found for the
            // LocalId after the queue has been processed.
            if (current == null)
                return (null, IntakeOperationStatus.Failed,
                    "رکورد مراجع پس از همگام‌سازی پیدا نشد؛ پرونده را ببندید و دوباره باز کنید.");

            // Both conditions must pass. For example, a row marked Synced but with Id 0 still
            // returns PendingSync, because a non-positive id is not treated as a server id.
            if (current.SyncStatus != SyncStatus.Synced || current.Id <= 0)
                return (null, IntakeOperationStatus.PendingSync,
                    "ثبت این مراجع هنوز با سرور همگام نشده است؛ ابتدا همگام‌سازی شود، بعد لینک بفرستید.");

            return (current, IntakeOperationStatus.Success, null);
        }
        catch (Exception ex)
        {
            // Any exception, including one thrown by ProcessQueueAsync, gives Failed rather than
            // PendingSync. The LocalId is logged because a server id may not exist yet.
            _logger?.LogWarning(ex, "Intake: stable client identity resolution failed ({LocalId})", original.LocalId);
            return (null, IntakeOperationStatus.Failed, "بررسی شناسه همگام‌شده مراجع ممکن نشد.");
        }
    }

    /// <summary>
    /// Forbidden, NotFound, Unauthorized, TooManyRequests and BadRequest each have their own
    /// message. StatusCode is null when no HTTP response was received; that case and any unlisted
    /// code, such as 500, fall to the default message.
    /// </summary>
    private static string DescribeHttpFailure(HttpRequestException ex)
        => ex.StatusCode switch
        {
            HttpStatusCode.Forbidden => "سرور این عملیات را برای دسترسی شما رد کرد.",
            HttpStatusCode.NotFound => "این مراجع یا فرم از دید سرور در دسترس شما نیست.",
            HttpStatusCode.Unauthorized => "نشست شما منقضی شده است؛ دوباره وارد شوید.",
            HttpStatusCode.TooManyRequests => "همین الان یک‌بار ارسال شد؛ کمی بعد دوباره تلاش کنید.",
            HttpStatusCode.BadRequest => "این فرم قبلاً تکمیل شده است؛ نیازی به این کار نیست.",
            _ => "ارتباط با سرور برای فرم پذیرش ممکن نشد.",
        };
}
