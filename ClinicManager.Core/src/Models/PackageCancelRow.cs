namespace ClinicManager.Core.Models;

/// <summary>
/// Projection row for package cancellation candidates.
/// Includes RefundAmount per appointment.
/// </summary>
public sealed record PackageCancelRow(int AppointmentId, int Version, decimal RefundAmount);
