/*
 * Holds one session row of the package-sale form, binding a therapist, room, service, date and
 * start/end time, and raising change notifications so dependent values refresh. An optional
 * presenceFor callback takes a therapist id and a date and returns that therapist's presence for
 * the day. That presence is used to sort and label the therapist choices and to warn when the
 * chosen times fall outside it. ShowResult shows the quote for the row, and ToRequest checks the
 * inputs and builds the sale request.
 */
namespace ClinicManager.App.Views.Payments;

public sealed class PackageSaleEditRow : System.ComponentModel.INotifyPropertyChanged
{
    private readonly Func<int, DateTime, ClinicManager.Core.Scheduling.TherapistDayPresence>? presenceFor;
    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    private void Changed([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new(name));
    private ClinicManager.Core.Models.Therapist? therapist;
    private ClinicManager.Core.Models.Room? room;
    private ClinicManager.Core.Models.TherapyServiceDefinition? selectedService;
    private DateTime? date;
    public string Ordinal { get; }
    public List<ClinicManager.Core.Models.Therapist> Therapists { get; }
    /// <summary>
    /// This list is rebuilt on every read. Therapists are sorted by their presence Order, and any
    /// therapist gets key 1 when no date is set or no callback exists. Each label is the
    /// therapist's name plus a second line with the presence label or a fallback text.
    /// </summary>
    public List<TherapistChoice> TherapistChoices => Therapists
        .OrderBy(t => Date is null ? 1 : presenceFor?.Invoke(t.Id, Date.Value).Order ?? 1)
        .Select(t => new TherapistChoice(t, (t.FullName + "\n") + (Date is null ? "تاریخ را انتخاب کنید" : presenceFor?.Invoke(t.Id, Date.Value).Label ?? "برنامه در دسترس نیست"))).ToList();
    /// <summary>
    /// This is empty until both a therapist and a date are set. The warning line is added only when
    /// both times parse and presence.Outside reports the range as outside, so unparseable times
    /// give no warning.
    /// </summary>
    public string PresenceText
    {
        get
        {
            if (Therapist is null || Date is null) return "";
            var presence = presenceFor?.Invoke(Therapist.Id, Date.Value);
            if (presence is null) return "برنامه در دسترس نیست";
            // The default times are written with non-Latin digits, so both are passed through
            // ToLatinDigits and then parsed with the invariant culture.
            var outside = TimeSpan.TryParseExact(ClinicManager.Core.Helpers.InputParsing.ToLatinDigits(Start), @"h\:mm", System.Globalization.CultureInfo.InvariantCulture, out var s)
                && TimeSpan.TryParseExact(ClinicManager.Core.Helpers.InputParsing.ToLatinDigits(End), @"h\:mm", System.Globalization.CultureInfo.InvariantCulture, out var e)
                && presence.Outside(s, e);
            return presence.Label + (outside ? "\nزمان انتخاب‌شده خارج از برنامه حضور است." : "");
        }
    }
    public List<ClinicManager.Core.Models.Room> Rooms { get; }
    public ClinicManager.Core.Models.Therapist? Therapist
    {
        get => therapist;
        set
        {
            therapist = value;
            // If the therapist's catalog JSON fails to parse, the exception is swallowed and the
            // row gets an empty service list.
            try { Services = ClinicManager.Core.Models.TherapyServiceDefinition.ParseCatalog(value?.TherapyServicesJson); }
            catch { Services = []; }
            // A therapist change resets the chosen service to the first one in the new catalog, or
            // to null when the catalog is empty.
            Service = Services.FirstOrDefault();
            Changed();
            Changed(nameof(Services));
            Changed(nameof(PresenceText));
        }
    }
    public ClinicManager.Core.Models.Room? Room
    {
        get => room;
        set { room = value; Changed(); }
    }
    public ClinicManager.Core.Models.TherapyServiceDefinition? Service
    {
        get => selectedService;
        set { selectedService = value; Changed(); }
    }
    public List<ClinicManager.Core.Models.TherapyServiceDefinition> Services { get; private set; } = [];
    public DateTime? Date
    {
        get => date;
        // Therapist ordering and labels both depend on the date, so their bindings are notified
        // along with the presence text.
        set { date = value; Changed(); Changed(nameof(TherapistChoices)); Changed(nameof(PresenceText)); }
    }
    private string start = "۱۰:۰۰";
    public string Start
    {
        get => start;
        set { start = value; Changed(); Changed(nameof(PresenceText)); }
    }
    private string end = "۱۰:۴۵";
    public string End
    {
        get => end;
        set { end = value; Changed(); Changed(nameof(PresenceText)); }
    }
    public string Result { get; private set; } = "";
    public bool HasConflict { get; private set; }
    /// <summary>
    /// If the quote has conflicts, they are joined into the result text and HasConflict is set.
    /// Otherwise the result shows the final price formatted as money.
    /// </summary>
    public void ShowResult(ClinicManager.Core.Models.PackageQuoteRow row)
    {
        HasConflict = row.Conflicts.Count > 0;
        Result = HasConflict
            ? string.Join("؛ ", row.Conflicts)
            : PackageUi.Money(row.Final);
        Changed(nameof(Result));
        Changed(nameof(HasConflict));
    }
    public PackageSaleEditRow(int ordinal, List<ClinicManager.Core.Models.Therapist> therapists, List<ClinicManager.Core.Models.Room> rooms,
        Func<int, DateTime, ClinicManager.Core.Scheduling.TherapistDayPresence>? presenceFor = null)
    {
        // The ordinal is converted to Persian digits once. It also appears in the validation
        // message thrown by ToRequest.
        Ordinal = ClinicManager.Core.Money.TomanText.ToPersianDigits(ordinal.ToString());
        Therapists = therapists; Rooms = rooms; this.presenceFor = presenceFor;
    }
    /// <summary>
    /// This throws InvalidOperationException when the therapist or date is missing or either time
    /// fails to parse. Room and service are optional and map to null ids.
    /// </summary>
    public ClinicManager.Core.Models.PackageSaleRow ToRequest()
    {
        if (Therapist is null || Date is null || !TimeSpan.TryParseExact(ClinicManager.Core.Helpers.InputParsing.ToLatinDigits(Start), @"h\:mm",
            System.Globalization.CultureInfo.InvariantCulture, out var start)
            || !TimeSpan.TryParseExact(ClinicManager.Core.Helpers.InputParsing.ToLatinDigits(End), @"h\:mm",
                System.Globalization.CultureInfo.InvariantCulture, out var end))
            throw new InvalidOperationException("روز، درمانگر و ساعت جلسه " + Ordinal + " را مشخص کنید");
        return new(Therapist.Id, Room?.Id, Date.Value, start, end, Service?.Key);
    }
    public sealed record TherapistChoice(ClinicManager.Core.Models.Therapist Model, string Label);
}
