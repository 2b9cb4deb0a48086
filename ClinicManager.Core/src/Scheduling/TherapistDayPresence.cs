using ClinicManager.Core.Helpers;

namespace ClinicManager.Core.Scheduling;

/// <summary>
/// What a therapist's programme says about one day: a status and the windows she works in.
/// آنچه برنامهٔ یک درمان‌گر دربارهٔ یک روز می‌گوید: یک وضعیت و بازه‌هایی که در آن کار می‌کند.
/// </summary>
public sealed record TherapistDayPresence(string Status, IReadOnlyList<PresenceWindow> Windows)
{
    /// <summary>Rank for ordering a week: work first, then a day with no programme, then the absences.
    /// رتبه برای مرتب‌کردن هفته: ابتدا روزهای کار، سپس روزِ بی‌برنامه و در آخر غیاب‌ها.</summary>
    public int Order => Status switch
    {
        "present" => 0,
        "unconfigured" => 1,
        _ => 2,
    };

    /// <summary>A sentence the person on the desk can read; one line per window so nothing is lost.
    /// جمله‎ای که بازبین می‎تواند بخواند؛ در هر خط یک بازهٔ کامل که چیزی گم نشود.</summary>
    public string Label => Status switch
    {
        "unconfigured" => "برنامه ثبت نشده",
        "closed" => "کلینیک تعطیل است",
        "absent" => "حضور ندارد",
        _ => string.Join("\n", Windows.Select(w => JalaliDate.ToPersianDigits(
            $@"{w.Start:hh\:mm} تا {w.End:hh\:mm}"))),
    };

    /// <summary>Whether a span falls outside every window of this day. A day with no programme never
    /// counts as outside.
    /// آیا یک بازه بیرون از همهٔ بازه‌های این روز است. روزِ بی‌برنامه هرگز بیرون شمرده نمی‌شود.</summary>
    public bool Outside(TimeSpan start, TimeSpan end) =>
        Status != "unconfigured"
        && !Windows.Any(w => start >= w.Start && end <= w.End && end > start);
}

/// <summary>One period on one day: two wall-clock times, with no notion of upcoming or done.
/// یک دوره در یک روز: دو زمان دیواری، بدون مفهوم آینده یا انجام‎شده.</summary>
public sealed record PresenceWindow(TimeSpan Start, TimeSpan End);
