/*
 * Enums naming which kind of record changed and how it changed.
 */
namespace ClinicManager.Core.Events;

public enum DataEntityType
{
    Client,
    Appointment,
    Session,
    Payment,
    Therapist,
    Room,
    Staff,
    Survey,
    Package,
    User,
    Workshop,
    WorkshopSession,
    WorkshopParticipant,
    Letter,
    LetterTemplate,
    /// <summary>
    /// All follows fifteen concrete kinds, so its value is 15.
    /// </summary>
    All
}

/// <summary>
/// نوع تغییر داده.
/// </summary>
public enum DataChangeType
{
    Created,
    Updated,
    Deleted,
    Synced,
    Refreshed
}
