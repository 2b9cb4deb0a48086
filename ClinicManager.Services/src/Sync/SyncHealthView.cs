using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using ClinicManager.Core.Models;

namespace ClinicManager.Services.Sync
{
    /// <summary>
    /// Raised when a sync is rejected because of a conflict.
    /// Carries the portal's packed server-data JSON so the caller can resolve the conflict.
    /// </summary>
    public class SyncConflictException(string message, string serverData) : Exception(message)
    {
        /// <summary>
        /// Kept as the raw JSON string; it is not parsed here.
        /// </summary>
        public string ServerData { get; } = serverData;
    }

    /// <summary>
    /// Assembles an entity graph from loaded rows by attaching each row's reference through
    /// its foreign key; rows whose reference is missing are left unattached.
    /// </summary>
    public static class OrphanSafeLoad
    {
        /// <summary>
        /// Null and zero keys are dropped and duplicates collapse, so [3, null, 0, 3, 5] gives [3,
        /// 5]. Zero never reaches a lookup.
        /// </summary>
        public static List<int> KeysOf<TRow>(IReadOnlyList<TRow> rows, Func<TRow, int?> foreignKey) =>
            [.. rows.Select(foreignKey).Where(id => id is { } v && v != 0).Select(id => id!.Value).Distinct()];

        public static void Attach<TRow, TRef>(
            IReadOnlyList<TRow> rows,
            IReadOnlyList<TRef> references,
            Func<TRow, int?> foreignKey,
            Func<TRef, int> primaryKey,
            Action<TRow, TRef> assign)
        {
            // With nothing on either side, no row is touched.
            if (rows.Count == 0 || references.Count == 0)
                return;

            var byKey = new Dictionary<int, TRef>(references.Count);
            // If two references share a primary key, the later one in the list wins.
            foreach (var reference in references)
                byKey[primaryKey(reference)] = reference;

            foreach (var row in rows)
            {
                // A row with a null key or no matching reference is skipped without error and
                // keeps whatever reference it already had.
                if (foreignKey(row) is { } key && byKey.TryGetValue(key, out var reference))
                    assign(row, reference);
            }
        }
    }

    /// <summary>
    /// Deserializes the Persian weekday enum from its canonical lower-case name
    /// ("saturday", …) or its numeric value, and writes it back as the lower-case name.
    /// </summary>
    public sealed class PersianDayOfWeekConverter : JsonConverter<DayOfWeekPersian>
    {
        /// <summary>
        /// A number outside the enum's defined values falls through to the exception, since the
        /// token is not a string.
        /// </summary>
        public override DayOfWeekPersian Read(
            ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            // A raw payload may carry the numeric enum value.
            if (reader.TokenType == JsonTokenType.Number
                && reader.TryGetInt32(out var numeric)
                && Enum.IsDefined(typeof(DayOfWeekPersian), numeric))
                return (DayOfWeekPersian)numeric;

            // Matching ignores case, so "Saturday" and "SATURDAY" read the same. Enum.TryParse
            // also accepts digit strings such as "2".
            if (reader.TokenType == JsonTokenType.String
                && Enum.TryParse<DayOfWeekPersian>(reader.GetString(), ignoreCase: true, out var value))
                return value;

            throw new JsonException("Invalid Persian weekday value in the sync payload.");
        }

        /// <summary>
        /// Writes the lower-case name, which Read accepts again, so values round-trip.
        /// </summary>
        public override void Write(
            Utf8JsonWriter writer, DayOfWeekPersian value, JsonSerializerOptions options) =>
            writer.WriteStringValue(value.ToString().ToLowerInvariant());
    }

    /// <summary>
    /// A clinic's sync health rendered for the UI: the strings and semantic tiers
    /// every surface shows.
    /// </summary>
    public sealed record SyncHealthView(
        SyncHealthLevel Level,
        string StatusText,
        string BadgeText,
        string Tooltip,
        string LastSyncText,
        bool LastSyncIsStale)
    {
    }
}
