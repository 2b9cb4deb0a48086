/*
 * Declares loading held changes and applying or discarding individual items. It also exposes
 * LastKnownCount and a HeldCountChanged event carrying the count.
 */
using ClinicManager.Core.Sync;

namespace ClinicManager.Core.Interfaces;

public interface IHeldChangesService
{
    int LastKnownCount { get; }

    event EventHandler<int>? HeldCountChanged;

    Task<HeldChangesLoadResult> LoadAsync(
        CancellationToken cancellationToken = default);

    Task<int> RefreshBadgeCountAsync(
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Applying takes an optional request. Both apply and discard can return a null DTO.
    /// </summary>
    Task<DesktopHeldChangeDto?> ApplyAsync(
        DesktopHeldChangeItem item,
        DesktopHeldApplyRequest? request = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Discarding requires a reason string.
    /// </summary>
    Task<DesktopHeldChangeDto?> DiscardAsync(
        DesktopHeldChangeItem item,
        string reason,
        CancellationToken cancellationToken = default);
}
