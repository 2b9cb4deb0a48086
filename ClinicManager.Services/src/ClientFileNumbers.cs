/*
 * Builds the next local file number from L, the two-digit year and a four-digit sequence. With
 * L{yy}0007 and L{yy}0012 stored it returns L{yy}0013; an unparsable suffix counts as 0, and an
 * empty table gives 0001.
 */
using ClinicManager.Core.Time;
using ClinicManager.Data;
using Microsoft.EntityFrameworkCore;

namespace ClinicManager.Services;

internal static class ClientFileNumbers
{
    public static async Task<string> NextLocalAsync(ClinicDbContext db)
    {
        var year = ClinicClock.Now.ToString("yy");
        var existing = await db.Clients
            .Where(c => c.FileNumber.StartsWith($"L{year}"))
            .Select(c => c.FileNumber)
            .ToListAsync();

        var max = existing
            .Select(f => int.TryParse(f[3..], out var n) ? n : 0)
            .DefaultIfEmpty(0).Max();

        return $"L{year}{(max + 1):D4}";
    }
}
