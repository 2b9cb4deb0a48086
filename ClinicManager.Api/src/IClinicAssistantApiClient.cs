/*
 * Declares the asynchronous operations a client offers for the clinic assistant: reading
 * capabilities, paging and creating conversations, sending messages, polling events, uploading,
 * reading and downloading files, deciding on cards and reading tickets. Every method returns a
 * nullable result and accepts a cancellation token.
 */
using ClinicManager.Core.Models;

namespace ClinicManager.Api;

public interface IClinicAssistantApiClient
{
    Task<AssistantCapabilities?> GetAssistantCapabilitiesAsync(CancellationToken ct = default);

    /// <summary>
    /// Conversations are paged by a limit, default 20, and an optional before cursor that is null
    /// by default.
    /// </summary>
    Task<AssistantConversationPage?> GetAssistantConversationsAsync(int limit = 20, string? before = null, CancellationToken ct = default);

    Task<AssistantConversation?> CreateAssistantConversationAsync(CancellationToken ct = default);

    Task<AssistantSendMessageResponse?> SendAssistantMessageAsync(
        string conversationRef,
        AssistantSendMessageRequest request,
        CancellationToken ct = default);

    /// <summary>
    /// Events are paged by a numeric after cursor, default 0, and a limit of 50.
    /// </summary>
    Task<AssistantEventsPage?> GetAssistantEventsAsync(
        string conversationRef,
        long after = 0,
        int limit = 50,
        CancellationToken ct = default);

    Task<AssistantFileDto?> UploadAssistantFileAsync(
        string conversationRef,
        string filePath,
        CancellationToken ct = default);

    /// <summary>
    /// Same upload with a byte cap, maxBytes; here the token has no default, so callers must pass
    /// one.
    /// </summary>
    Task<AssistantFileDto?> UploadAssistantFileAsync(
        string conversationRef,
        string filePath,
        long maxBytes,
        CancellationToken ct);

    Task<AssistantFileDto?> GetAssistantFileAsync(string fileRef, CancellationToken ct = default);

    Task<AssistantDownloadedFile?> DownloadAssistantFileAsync(string fileRef, CancellationToken ct = default);

    Task<AssistantCardDto?> DecideAssistantCardAsync(
        string cardRef,
        AssistantCardDecisionRequest request,
        CancellationToken ct = default);

    Task<AssistantTicketDto?> GetAssistantTicketAsync(string ticketRef, CancellationToken ct = default);
}
