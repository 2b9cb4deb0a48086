using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using ClinicManager.Core.Time;
using Microsoft.Data.Sqlite;

namespace ClinicManager.Data
{
    /// <summary>
    /// One database file per clinic, and the mechanics of switching between
    /// them ("parking" a clinic and restoring one that was parked earlier).
    ///
    /// <para><b>Why this exists.</b> Signing into a clinic that isn't the one
    /// in the database file used to fail with *Access denied* — and would
    /// have, on any machine where data already existed. A client PC is, by
    /// design, one clinic's store; signing in to a different clinic has to
    /// go somewhere else *without* destroying the first clinic's data.</para>
    ///
    /// <para><b>How the switch works.</b> A self-service startup cannot
    /// swap an open database (EF holds a connection pool and the file is
    /// memory-mapped), so the swap happens before the host starts:</para>
    /// <list type="number">
    ///   <item>the clinic that owns the live file is <i>parked</i> at
    ///         <c>clinics/{id}.db</c> (or kept aside if Id is unknown);</item>
    ///   <item>the incoming clinic is restored from its parked file if it has
    ///         one — its sync state and pending outbox survive switching back;</item>
    ///   <item>a marker records who now owns the live file.</item>
    /// </list>
    ///
    /// Nothing leaves the machine: this is local files only, and every
    /// filesystem touch runs before the database is opened.
    /// </summary>
    public static class ClinicWorkspace
    {
        private static string? _rootOverride;

        /// <summary>
        /// Overrides the workspace directory. Tests and portable installs use
        /// this; production uses the ClinicManager folder under the local
        /// application data directory.
        /// Pass <c>null</c> to clear the override.
        /// </summary>
        public static string? Root
        {
            // Every path below is rebuilt from this on each access, so changing Root redirects the
            // markers and the live file at once.
            get => _rootOverride ?? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ClinicManager");
            set => _rootOverride = value;
        }
        internal static string LiveDb => Path.Combine(Root, "clinic.db");
        private static string ActiveMarker => Path.Combine(Root, "active_clinic.txt");
        private static string PendingMarker => Path.Combine(Root, "switch_to_clinic.txt");

        /// <summary>Path to a parked clinic's local database.</summary>
        public static string ParkedDatabasePath(string key)
            => Path.Combine(Root, "clinics", key, "clinic.db");

        /// <summary>
        /// The clinic owning the live database file — <c>null</c> on a fresh
        /// (or legacy) install, where the file belongs to whoever signs in
        /// first. When no marker is present the file's own content decides.
        /// </summary>
        public static int? ActiveClinicId => ReadInt(ActiveMarker) ?? DetectBoundClinic(LiveDb);

        /// <summary>The clinic a switch is pending for, or <c>null</c>.</summary>
        public static int? PendingClinicId => ReadInt(PendingMarker);

