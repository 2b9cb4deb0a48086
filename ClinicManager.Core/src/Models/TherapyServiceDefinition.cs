/*
 * Describes one billable therapy service and a JSON catalog of such services, using snake_case
 * JSON property names. Validate normalises the key and name and throws InvalidOperationException
 * with a Persian message for an out-of-range fee, duration or percentage. FeeFor, RateFor,
 * ToContract and both catalog paths call Validate first, so every use of a service passes the same
 * checks. A catalog must start with the "default" service and hold at most 20 entries with unique
 * keys and names. A single service can also be stored alone as a contract string through
 * ToContract and ReadContract.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ClinicManager.Core.Models;

/// <summary>Clinic-owned therapy content. The money, duration, and source percentages still
/// originate from the request or authenticated actor; this object only records the contract.</summary>
public sealed class TherapyServiceDefinition
{
    // Default preserves the pre-upgrade service for old clients and existing data.
    [JsonPropertyName("key")] public string Key { get; set; } = "default";
    [JsonPropertyName("name")] public string Name { get; set; } = "جلسه مشاوره";
    [JsonPropertyName("duration_minutes")] public int DurationMinutes { get; set; } = 45;
    /// <summary>
    /// This is the price for DurationMinutes minutes, and FeeFor scales it to other lengths.
    /// </summary>
    [JsonPropertyName("session_fee")] public decimal SessionFee { get; set; }
    /// <summary>
    /// A null percentage passes Validate but makes RateFor throw.
    /// </summary>
    [JsonPropertyName("clinic_share_percent")] public decimal? ClinicSharePercent { get; set; }
    [JsonPropertyName("self_booked_clinic_share_percent")]
    public decimal? SelfBookedClinicSharePercent { get; set; }

    /// <summary>Validates the complete displayed business contract. Both source percentages are
    /// intentional equal-or-different values; there is no defaulting or silent inheritance.</summary>
    public void Validate()
    {
        // Only the exact lowercase "default" skips parsing. Any other key must be a Guid and is
        // rewritten to lowercase hyphenated form, so the same Guid in different casing compares
        // equal.
        if (Key != "default")
        {
            if (!Guid.TryParse(Key, out var normalized)) throw new InvalidOperationException("شناسه خدمت نامعتبر است");
            Key = normalized.ToString();
        }
        // A null name becomes empty and then fails the length check.
        Name = (Name ?? "").Trim();
        if (Name.Length is < 1 or > 150) throw new InvalidOperationException("نام خدمت باید بین ۱ تا ۱۵۰ نویسه باشد");
        // The fee must be a whole amount from 0 to 1,000,000,000, so 150000.5 is rejected.
        if (SessionFee < 0 || SessionFee > 1000000000m || SessionFee != decimal.Truncate(SessionFee))
            throw new InvalidOperationException("مبلغ خدمت نامعتبر است");
        if (DurationMinutes is < 15 or > 120) throw new InvalidOperationException("مدت خدمت باید بین ۱۵ تا ۱۲۰ دقیقه باشد");
        // A null percentage matches neither pattern, so null is allowed here.
        if (ClinicSharePercent is < 0 or > 100 || SelfBookedClinicSharePercent is < 0 or > 100)
            throw new InvalidOperationException("سهم کلینیک باید بین صفر تا صد باشد");
    }

    public decimal FeeFor(int minutes)
    {
        Validate();
        if (minutes <= 0) throw new InvalidOperationException("مدت جلسه باید مثبت باشد");
        // Validate guarantees DurationMinutes is at least 15, so the division is safe. For
        // example, 600,000 per 45 minutes gives 800,000 for 60 minutes, and 666,666.67 rounds to
        // 666,667 for 50 minutes.
        return decimal.Round(SessionFee * minutes / DurationMinutes, 0, MidpointRounding.AwayFromZero);
    }

    public decimal RateFor(string origin)
    {
        Validate();
        if (ClinicSharePercent is null) throw new InvalidOperationException("سهم خدمت مشخص نیست");
        // The self-booked percentage is passed on even when null. Picking a rate by origin happens
        // in CommissionRates.
        return CommissionRates.RateFor(ClinicSharePercent.Value, SelfBookedClinicSharePercent, origin);
    }

    /// <summary>
    /// Unknown JSON properties make deserialisation throw a JsonException instead of being ignored.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow
    };

    public static List<TherapyServiceDefinition> ParseCatalog(string? raw)
    {
        // A missing or blank catalog is an empty list, not an error.
        if (string.IsNullOrWhiteSpace(raw)) return [];
        if (raw.Length > 64_000) throw new InvalidOperationException("فهرست خدمات بیش از حد بزرگ است");
        var list = JsonSerializer.Deserialize<List<TherapyServiceDefinition>>(raw, JsonOptions)
            ?? throw new InvalidOperationException("فهرست خدمات نامعتبر است");
        // This check runs before Validate, so the first key must be literally "default".
        if (list.Count is < 1 or > 20 || list[0].Key != "default")
            throw new InvalidOperationException("خدمت اول باید پیش\u200Cفرض باشد؛ حداکثر ۲۰ خدمت مجاز است");
        // Validate normalises each key and name first, so the duplicate test also catches names
        // that differ only by surrounding spaces and Guids that differ only in case.
        foreach (var item in list) (item ?? throw new InvalidOperationException("خدمت نامعتبر است")).Validate();
        if (list.Select(s => s.Key).Distinct(StringComparer.OrdinalIgnoreCase).Count() != list.Count ||
            list.Select(s => s.Name).Distinct(StringComparer.OrdinalIgnoreCase).Count() != list.Count)
            throw new InvalidOperationException("نام یا شناسه خدمات تکراری است");
        return list;
    }

    /// <summary>
    /// Parsing the output again applies the catalog-level rules: default first, 1–20 entries, no
    /// duplicates and under 64,000 characters. The method returns the JSON or throws.
    /// </summary>
    public static string? SerializeCatalog(IEnumerable<TherapyServiceDefinition> items)
    {
        var list = items.ToList();
        foreach (var item in list) item.Validate();
        var json = JsonSerializer.Serialize(list);
        ParseCatalog(json);
        return json;
    }

    /// <summary>Every pre-upgrade therapist has one current primary service derived from the
    /// current commission until explicitly changed; existing sessions are never recalculated.</summary>
    public static void ApplyCurrentPrimaryCommission(List<TherapyServiceDefinition> catalog, TherapistCommission? active)
    {
        // Does nothing for an empty catalog or when there is no active commission. Only the first
        // entry is changed.
        if (catalog.Count == 0 || active is null) return;
        catalog[0].ClinicSharePercent = active.ClinicSharePercent;
        catalog[0].SelfBookedClinicSharePercent = active.SelfBookedClinicSharePercent;
    }

    public static TherapyServiceDefinition? ReadContract(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        // A single contract is capped at 3000 characters before parsing. Blank input means no
        // contract.
        if (raw.Length > 3000) throw new InvalidOperationException("قرارداد خدمت بیش از حد بزرگ است");
        var definition = JsonSerializer.Deserialize<TherapyServiceDefinition>(raw, JsonOptions)
            ?? throw new InvalidOperationException("قرارداد خدمت نامعتبر است");
        definition.Validate();
        return definition;
    }

    /// <summary>
    /// The output is the form ReadContract accepts, with the JsonPropertyName names.
    /// </summary>
    public string ToContract()
    {
        Validate();
        return JsonSerializer.Serialize(this);
    }
}
