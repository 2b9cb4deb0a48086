using System;
using System.Collections.Generic;
using System.Linq;

namespace ClinicManager.Core.Updates;

/// <summary>
/// Detects a database that is AHEAD of this build's migration list — the app was
/// downgraded and would otherwise run against a schema it does not understand.
/// </summary>
public static class SchemaCompatibility
{
    /// <summary>True when any applied migration is unknown to this build.</summary>
    public static bool IsDowngrade(IEnumerable<string> knownMigrations,
                                   IEnumerable<string> appliedMigrations)
    {
        // Migration ids are compared case-insensitively, and a null sequence counts as empty.
        var known = new HashSet<string>(knownMigrations ?? Enumerable.Empty<string>(),
                                        StringComparer.OrdinalIgnoreCase);
        // An empty known list never reports a downgrade, so a build that lists no migrations
        // cannot block start-up.
        if (known.Count == 0) return false;

        // Empty or null applied ids are ignored, not treated as unknown.
        return (appliedMigrations ?? Enumerable.Empty<string>())
                   .Any(m => !string.IsNullOrEmpty(m) && !known.Contains(m));
    }

    /// <summary>The applied migrations this build does not know — for the log and the error.</summary>
    public static IReadOnlyList<string> UnknownAppliedMigrations(
        IEnumerable<string> knownMigrations, IEnumerable<string> appliedMigrations)
    {
        var known = new HashSet<string>(knownMigrations ?? Enumerable.Empty<string>(),
                                        StringComparer.OrdinalIgnoreCase);
        // Same filter as IsDowngrade, but with no empty-known shortcut: an empty known list
        // returns every non-empty applied id.
        return (appliedMigrations ?? Enumerable.Empty<string>())
               .Where(m => !string.IsNullOrEmpty(m) && !known.Contains(m))
               .ToList();
    }
}

/// <summary>
/// Thrown when the database was built by a newer version of the app; carries the
/// unknown migration ids.
/// </summary>
public sealed class SchemaDowngradeException : Exception
{
    public IReadOnlyList<string> UnknownMigrations { get; }

    public SchemaDowngradeException(IReadOnlyList<string> unknownMigrations)
        : base("این پایگاه‌داده با نسخه‌ی جدیدتر برنامه ساخته شده است. لطفاً برنامه را به‌روزرسانی کنید؛ اجرای نسخه قدیمی‌تر می‌تواند به داده‌ها آسیب بزند.")
    {
        // The list reference is stored as given.
        UnknownMigrations = unknownMigrations;
    }
}
