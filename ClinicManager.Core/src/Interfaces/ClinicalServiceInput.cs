/*
 * Immutable record carrying one clinical service's fields, including fee, default duration and
 * operator share percent.
 */
namespace ClinicManager.Core.Interfaces;

public sealed record ClinicalServiceInput(
    int? Id,
    string Name,
    string ServiceCode,
    string? Description,
    decimal BaseFee,
    int DefaultDurationMinutes,
    decimal OperatorSharePercent,
    bool IsActive);
