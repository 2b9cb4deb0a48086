/*
 * Declares the client side of a clinic assistant. Synchronous members cover session identity, user
 * eligibility, online state, a local sync summary and attachment validation. Async calls cover
 * capabilities, conversations, messages, events, file upload and download, card decisions and
 * tickets, each addressed by a string ref and cancellable through a token. AvailabilityChanged is
 * a plain event with no payload.
 */
using ClinicManager.Core.Models;

namespace ClinicManager.Core.Interfaces;

public interface IClinicAssistantService
{
    event EventHandler? AvailabilityChanged;

    /// <summary>
    /// Returns null when no session identity is available.
    /// </summary>
    AssistantSessionIdentity? GetSessionIdentity();

    bool IsUserEligible();

    bool IsOnline();

    string GetLocalSyncSummaryText();

    /// <summary>
    /// The validator takes the number of attachments already present and optional capabilities, so
    /// limits can be checked against the current count.
    /// </summary>
    AssistantAttachmentValidationResult ValidateAttachment(
        string filePath,
        int currentAttachmentCount,
        AssistantCapabilities? capabilities = null);

    Task<AssistantCapabilities> GetCapabilitiesAsync(
        CancellationToken ct = default);

    /// <summary>
    /// Pages are fetched with a limit, 20 by default, and an optional before cursor.
    /// </summary>
    Task<AssistantConversationPage> GetConversationsAsync(
        int limit = 20,
        string? before = null,
        CancellationToken ct = default);

    Task<AssistantConversation> CreateConversationAsync(
        CancellationToken ct = default);

    Task<AssistantSendMessageResponse> SendMessageAsync(
        string conversationRef,
        AssistantSendMessageRequest request,
        CancellationToken ct = default);

    /// <summary>
    /// Events are read forward from the after position, 0 by default, at most limit at a time, 50
    /// by default.
    /// </summary>
    Task<AssistantEventsPage> GetEventsAsync(
        string conversationRef,
        long after = 0,
        int limit = 50,
        CancellationToken ct = default);

    Task<AssistantFileDto> UploadFileAsync(
        string conversationRef,
        string filePath,
        CancellationToken ct = default);

    /// <summary>
    /// This overload takes capabilities and a required token, for callers that have already fetched
    /// capabilities.
    /// </summary>
    Task<AssistantFileDto> UploadFileAsync(
        string conversationRef,
        string filePath,
        AssistantCapabilities capabilities,
        CancellationToken ct);

    Task<AssistantFileDto> GetFileAsync(
        string fileRef,
        CancellationToken ct = default);

    Task<AssistantDownloadedFile> DownloadFileAsync(
        string fileRef,
        CancellationToken ct = default);

    /// <summary>
    /// Alongside the decision, the caller supplies an idempotency key and a payload hash.
    /// </summary>
    Task<AssistantCardDto> DecideCardAsync(
        string cardRef,
        string decision,
        string idempotencyKey,
        string payloadHash,
        CancellationToken ct = default);

    Task<AssistantTicketDto> GetTicketAsync(
        string ticketRef,
        CancellationToken ct = default);
}
