/*
 * Gives the admin-workspace clinic assistant one gate in front of the assistant API client.
 * Eligibility comes from the signed-in user, the workspace and the role. Connectivity comes from
 * the offline-first service together with the stored access token. Nearly every remote call first
 * re-checks eligibility through EnsureEligible and then forwards its arguments unchanged to the
 * API client. AvailabilityChanged relays connection-status and session changes to listeners, and
 * it subscribes to those sources only while at least one listener is attached.
 */
using ClinicManager.Api;
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Models;
using ClinicManager.Core.Money;
using ClinicManager.Core.Security;

namespace ClinicManager.Services;

public sealed class ClinicAssistantService : IClinicAssistantService
{
    private readonly IClinicAssistantApiClient _api;
    private readonly IAuthService _authService;
    private readonly ICredentialStorage _credentialStorage;
    private readonly IOfflineFirstService _offlineFirst;
    /// <summary>
    /// Optional: when no user context is supplied, session changes are never relayed, and only
    /// connection changes raise AvailabilityChanged.
    /// </summary>
    private readonly ICurrentUserContext? _users;
    /// <summary>
    /// Backing delegate for the custom event; null means no listeners, and the add and remove
    /// accessors use that to decide when to hook or unhook the upstream events.
    /// </summary>
    private EventHandler? _availabilityChanged;

    public ClinicAssistantService(
        IClinicAssistantApiClient api,
        IAuthService authService,
        ICredentialStorage credentialStorage,
        IOfflineFirstService offlineFirst,
        ICurrentUserContext? users = null)
    {
        // The four required dependencies throw ArgumentNullException when missing, while users may
        // be null.
        _api = api ?? throw new ArgumentNullException(nameof(api));
        _authService = authService ?? throw new ArgumentNullException(nameof(authService));
        _credentialStorage = credentialStorage ?? throw new ArgumentNullException(nameof(credentialStorage));
        _offlineFirst = offlineFirst ?? throw new ArgumentNullException(nameof(offlineFirst));
        _users = users;
    }

    public event EventHandler? AvailabilityChanged
    {
        add
        {
            // Upstream handlers are attached only on the transition from zero listeners to one, so
            // several listeners never cause duplicate upstream subscriptions.
            if (_availabilityChanged is null)
            {
                _offlineFirst.OnConnectionStatusChanged += ConnectionChanged;
                if (_users is not null)
                    _users.Changed += SessionChanged;
            }
            _availabilityChanged += value;
        }
        remove
        {
            _availabilityChanged -= value;
            // Once the last listener is gone, the upstream handlers are detached, so this service
            // stops receiving connection and session notifications.
            if (_availabilityChanged is null)
            {
                _offlineFirst.OnConnectionStatusChanged -= ConnectionChanged;
                if (_users is not null)
                    _users.Changed -= SessionChanged;
            }
        }
    }

    /// <summary>
    /// The online flag and the sender are ignored; listeners get a bare signal and must call
    /// IsOnline or IsUserEligible again to learn the new state.
    /// </summary>
    private void ConnectionChanged(object? sender, bool online)
        => _availabilityChanged?.Invoke(this, EventArgs.Empty);

    private void SessionChanged(object? sender, EventArgs args)
        => _availabilityChanged?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// Returns null unless every condition holds: a current user exists, is active and can log in,
    /// the workspace equals "admin" ignoring case, and the role may use the assistant. The identity
    /// also carries the credential generation read from storage.
    /// </summary>
    public AssistantSessionIdentity? GetSessionIdentity()
    {
        var user = _authService.GetCurrentUser();
        if (user is null ||
            !user.IsActive || !user.CanLogin ||
            !string.Equals(_authService.Workspace, "admin", StringComparison.OrdinalIgnoreCase) ||
            !RoleAccess.CanUseClinicAssistant(user.Role))
        {
            return null;
        }

        var generation = CredentialSession.Generation(_credentialStorage);
        return new AssistantSessionIdentity(
            user.Id,
            user.ClinicId,
            RoleAccess.NormalizeRole(user.Role),
            generation);
    }

    public bool IsUserEligible() => GetSessionIdentity() is not null;

