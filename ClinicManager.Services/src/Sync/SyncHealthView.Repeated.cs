namespace ClinicManager.Services.Sync;

/// <summary>One presentation of sync health. No I/O, no DI — build it from plain values in tests too.</summary>
public sealed class SyncHealthView
{
    public SyncHealthView(SyncHealthLevel level, string fullText, string compactText, string detail, string lastSyncAt,
        bool isStale)
    {
        Level = level;
        FullText = fullText;
        CompactText = compactText;
        Detail = detail;
        LastSyncAt = lastSyncAt;
        IsStale = isStale;
    }

    public SyncHealthLevel Level { get; }
    public string FullText { get; }
    public string CompactText { get; }
    public string Detail { get; }
    public string LastSyncAt { get; }

    /// <summary>True when the indicator should be shown as stale, e.g. the last sync is older than
    /// <see cref="SyncHealthPresenter.StaleAfter"/>.</summary>
    public bool IsStale { get; }
}
