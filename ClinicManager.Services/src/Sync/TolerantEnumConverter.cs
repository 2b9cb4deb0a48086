using System.Text.Json;
using System.Text.Json.Serialization;
using ClinicManager.Core.Models;

namespace ClinicManager.Services.Sync;

/// <summary>Tolerant enum reader for synced JSON: enum fields arrive as snake_case strings, but legacy
/// NUMERIC payloads are accepted too, and it must NEVER throw — this converter runs over HTTP bodies.
/// Unknown values fall back to the enum's FIRST member (its default).</summary>
public sealed class TolerantEnumConverter : JsonConverterFactory
{
    /// <summary>
    /// This applies to every enum type these options deserialize, not just the aliased ones.
    /// </summary>
    public override bool CanConvert(Type typeToConvert) => typeToConvert.IsEnum;

    public override JsonConverter CreateConverter(Type typeToConvert, JsonSerializerOptions options)
        => (JsonConverter)Activator.CreateInstance(
            typeof(Inner<>).MakeGenericType(typeToConvert))!;

    private sealed class Inner<T> : JsonConverter<T> where T : struct, Enum
    {
        private static readonly JsonNamingPolicy Policy = JsonNamingPolicy.SnakeCaseLower;

        public override T Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            if (reader.TokenType == JsonTokenType.Number)
            {
                // A number that does not fit Int64, such as a fraction, fails TryGetInt64 and
                // falls back to the first member.
                if (reader.TryGetInt64(out long n) && Enum.IsDefined(typeof(T), (int)n))
                {
                    return (T)Enum.ToObject(typeof(T), n);
                }
                return default; // unknown ordinal -> the safe first member
            }

            string? name = reader.GetString();
            // A null or empty string maps to the first member instead of failing.
            if (string.IsNullOrEmpty(name))
            {
                return default;
            }

            // Aliases the synced clinic data uses but the enums' OWN snake_case names miss; without them a KNOWN
            // value would silently fall back to the first member. Unknown values still fall back to the first member.
            if (typeof(T) == typeof(ParticipantPaymentStatus)
                && (string.Equals(name, "exempt", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(name, "exempted", StringComparison.OrdinalIgnoreCase)))
            {
                return (T)(object)ParticipantPaymentStatus.Exempted;
            }
            if (typeof(T) == typeof(ParticipantStatus)
                && (string.Equals(name, "waitlist", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(name, "waitlisted", StringComparison.OrdinalIgnoreCase)))
            {
                return (T)(object)ParticipantStatus.Waitlist;
            }
            if (typeof(T) == typeof(CertificateStatus)
                && (string.Equals(name, "not_eligible", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(name, "not_issued", StringComparison.OrdinalIgnoreCase)))
            {
                return (T)(object)CertificateStatus.NotIssued;
            }
            if (typeof(T) == typeof(CertificateStatus)
                && string.Equals(name, "delivered", StringComparison.OrdinalIgnoreCase))
            {
                return (T)(object)CertificateStatus.Issued; // "تحویل شده" = the certificate went out
            }
            if (typeof(T) == typeof(WorkshopStatus))
            {
                if (string.Equals(name, "open", StringComparison.OrdinalIgnoreCase))
                {
                    return (T)(object)WorkshopStatus.Published;
                }
                if (string.Equals(name, "in_progress", StringComparison.OrdinalIgnoreCase))
                {
                    return (T)(object)WorkshopStatus.Ongoing;
                }
                if (string.Equals(name, "planned", StringComparison.OrdinalIgnoreCase))
                {
                    return (T)(object)WorkshopStatus.Draft;
                }
            }

            // Each member name is converted to snake_case and compared case-insensitively. For
            // example, RegistrationOpen matches "registration_open" or "REGISTRATION_OPEN".
            foreach (string memberName in Enum.GetNames(typeof(T)))
            {
                if (string.Equals(Policy.ConvertName(memberName), name, StringComparison.OrdinalIgnoreCase))
                {
                    return (T)Enum.Parse(typeof(T), memberName);
                }
            }
            return default;
        }

        public override void Write(Utf8JsonWriter writer, T value, JsonSerializerOptions options)
            => writer.WriteStringValue(Policy.ConvertName(value.ToString()));
    }
}