    /// <summary>
    /// Being connected is not enough: the service must not demand a fresh online login, and the
    /// stored access token must pass IsRealOnlineToken.
    /// </summary>
    public bool IsOnline()
    {
        if (!_offlineFirst.IsOnline || _offlineFirst.OnlineLoginRequired)
            return false;
        return AuthTokens.IsRealOnlineToken(_credentialStorage.GetAccessToken());
    }

    public string GetLocalSyncSummaryText()
    {
        // Token realness is computed here because the presenter takes it as a separate input from
        // the connection flag.
        var hasRealToken = AuthTokens.IsRealOnlineToken(_credentialStorage.GetAccessToken());
        var view = ClinicManager.Services.Sync.SyncHealthPresenter.Describe(
            _offlineFirst.PendingCount, _offlineFirst.FailedCount,
            _offlineFirst.RejectedCount, _offlineFirst.ConflictCount,
            _offlineFirst.IsOnline, hasRealToken, _offlineFirst.LastSyncTime,
            Core.Time.ClinicClock.Now, _offlineFirst.LastPullError,
            _offlineFirst.OnlineLoginRequired,
            _offlineFirst.HeldOnServerCount,
            _offlineFirst.SyncBlockedByUpdate,
            _offlineFirst.PullBusyRetryPending);
        // Combines the presenter's status text with its last-sync text in parentheses, after a
        // Persian label.
        return $"{view.StatusText} (آخرین همگام‌سازی: {view.LastSyncText})";
    }

    /// <summary>
    /// Runs entirely locally and does not call EnsureEligible. Checks run in a fixed order, so the
    /// first failing check chooses the message. For example, with EffectiveMaxFiles 3 and
    /// currentAttachmentCount 3, the count limit fails before the path is even examined.
    /// </summary>
    public AssistantAttachmentValidationResult ValidateAttachment(
        string filePath,
        int currentAttachmentCount,
        AssistantCapabilities? capabilities = null)
    {
        // A null capabilities argument falls back to a default instance, so the limits then come
        // from that type's defaults.
        capabilities ??= new AssistantCapabilities();
        var maxFiles = capabilities.EffectiveMaxFiles;
        if (currentAttachmentCount >= maxFiles)
        {
            return AssistantAttachmentValidationResult.Fail(
                $"حداکثر {ToPersianDigits(maxFiles.ToString())} فایل در هر پیام مجاز است.");
        }

        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
            return AssistantAttachmentValidationResult.Fail("فایل انتخاب شده پیدا نشد.");

        if (!capabilities.AllowsType(filePath))
            return AssistantAttachmentValidationResult.Fail("نوع این فایل برای بارگذاری در دستیار مجاز نیست.");

        try
        {
            var length = new FileInfo(filePath).Length;
            // Zero-length files are rejected before the size cap is compared.
            if (length <= 0)
                return AssistantAttachmentValidationResult.Fail("فایل خالی است و قابل ارسال نیست.");
            if (length > capabilities.EffectiveMaxBytes)
            {
                var max = TomanText.ToPersianDigits(capabilities.EffectiveMaxBytes.ToString("N0"));
                return AssistantAttachmentValidationResult.Fail(
                    $"حداکثر حجم فایل {max} بایت است.");
            }
            return AssistantAttachmentValidationResult.Ok();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return AssistantAttachmentValidationResult.Fail("فایل انتخاب‌شده دیگر قابل خواندن نیست.");
        }
    }

    /// <summary>
    /// These forwarding methods are not async, so an ineligible caller gets
    /// UnauthorizedAccessException thrown from the call itself rather than a faulted Task.
    /// </summary>
    public Task<AssistantCapabilities> GetCapabilitiesAsync(CancellationToken ct = default)
    {
        EnsureEligible();
        return _api.GetAssistantCapabilitiesAsync(ct);
    }

    public Task<AssistantConversationPage> GetConversationsAsync(
        int limit = 20,
        string? before = null,
        CancellationToken ct = default)
    {
        EnsureEligible();
        return _api.GetAssistantConversationsAsync(limit, before, ct);
    }

    public Task<AssistantConversation> CreateConversationAsync(CancellationToken ct = default)
    {
        EnsureEligible();
        return _api.CreateAssistantConversationAsync(ct);
    }

