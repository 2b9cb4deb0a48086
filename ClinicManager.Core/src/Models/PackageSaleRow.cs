using System;

namespace ClinicManager.Core.Models;

/// <summary>
/// One session slot of a package sale: therapist, optional room, date, time range
/// and optional service key.
/// </summary>
public sealed record PackageSaleRow(
    int TherapistId,
    int? RoomId,
    DateTime Date,
    TimeSpan Start,
    TimeSpan End,
    string? ServiceKey = null);
