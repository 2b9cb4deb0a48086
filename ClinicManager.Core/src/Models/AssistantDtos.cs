using System.Text.Json;
using System.Text.Json.Serialization;

namespace ClinicManager.Core.Models;

/// <summary>
/// Who the assistant is open for. Two identities are equal only when user, clinic, role and the
/// credential generation all match, so a new sign-in ends access granted to the old one.
/// </summary>
public sealed record AssistantSessionIdentity(int UserId, int? ClinicId, string Role, long CredentialGeneration);

/// <summary>
/// What the server allows in the assistant. A new instance (no answer from the server yet) is
/// disabled and carries the client's own upload limits.
/// </summary>
public sealed class AssistantCapabilities
{
    /// <summary>
    /// The client never sends more than this many files with one message or a file larger than
    /// this, whatever the server announces.
    /// </summary>
    public const int DefaultMaxFiles = 5;
    public const long DefaultMaxBytes = 10485760L;

    private static readonly Dictionary<string, string> UploadMediaTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        [".png"] = "image/png",
        [".jpg"] = "image/jpeg",
        [".jpeg"] = "image/jpeg",
        [".pdf"] = "application/pdf",
        [".docx"] = "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
    };

    [JsonPropertyName("enabled")]
    public bool Enabled { get; set; }

    [JsonPropertyName("uploads_enabled")]
    public bool UploadsEnabled { get; set; }

    [JsonPropertyName("max_files_per_message")]
    public int MaxFilesPerMessage { get; set; }

    [JsonPropertyName("max_file_bytes")]
    public long MaxFileBytes { get; set; }

    /// <summary>
    /// Media types the server accepts; null or empty leaves every type the client can send.
    /// </summary>
    [JsonPropertyName("allowed_mime_types")]
    public List<string>? AllowedMimeTypes { get; set; }

    [JsonPropertyName("retention_notice")]
    public string? RetentionNotice { get; set; }

    /// <summary>
    /// The server's limit when it gives one, never above the client's own.
    /// </summary>
    [JsonIgnore]
    public int EffectiveMaxFiles =>
        MaxFilesPerMessage > 0 ? Math.Min(MaxFilesPerMessage, DefaultMaxFiles) : DefaultMaxFiles;

    [JsonIgnore]
    public long EffectiveMaxBytes =>
        MaxFileBytes > 0 ? Math.Min(MaxFileBytes, DefaultMaxBytes) : DefaultMaxBytes;

    /// <summary>
    /// The media type a file is uploaded as, chosen by its extension; null for a type the
    /// assistant does not take.
    /// </summary>
    public static string? UploadMediaType(string filePath)
    {
        var extension = Path.GetExtension(filePath ?? string.Empty);
        return UploadMediaTypes.TryGetValue(extension, out var media) ? media : null;
    }

    public bool AllowsType(string filePath)
    {
        var media = UploadMediaType(filePath);
        if (media is null)
            return false;
        return AllowedMimeTypes is not { Count: > 0 } ||
               AllowedMimeTypes.Contains(media, StringComparer.OrdinalIgnoreCase);
    }
}

public sealed class AssistantConversation
{
    [JsonPropertyName("ref")]
    public string Ref { get; set; } = string.Empty;

    [JsonPropertyName("title")]
    public string? Title { get; set; }

    /// <summary>
    /// Kept as the server's text; it is only compared to notice a changed conversation.
    /// </summary>
    [JsonPropertyName("updated_at")]
    public string? UpdatedAt { get; set; }
}

public sealed class AssistantConversationPage
{
    [JsonPropertyName("items")]
    public List<AssistantConversation>? Items { get; set; }

    /// <summary>
    /// Cursor for the next older page; null when there is none.
    /// </summary>
    [JsonPropertyName("next_before")]
    public string? NextBefore { get; set; }
}

public sealed class AssistantPageContext
{
    [JsonPropertyName("platform")]
    public string Platform { get; set; } = string.Empty;

    [JsonPropertyName("page")]
    public string Page { get; set; } = string.Empty;

    [JsonPropertyName("entity_id")]
    public int? EntityId { get; set; }
}

public sealed class AssistantSendMessageRequest
{
    [JsonPropertyName("text")]
    public string Text { get; set; } = string.Empty;

    [JsonPropertyName("page_context")]
    public AssistantPageContext? PageContext { get; set; }

    [JsonPropertyName("file_refs")]
    public List<string>? FileRefs { get; set; }

    /// <summary>
    /// The same id on a retried send lets the server count the message once.
    /// </summary>
    [JsonPropertyName("client_message_id")]
    public string? ClientMessageId { get; set; }
}

public sealed class AssistantSendMessageResponse
{
    [JsonPropertyName("run_ref")]
    public string RunRef { get; set; } = string.Empty;

    /// <summary>
    /// One of "queued", "running", "completed" or "failed".
    /// </summary>
    [JsonPropertyName("status")]
    public string Status { get; set; } = string.Empty;
}

