using ClinicManager.Core.Sync;

namespace ClinicManager.Core.Helpers;

/// <summary>
/// The rule that lets several concurrent editors of one clinical record wait
/// their turn instead of erasing one another.
///
/// This file is pure logic with no WPF dependency, so the view-models, the
/// in-session dialog and the tests call the one rule rather than copies of it.
/// </summary>
public static class ClinicalEditVersion
{
    /// <summary>
    /// Refuses a save built against anything other than the record's current
    /// content.
    ///
    /// Called by every overwriting save after its reload and before it
    /// mutates. Two shapes are refused:
    ///
    /// - a record removed since the load (<c>stored.IsDeleted</c>);
    /// - a version not held (<c>incoming.Version != stored.Version</c>).
    /// </summary>
    public static void RequireCurrent(ISyncable incoming, ISyncable stored)
    {
        // A deleted stored row is refused even when the versions match, so a removed record is
        // never revived by a late save.
        if (stored.IsDeleted || incoming.Version != stored.Version)
            throw new InvalidOperationException(
                "این رکورد در همین فاصله تغییر کرده است؛ پنجره را ببندید و دوباره باز کنید.");
    }
}
