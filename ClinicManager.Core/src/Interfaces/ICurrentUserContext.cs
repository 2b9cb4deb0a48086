using ClinicManager.Core.Models;

namespace ClinicManager.Core.Interfaces;

/// <summary>
/// Raised surface for "who is logged in right now".
/// ViewModels subscribe to <see cref="Changed"/> and re-read <see cref="Current"/>.
/// </summary>
public interface ICurrentUserContext
{
    User? Current { get; }

    /// <summary>
    /// Empty accessors make subscribing a no-op by default; only implementations that override the
    /// event ever raise Changed.
    /// </summary>
    event EventHandler? Changed
    {
        add { }
        remove { }
    }
}