        /// <summary>Declares that <paramref name="clinicId"/> now owns the live file.</summary>
        public static void MarkActive(int clinicId)
        {
            Directory.CreateDirectory(Root);
            // Invariant formatting keeps the marker as plain digits that ReadInt parses back.
            File.WriteAllText(ActiveMarker, clinicId.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// True when signing into <paramref name="incomingClinicId"/> would
        /// target a file that belongs to a different clinic with data in it —
        /// the condition that otherwise surfaces as *Access denied*.
        ///
        /// <para>The live file's own content wins over a stale marker: if the
        /// marker says "clinic 1" but the file is bound to clinic 2 (a PC
        /// reassigned via Manage PCs, or a marker left behind), treating the
        /// marker as truth hides the switch and the screen then reports a
        /// fake success.</para>
        /// </summary>
        public static bool NeedsSwitch(int incomingClinicId, int? storedClinicIdHint = null)
        {
            // The file's content is read first. The marker is used only when the content names no
            // single owner, and the hint only when neither yields an owner.
            var holder = DetectBoundClinic(LiveDb) ?? ReadInt(ActiveMarker) ?? storedClinicIdHint;
            // No switch is needed when the owner is unknown or the live file holds nothing to
            // lose.
            return holder is { } current && current != incomingClinicId && HasAnyData(LiveDb);
        }

        /// <summary>
        /// Queues a switch to <paramref name="clinicId"/>. It takes effect the
        /// next time <see cref="ApplyPendingSwitch"/> runs at startup.
        ///
        /// <para>Pins the current clinic's marker <i>first</i> if there isn't
        /// one: otherwise the switch could run with no idea of who owns the
        /// file and would skip parking the data that is about to be replaced.
        /// `currentClinicHint` covers the narrow case where even the file
        /// carries no binding.</para>
        /// </summary>
        public static void RequestSwitch(int clinicId, int? currentClinicHint = null)
        {
            Directory.CreateDirectory(Root);
            // An existing marker is never overwritten here. A marker is written only when an owner
            // can be derived.
            if (ReadInt(ActiveMarker) is null && (DetectBoundClinic(LiveDb) ?? currentClinicHint) is { } owner)
                MarkActive(owner);
            // The request is overwritten, so only the latest requested clinic takes effect.
            File.WriteAllText(PendingMarker, clinicId.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Performs a pending switch, if any. Must be called before the
        /// database is opened — typically at the top of <c>Main</c>.
        ///
        /// <para>Returns what it did, or <c>null</c> when there was nothing
        /// to do (the overwhelmingly common path).</para>
        /// </summary>
        public static SwitchOutcome? ApplyPendingSwitch()
        {
            // A missing or non-numeric request means nothing happens.
            if (ReadInt(PendingMarker) is not { } incoming) return null;
            var holder = DetectBoundClinic(LiveDb) ?? ReadInt(ActiveMarker);

            // Switching to the current owner only clears the request and moves no files. An
            // unknown holder never matches, so it always parks.
            if (incoming == holder)
            {
                File.Delete(PendingMarker);
                return new SwitchOutcome(false, holder, incoming, false, null);
            }

            // Park whoever owns the file so their data survives the switch —
            // including an unbound file (fresh install / marker lost): that
            // file is about to BECOME the incoming clinic's, so its data
            // would otherwise be silently destroyed.
            string? parkedAt = null;
            if (File.Exists(LiveDb))
            {
                // An unowned file is parked as "unknown_" plus a 14-digit local timestamp.
                // ParkedClinics skips these because the key is not numeric.
                var key = holder?.ToString(CultureInfo.InvariantCulture)
                          ?? "unknown_" + ClinicClock.Now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
                var parked = ParkedDatabasePath(key);
                // File.Move is called with overwrite disabled, so an occupied target would throw.
                // The earlier park is renamed aside first.
                if (File.Exists(parked)) // parking the same clinic twice (shouldn't, but be safe)
                    MoveWithSidecars(parked, parked + ".older-" + ClinicClock.Now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture));
                // File.Move does not create directories, so clinics/{key} must exist before the
                // move.
                Directory.CreateDirectory(Path.GetDirectoryName(parked)!);
                // The file is moved, not copied, which frees the live path for the restore below.
                MoveWithSidecars(LiveDb, parked);
                parkedAt = parked;
            }

            // Restore the incoming clinic if it's been here before — its
            // table state and its pending outbox are worth keeping.
            var parkedIncoming = ParkedDatabasePath(incoming.ToString(CultureInfo.InvariantCulture));
            var restored = false;
            // With no parked file, no live file remains and the incoming clinic starts without
            // local data.
            if (File.Exists(parkedIncoming))
            {
                MoveWithSidecars(parkedIncoming, LiveDb);
                restored = true;
            }

            // The marker and request are updated only after the moves. If a move throws, the
            // pending request remains and is retried at the next startup.
            MarkActive(incoming);
            File.Delete(PendingMarker);
            return new SwitchOutcome(true, holder, incoming, restored, parkedAt);
        }

        /// <summary>
        /// Clinic ids that have a parked database on this machine — the ones
        /// a pending switch can restore rather than create fresh. Keyed only
        /// by server id, so unidentified parks are excluded (they stay parked
        /// but aren't reachable by id).
        /// </summary>
        public static IReadOnlyList<int> ParkedClinics()
        {
            var dir = Path.Combine(Root, "clinics");
            if (!Directory.Exists(dir)) return Array.Empty<int>();
            // Only numerically named folders that contain clinic.db are returned.
            return Directory.EnumerateDirectories(dir)
                .Select(Path.GetFileName)
                .Select(n => int.TryParse(n, out var id) && File.Exists(ParkedDatabasePath(n!)) ? (int?)id : null)
                .Where(id => id.HasValue)
                .Select(id => id!.Value)
                .OrderBy(id => id)
                .ToList();
        }

        /// <summary>
        /// The empty suffix is the database file itself, moved first.
        /// </summary>
        private static readonly string[] SqliteSidecars = { "", "-wal", "-shm" };

        /// <summary>WAL can leave sidecar files beside a database; move them together.</summary>
        private static void MoveWithSidecars(string from, string to)
        {
            foreach (var ext in SqliteSidecars)
            {
                var src = from + ext;
                // Missing sidecars are skipped. An existing target throws instead of being
                // replaced.
                if (File.Exists(src)) File.Move(src, to + ext, overwrite: false);
            }
        }

        private static int? ReadInt(string path)
        {
            try
            {
                // Trimming tolerates a trailing newline. A missing, unreadable or non-numeric file
                // gives null.
                return File.Exists(path) && int.TryParse(File.ReadAllText(path).Trim(), out var n) ? n : null;
            }
            catch (IOException)
            {
                return null;
            }
        }

        /// <summary>
        /// The clinic whose data lives in this file, derived from its content.
        /// Every non-<c>SuperAdmin</c> account belongs to exactly one clinic,
        /// so the set of distinct <c>ClinicId</c> values in <c>Users</c> is
        /// the file's owner — two or more distinct ids mean the file is a mix
        /// (e.g. a reassigned PC) and has no single owner. <c>null</c> for a
        /// fresh or unreadable file.
        /// </summary>
        public static int? DetectBoundClinic(string dbPath)
        {
            if (!File.Exists(dbPath)) return null;
            try
            {
                // Read-only so probing never writes. No pooling, so the handle closes on dispose
                // and cannot block the later File.Move.
                using var conn = new SqliteConnection($"Data Source={dbPath};Mode=ReadOnly;Pooling=False");
                conn.Open();
                using var cmd = conn.CreateCommand();
                // Two rows are enough to tell a single owner from a mix.
                cmd.CommandText = "SELECT DISTINCT ClinicId FROM Users WHERE ClinicId IS NOT NULL LIMIT 2";
                var ids = new List<int>();
                using var reader = cmd.ExecuteReader();
                while (reader.Read()) ids.Add(reader.GetInt32(0));
                // No ids (fresh file) and two ids (mixed file) both give null.
                return ids.Count == 1 ? ids[0] : null;
            }
            catch (SqliteException)
            {
                return null;
            }
        }

        /// <summary>
        /// Whether the incumbent clinic has anything of its own to lose.
        /// Opened read-only so detection never initialises an unmigrated
        /// file or takes write locks against a running instance.
        /// </summary>
        public static bool HasAnyData(string dbPath)
        {
            if (!File.Exists(dbPath)) return false;
            try
            {
                using var conn = new SqliteConnection($"Data Source={dbPath};Mode=ReadOnly;Pooling=False");
                conn.Open();
                foreach (var t in new[] { "Clients", "Appointments", "Sessions", "Payments", "Users" })
                {
                    using var cmd = conn.CreateCommand();
                    // Table names come from the fixed list above, because identifiers cannot be
                    // bound as parameters.
                    cmd.CommandText = $"SELECT EXISTS(SELECT 1 FROM {t} LIMIT 1)";
                    // Caught per table so one absent table does not end the scan.
                    try { if (Convert.ToInt64(cmd.ExecuteScalar()) == 1) return true; }
                    catch (SqliteException) { /* table absent on an old schema */ }
                }
                return false;
            }
            catch (SqliteException)
            {
                return false;
            }
        }

        /// <summary>Result of <see cref="ApplyPendingSwitch"/>, for logging and tests.</summary>
        public sealed record SwitchOutcome(bool Switched, int? From, int To, bool RestoredExisting, string? ParkedAt);
    }
}
