namespace ClinicManager.Core.Models;

/// <summary>
/// An image attached to a client's clinical file (optionally to one session). The first fields
/// come from the server; the Local* and Pending* fields are stamped on this machine so an offline
/// removal or upload can be queued and shown until it is sent.
/// </summary>
public class ClinicalImageItem
{
    public int Id { get; set; }
    public int ClientId { get; set; }
    public int? SessionId { get; set; }
    public string Title { get; set; } = string.Empty;
    public string? MimeType { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public long FileSize { get; set; }
    public int UploadedById { get; set; }
    public string? UploadedByName { get; set; }
    public int Version { get; set; }
    public DateTime CreatedAt { get; set; }

    /// <summary>Local ids of the client and session the image was listed or staged under.</summary>
    public Guid ClientLocalId { get; set; }
    public Guid? SessionLocalId { get; set; }
    /// <summary>The user and clinic that listed or staged the image on this machine.</summary>
    public int LocalActorId { get; set; }
    public int? LocalClinicId { get; set; }

    /// <summary>Set while a queued upload or removal of this image waits to be sent.</summary>
    public Guid? PendingOperationId { get; set; }
    public bool PendingRemoval { get; set; }
    public string? SyncError { get; set; }
}
