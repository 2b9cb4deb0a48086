namespace ClinicManager.Core.Models;

/// <summary>
/// Which party a session is registered by, and therefore which share
/// percentage the clinic applies to it.
///
/// Registering a session for yourself is normally worth less to the clinic
/// than a walk-in the receptionist sold: there is no referral, no chair
/// assignment, no follow-up by anyone but the therapist. The higher the
/// management effort in the registration, the higher the clinic's cut.
/// </summary>
public static class CommissionRates
{
    /// <summary>Receptionist, manager, inhouse manager - anyone but the therapist.</summary>
    public const string Clinic = "clinic";

    /// <summary>Therapist, whether at an assigned slot or a self-started session.</summary>
    public const string Therapist = "therapist";

    /// <summary>
    /// Anything other than "therapist" (any case, trimmed), including null and typos, counts as
    /// clinic.
    /// </summary>
    public static string Normalize(string? registeredBy) =>
        string.Equals(registeredBy?.Trim(), Therapist, StringComparison.OrdinalIgnoreCase)
            ? Therapist
            : Clinic;

    /// <summary>
    /// The default for a role whose staffer actually works the desk, so the
    /// settings screen opens on the number the clinic will really use.
    /// </summary>
    public static string ForRole(string? role) =>
        role != null && RoleAccess.IsTherapistRole(role) ? Therapist : Clinic;

    /// <summary>
    /// The basis a *new* sale is recorded on. An explicit choice from the UI
    /// wins; without one the basis is the role's own, because receptionist,
    /// manager and inhouse manager do desk work, while a therapist works in
    /// their own room.
    /// </summary>
    public static string ForBooking(string? choice, string? role)
    {
        // Only a null choice falls back to the role; a blank or unknown choice throws instead.
        if (choice is null)
        {
            return ForRole(role);
        }

        // "Therapist " and "CLINIC" are accepted after trimming and lower-casing.
        var normalized = choice.Trim().ToLowerInvariant();
        return normalized is Clinic or Therapist
            ? normalized
            : throw new ArgumentException("مبنای سهم نوبت نامعتبر است");
    }

    /// <summary>
    /// The clinic's share for a session paid under the given basis.
    ///
    /// The second number only exists for therapist work. For clinic-desk work
    /// the single percentage applies; for therapist work the second one wins
    /// where the clinic set one, and the single one is the fallback for
    /// every therapist who has no override. The singles are never edited as a
    /// result, so switching the basis never loses the old value.
    /// </summary>
    public static decimal RateFor(decimal clinicPercent, decimal? selfBookedPercent, string? registeredBy) =>
        Normalize(registeredBy) == Therapist && selfBookedPercent.HasValue
            ? selfBookedPercent.Value
            : clinicPercent;

    /// <summary>
    /// The instant a rate applies to, falling back to now.
    ///
    /// Payments are dated one by one - a package instalment, a retroactive
    /// walk-in - and a rate belongs to the day the work was done, not to
    /// whenever somebody finally got around to entering it.
    /// </summary>
    public static DateTime MomentFor(DateTime paymentDate, DateTime now)
    {
        // An unset date (DateTime.MinValue) means now.
        if (paymentDate == default)
        {
            return now;
        }

        // Dates move to the last second of their day, so a rate taking effect at any time that day
        // still covers the payment, e.g. 10:00 becomes 23:59:59.
        return paymentDate.Date.AddHours(23).AddMinutes(59).AddSeconds(59);
    }

    /// <summary>
    /// The rate row in force at a given instant, or null.
    ///
    /// Returns the newest row whose effective range contains the instant,
    /// rather than assuming one; when two rows both match, latest-wins is the
    /// least surprising way to resolve that.
    /// </summary>
    public static TherapistCommission? ActiveAt(IEnumerable<TherapistCommission>? rows, DateTime at) =>
        rows?
            .Where(c => !c.IsDeleted
                && c.EffectiveFrom <= at
                && (c.EffectiveTo == null || c.EffectiveTo >= at))
            .OrderByDescending(c => c.EffectiveFrom)
            .FirstOrDefault();

    /// <summary>
    /// The clinic's share for a session: from the therapist's active rate row,
    /// else from the clinic's defaults, or null when neither is known.
    /// </summary>
    public static decimal? Resolve(TherapistCommission? active, Clinic? clinic, string? registeredBy)
    {
        // A therapist row beats the clinic defaults even when the row has no self-booked override.
        if (active != null)
        {
            return RateFor(
                active.ClinicSharePercent,
                active.SelfBookedClinicSharePercent,
                registeredBy);
        }

        if (clinic != null)
        {
            return RateFor(
                clinic.DefaultClinicSharePercent,
                clinic.DefaultSelfBookedSharePercent,
                registeredBy);
        }

        return null;
    }

    /// <summary>
    /// The premium share normalized against its basis: no premium when unset
    /// or equal to the basis share (equal shares add zero value).
    /// </summary>
    public static decimal? NormalizeSecond(decimal clinicPercent, decimal? selfBookedPercent) =>
        selfBookedPercent.HasValue && selfBookedPercent.Value != clinicPercent
            ? selfBookedPercent
            : null;

    public static string Label(string? registeredBy) =>
        Normalize(registeredBy) == Therapist
            ? "ثبت درمانگر"
            : "ثبت کلینیک";
}
