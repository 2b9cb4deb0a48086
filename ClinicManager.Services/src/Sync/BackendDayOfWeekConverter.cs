using System.Text.Json;
using System.Text.Json.Serialization;

namespace ClinicManager.Services.Sync;

/// <summary>
/// Reads a day of week that the backend serializes as an int where<b> Saturday = 0</b>
/// (<c>Friday = 6</c>) into .NET's <c>DayOfWeek</c>, and writes it back the same way.
/// A named day in a string is parsed as well; anything else falls back to Sunday.
/// </summary>
#pragma warning disable CS0618, CS0612
public sealed class BackendDayOfWeekConverter : JsonConverter<DayOfWeek>
{
    public override DayOfWeek Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.Number && reader.TryGetInt32(out var raw))
        {
            // Numbers outside the server's 0..6 range fall back to Sunday instead of throwing, so
            // one bad value never fails the whole payload.
            if (raw < 0 || raw > 6) return DayOfWeek.Sunday;
            // Adding 6 before the modulo keeps the result non-negative. For example, server 0
            // (Saturday) becomes 6, which is .NET Saturday, and 1 becomes 0, Sunday.
            return (DayOfWeek)((raw + 6) % 7);                      // 0=Sat..6=Fri -> .NET Sun=0
        }
        if (reader.TokenType == JsonTokenType.String
            && Enum.TryParse<DayOfWeek>(reader.GetString(), ignoreCase: true, out var named))
            return named;
        return DayOfWeek.Sunday;
    }

    public override void Write(Utf8JsonWriter writer, DayOfWeek value, JsonSerializerOptions options)
    {
        // This is the inverse of Read. For example, .NET Saturday (6) becomes (6+1)%7 = 0, and
        // Sunday (0) becomes 1.
        writer.WriteNumberValue(((int)value + 1) % 7);              // .NET Sun=0..Sat=6 -> server Sat=0..Fri=6
    }
}
