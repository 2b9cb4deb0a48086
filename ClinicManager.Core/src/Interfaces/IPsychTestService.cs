using ClinicManager.Core.Models;

namespace ClinicManager.Core.Interfaces;

/// <summary>
/// Psychological-test module: assignments, catalog, SMS links/results, sharing,
/// history and statistics.
/// </summary>
public interface IPsychTestService
{
    /// <summary>
    /// Client's test assignments.
    /// </summary>
    Task<PsychTestFetchResult> GetForClientAsync(Client client);

    /// <summary>Catalog browser list.</summary>
    Task<PsychTestCatalogFetchResult> GetCatalogAsync();

    /// <summary>
    /// Assigns a catalog test to the client; <c>sendSms</c> controls whether the test link
    /// is sent to the client's phone.
    /// </summary>
    Task<PsychTestOperationResult> AssignAsync(Client client, int definitionId, bool sendSms = true, int? therapistId = null);

    /// <summary>Resend link.</summary>
    Task<PsychTestOperationResult> SendLinkAsync(int instanceId);

    /// <summary>Send result.</summary>
    Task<PsychTestOperationResult> SendResultAsync(int instanceId);

    /// <summary>Per-assignment sharing flag.</summary>
    Task<PsychTestOperationResult> SetSharingAsync(int instanceId, bool share);

    /// <summary>Test history.</summary>
    Task<PsychTestHistoryFetchResult> GetHistoryAsync(int limit = 100, string? testKey = null);

    /// <summary>Statistics for the given period.</summary>
    Task<PsychTestStatisticsFetchResult> GetStatisticsAsync(string period = "month");
}