    public Task<AssistantSendMessageResponse> SendMessageAsync(
        string conversationRef,
        AssistantSendMessageRequest request,
        CancellationToken ct = default)
    {
        EnsureEligible();
        return _api.SendAssistantMessageAsync(conversationRef, request, ct);
    }

    public Task<AssistantEventsPage> GetEventsAsync(
        string conversationRef,
        long after = 0,
        int limit = 50,
        CancellationToken ct = default)
    {
        EnsureEligible();
        return _api.GetAssistantEventsAsync(conversationRef, after, limit, ct);
    }

    public Task<AssistantFileDto> UploadFileAsync(
        string conversationRef,
        string filePath,
        CancellationToken ct = default)
    {
        EnsureEligible();
        return _api.UploadAssistantFileAsync(conversationRef, filePath, ct);
    }

    /// <summary>
    /// Defense in depth: repeats the eligibility and upload-gate checks the view
    /// makes, for a caller that reaches the service another way.
    /// </summary>
    public Task<AssistantFileDto> UploadFileAsync(
        string conversationRef,
        string filePath,
        AssistantCapabilities capabilities,
        CancellationToken ct)
    {
        EnsureEligible();
        // Any one of these conditions refuses the upload with the same message: offline, assistant
        // disabled, uploads disabled, or file type not allowed. File count and zero size are not
        // checked here.
        if (!IsOnline() || !capabilities.Enabled || !capabilities.UploadsEnabled ||
            !capabilities.AllowsType(filePath))
        {
            throw new AssistantApiException("بارگذاری این فایل در حال حاضر در دسترس نیست.");
        }

        // Unlike the shorter overload, this one passes the effective byte cap down to the API
        // client.
        return _api.UploadAssistantFileAsync(
            conversationRef, filePath, capabilities.EffectiveMaxBytes, ct);
    }

    public Task<AssistantFileDto> GetFileAsync(string fileRef, CancellationToken ct = default)
    {
        EnsureEligible();
        return _api.GetAssistantFileAsync(fileRef, ct);
    }

    public Task<AssistantDownloadedFile> DownloadFileAsync(
        string fileRef,
        CancellationToken ct = default)
    {
        EnsureEligible();
        return _api.DownloadAssistantFileAsync(fileRef, ct);
    }

    /// <summary>
    /// Records an approve/reject decision on a card on the server. An offline
    /// decision is refused outright so that no decision is ever reported as
    /// made while nothing reached the server; the user retries once back
    /// online with a real server token.
    /// </summary>
    public Task<AssistantCardDto> DecideCardAsync(
        string cardRef,
        string decision,
        string idempotencyKey,
        string? payloadHash,
        CancellationToken ct = default)
    {
        EnsureEligible();
        if (!IsOnline())
            throw new AssistantApiException("در حالت آفلاین امکان تأیید یا رد کارت وجود ندارد.");
        // The idempotency key and payload hash are forwarded unchanged, so a retry after a lost
        // response can reuse the same key.
        var request = new AssistantCardDecisionRequest
        {
            Decision = decision,
            IdempotencyKey = idempotencyKey,
            PayloadHash = payloadHash,
        };
        return _api.DecideAssistantCardAsync(cardRef, request, ct);
    }

    public Task<AssistantTicketDto> GetTicketAsync(string ticketRef, CancellationToken ct = default)
    {
        EnsureEligible();
        return _api.GetAssistantTicketAsync(ticketRef, ct);
    }

    /// <summary>
    /// Eligibility is evaluated afresh on every call, so a logout or role change takes effect on
    /// the next request without any cached state.
    /// </summary>
    private void EnsureEligible()
    {
        if (!IsUserEligible())
        {
            throw new UnauthorizedAccessException(
                "دستیار کلینیک فقط برای مدیر کلینیک و مدیر داخلی در محیط مدیریت فعال است.");
        }
    }

    /// <summary>
    /// Formats counts in the messages above through the same digit conversion used for the byte
    /// limit.
    /// </summary>
    private static string ToPersianDigits(string input)
        => TomanText.ToPersianDigits(input);
}
