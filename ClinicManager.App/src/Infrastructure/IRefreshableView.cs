namespace ClinicManager.App.Infrastructure;

/// <summary>
/// Marks a view that can be asked to reload its data.
/// </summary>
public interface IRefreshableView
{
    /// <summary>
    /// Returns a task so callers can await the reload finishing.
    /// </summary>
    Task RefreshAsync();
}
