using ClinicManager.Core.Models;

namespace ClinicManager.Core.Helpers;

/// <summary>
/// The one definition of what counts as a recorded session, for both the
/// printed timeline and the live chart.
/// </summary>
public static class ClinicalFileTimeline
{
    /// <summary>
    /// A session with nothing written about it is not in the file at all,
    /// because this is a clinical record and not an attendance register.
    /// </summary>
    public sealed record Entry(
        int SessionId,
        int SessionNumber,
        DateTime SessionDate,
        string AuthorName,
        bool IsDraft,
        DateTime? FinalizedAt,
        IReadOnlyList<Field> Fields);

    /// <summary>One written block, labelled for display.</summary>
    public sealed record Field(string Label, string Value);

    /// <summary>
    /// Builds the timeline ordered by session date, then by session id.
    ///
    /// Deleted sessions and deleted notes are left out. Homework comes from the
    /// session and falls back to the note.
    /// </summary>
    public static IReadOnlyList<Entry> Build(
        IEnumerable<Session> sessions,
        IReadOnlyDictionary<int, SessionNote> notesBySessionId)
    {
        // Only sessions must be present; a missing note map is handled as if no session had notes.
        if (sessions is null) throw new ArgumentNullException(nameof(sessions));
        notesBySessionId ??= new Dictionary<int, SessionNote>();

        var entries = new List<Entry>();

        // ThenBy on Id keeps the order stable for two sessions on the same date, so the print and
        // the chart agree.
        foreach (var s in sessions.Where(s => s is not null && !s.IsDeleted)
                                  .OrderBy(s => s.SessionDate)
                                  .ThenBy(s => s.Id))
        {
            // A session with no note gets null here, and every note field below is then skipped.
            notesBySessionId.TryGetValue(s.Id, out var note);
            // A deleted note counts as absent, but the session's own fields can still produce an
            // entry.
            if (note is not null && note.IsDeleted) note = null;

            var fields = new List<Field>();

            void Add(string label, string? value)
            {
                // Whitespace-only text counts as unwritten, and stored values are trimmed for
                // display.
                if (Written(value)) fields.Add(new Field(label, value!.Trim()));
            }

            Add("موضوعات اصلی", s.MainTopics);
            Add("شرح جلسه", s.Notes);
            Add("گزارش مراجع (S)", note?.Subjective);
            Add("مشاهدات عینی (O)", note?.Objective);
            Add("ارزیابی (A)", note?.Assessment);
            Add("برنامه (P)", note?.Plan);
            Add("مداخلات", note?.InterventionsUsed);
            // Only a null session homework falls back to the note; an empty string on the session
            // is not null, so the note is not used.
            Add("تکلیف منزل", s.Homework ?? note?.Homework);
            Add("برنامه‌ی جلسه‌ی بعد", s.NextSessionGoals);
            Add("کد تشخیص", note?.DiagnosisCodes);
            Add("یادداشت تکمیلی", note?.AdditionalNotes);

            // Sessions that have nothing written about them are dropped, as described for Entry.
            if (fields.Count == 0) continue;

            entries.Add(new Entry(
                s.Id, s.SessionNumber, s.SessionDate,
                Written(s.Therapist?.FullName) ? s.Therapist!.FullName : UnknownAuthor,
                note?.IsDraft ?? false, note?.FinalizedAt, fields));
        }

        return entries;
    }

    /// <summary>Shown where a session exists but its clinician cannot be
    /// named.</summary>
    public const string UnknownAuthor = "درمانگر نامشخص";

    private static bool Written(string? value)
        => !string.IsNullOrWhiteSpace(value);
}
