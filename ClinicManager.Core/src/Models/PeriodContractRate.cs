namespace ClinicManager.Core.Models;

/// <summary>نرخ پورسانت یک دورهٔ قرارداد — نتیجهٔ <see cref="ClinicManager.Core.Services.ContractDeciderService.DecideSessionRate"/>.</summary>
public sealed record PeriodContractRate(
    string  ContractType,
    string  RegisteredBy,
    string  Source,
    string  SourceLabel,
    decimal? ClinicPercent,
    decimal? TherapistPoolPercent,
    decimal  ClinicShare,
    decimal  TherapistShare);
