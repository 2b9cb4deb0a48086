namespace ClinicManager.Core.Helpers;

/// <summary>
/// Reads the therapist's entry for "actual session length". Persian (۰–۹) and
/// Arabic-Indic (٠–٩) digits are accepted, and a blank box gets its own message
/// that names the field and the scheduled length.
/// </summary>
public static class ActualDurationInput
{
    /// <summary>A session paid by the minute is at least five minutes.</summary>
    public const int MinMinutes = 5;

    /// <summary>Five hours.</summary>
    public const int MaxMinutes = 300;

    /// <summary>
    /// Exactly one of the two properties is populated: <see cref="Minutes"/> on
    /// success, <see cref="Error"/> otherwise.
    /// </summary>
    public readonly record struct Result(int? Minutes, string Error)
    {
        /// <summary>
        /// Derived from <see cref="Minutes"/> so the two cannot drift.
        /// </summary>
        public bool IsValid => Minutes is not null;
    }

    /// <summary>
    /// Normalises the digits, trims, then validates.
    /// </summary>
    public static Result Parse(string? text, int scheduledMinutes)
    {
        // Normalising before trimming means Persian or Arabic-Indic digits parse like Latin ones;
        // a null entry becomes empty and takes the blank-box branch rather than throwing.
        var s = InputParsing.ToLatinDigits(text).Trim();

        // The scheduled length is named in the messages as an example.
        var scheduled = JalaliDate.ToPersianDigits(scheduledMinutes.ToString());

        // Checked before TryParse so a blank box gets the message that explains the field, not the
        // generic "must be a number" one.
        if (s.Length == 0)
            return new Result(null,
                "«مدت واقعی جلسه» خالی است.\n" +
                $"این عدد کل مدت جلسه است، نه اضافه‌وقت. اگر جلسه " +
                $"اضافه‌وقت نداشت، همان {scheduled} دقیقه را بگذارید؛ " +
                $"اضافه‌وقت خودکار حساب می‌شود.");

        // Uses the current culture, which CalendarBootstrap keeps as the host's culture apart from
        // its calendar; a leading sign passes here and is then caught by the range check.
        if (!int.TryParse(s, out var m))
            return new Result(null,
                $"«مدت واقعی جلسه» باید عدد به دقیقه باشد، مثلا {scheduled}.");

        // Both bounds are inclusive: 5 and 300 are accepted, while 4 and 301 are refused.
        if (m < MinMinutes || m > MaxMinutes)
            return new Result(null,
                $"«مدت واقعی جلسه» باید بین " +
                $"{JalaliDate.ToPersianDigits(MinMinutes.ToString())} " +
                $"تا {JalaliDate.ToPersianDigits(MaxMinutes.ToString())} دقیقه باشد.");

        // Error stays null on success, which keeps the one-populated-property rule of Result.
        return new Result(m, null);
    }

    /// <summary>
    /// The confirmation asked when the entered value is below the scheduled one,
    /// or <c>null</c> when there is nothing to ask.
    ///
    /// The question stands on its own line after the statement, so the therapist
    /// reads an entry-mistake warning and not a refund prompt.
    /// </summary>
    public static string? ShorterThanScheduledQuestion(
        int actualMinutes,
        int scheduledMinutes)
        => actualMinutes >= scheduledMinutes
            ? null
            : $"مدت واقعی جلسه {JalaliDate.ToPersianDigits(actualMinutes.ToString())} دقیقه " +
              $"ثبت می‌شود؛ کمتر از مدت نوبت " +
              $"({JalaliDate.ToPersianDigits(scheduledMinutes.ToString())} دقیقه)." +
              $"\n" +
              $"این عدد کل مدت جلسه است، نه اضافه‌وقت. ادامه می‌دهید؟";
}