public sealed class AssistantEventsPage
{
    [JsonPropertyName("items")]
    public List<AssistantEventEnvelope>? Items { get; set; }

    /// <summary>
    /// The sequence number to pass as after for the next read.
    /// </summary>
    [JsonPropertyName("next_after")]
    public long NextAfter { get; set; }

    [JsonPropertyName("has_more")]
    public bool HasMore { get; set; }
}

/// <summary>
/// One event of a conversation. Data holds the payload for the Type: a message, typing,
/// progress, card, ticket, failed or completed event.
/// </summary>
public sealed class AssistantEventEnvelope
{
    [JsonPropertyName("seq")]
    public long Seq { get; set; }

    [JsonPropertyName("type")]
    public string Type { get; set; } = string.Empty;

    [JsonPropertyName("run_ref")]
    public string? RunRef { get; set; }

    [JsonPropertyName("created_at")]
    public string CreatedAt { get; set; } = string.Empty;

    [JsonPropertyName("data")]
    public JsonElement Data { get; set; }
}

public sealed class AssistantMessageEventData
{
    [JsonPropertyName("ref")]
    public string Ref { get; set; } = string.Empty;

    /// <summary>
    /// "user" for the clinic user's own message; anything else is the assistant's.
    /// </summary>
    [JsonPropertyName("role")]
    public string Role { get; set; } = string.Empty;

    [JsonPropertyName("text")]
    public string? Text { get; set; }

    [JsonPropertyName("file_refs")]
    public List<string>? FileRefs { get; set; }
}

public sealed class AssistantTypingEventData
{
    [JsonPropertyName("active")]
    public bool Active { get; set; }
}

public sealed class AssistantProgressEventData
{
    [JsonPropertyName("text")]
    public string? Text { get; set; }
}

public sealed class AssistantFailedEventData
{
    [JsonPropertyName("text")]
    public string Text { get; set; } = string.Empty;
}

public sealed class AssistantFileDto
{
    [JsonPropertyName("ref")]
    public string Ref { get; set; } = string.Empty;

    [JsonPropertyName("name")]
    public string? Name { get; set; }

    [JsonPropertyName("size")]
    public long Size { get; set; }

    /// <summary>
    /// Only "ready" can be downloaded.
    /// </summary>
    [JsonPropertyName("status")]
    public string? Status { get; set; }
}

public sealed class AssistantDownloadedFile
{
    public string FileName { get; init; } = string.Empty;
    public byte[] Bytes { get; init; } = [];
}

/// <summary>
/// A change the assistant proposes; the user approves, declines or undoes it. The idempotency key
/// and payload hash tie a decision to the card content the user saw.
/// </summary>
public sealed class AssistantCardDto
{
    [JsonPropertyName("ref")]
    public string Ref { get; set; } = string.Empty;

    [JsonPropertyName("payload_hash")]
    public string PayloadHash { get; set; } = string.Empty;

    [JsonPropertyName("idempotency_key")]
    public string IdempotencyKey { get; set; } = string.Empty;

    [JsonPropertyName("title")]
    public string Title { get; set; } = string.Empty;

    [JsonPropertyName("summary")]
    public string Summary { get; set; } = string.Empty;

    /// <summary>
    /// "pending", "applied", "declined", "expired", "stale" or "undone".
    /// </summary>
    [JsonPropertyName("status")]
    public string Status { get; set; } = string.Empty;

    [JsonPropertyName("undo_until")]
    public string? UndoUntil { get; set; }

    [JsonPropertyName("expires_at")]
    public string? ExpiresAt { get; set; }

    [JsonPropertyName("result_text")]
    public string? ResultText { get; set; }

    [JsonPropertyName("changes")]
    public List<AssistantCardChange>? Changes { get; set; }
}

/// <summary>
/// One line of a card's proposed changes, listed under the card.
/// </summary>
public sealed class AssistantCardChange
{
}

public sealed class AssistantCardDecisionRequest
{
    /// <summary>
    /// "approve", "decline" or "undo".
    /// </summary>
    [JsonPropertyName("decision")]
    public string Decision { get; set; } = string.Empty;

    [JsonPropertyName("idempotency_key")]
    public string IdempotencyKey { get; set; } = string.Empty;

    [JsonPropertyName("payload_hash")]
    public string? PayloadHash { get; set; }
}

public sealed class AssistantTicketDto
{
    [JsonPropertyName("ref")]
    public string Ref { get; set; } = string.Empty;

    /// <summary>
    /// "open" or "resolved".
    /// </summary>
    [JsonPropertyName("status")]
    public string Status { get; set; } = string.Empty;

    /// <summary>
    /// "sync", "finance", "sessions" or another topic.
    /// </summary>
    [JsonPropertyName("issue")]
    public string Issue { get; set; } = string.Empty;

    [JsonPropertyName("reply")]
    public string? Reply { get; set; }
}
