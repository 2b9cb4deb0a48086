/*
 * Builds the internal-letter recipient list from the local database and can combine it with a list
 * from elsewhere. LoadAsync fetches active, non-deleted users of one clinic whose Role is not
 * "Admin", leaving out the current user, and sorts them by first name, then last name. Each user
 * becomes a picker item through MapUser. Merge then combines that local list with a remote one,
 * keyed by Id.
 */
using ClinicManager.Core.Models;
using ClinicManager.Data;
using Microsoft.EntityFrameworkCore;

namespace ClinicManager.App.Views.Letters;

/// <summary>
/// Builds the recipient picker list directly from the local database (Admin skipped in SQL).
/// </summary>
internal static class InternalLetterStaffLocalLoader
{
    public static async Task<List<InternalLetterStaffItem>> LoadAsync(ClinicDbContext db, int clinicId, int currentUserId)
    {
        // The filter, the Admin exclusion and the sort all run in the database query, so only
        // matching rows are loaded into memory.
        var users = await db.Users
            .Where(u => u.ClinicId == clinicId
                && u.IsActive
                && !u.IsDeleted
                && u.Role != "Admin"
                && u.Id != currentUserId)
            .OrderBy(u => u.FirstName)
            .ThenBy(u => u.LastName)
            .ToListAsync();

        return users.Select(MapUser).ToList();
    }

    public static List<InternalLetterStaffItem> Merge(
        List<InternalLetterStaffItem> local,
        List<InternalLetterStaffItem> remote)
    {
        // ToDictionary throws if the local list holds two items with the same Id. Local items that
        // a remote entry matches are changed in place, not copied.
        var byId = local.ToDictionary(s => s.Id);

        foreach (var item in remote)
        {
            if (byId.TryGetValue(item.Id, out var existing))
            {
                // A blank remote value keeps the local one. For example, a remote FullName of ""
                // leaves the local name as it was, while a remote CanReceiveConfidential always
                // replaces the local value.
                existing.FullName = string.IsNullOrWhiteSpace(item.FullName) ? existing.FullName : item.FullName;
                existing.Role = string.IsNullOrWhiteSpace(item.Role) ? existing.Role : item.Role;
                existing.RoleLabel = string.IsNullOrWhiteSpace(item.RoleLabel) ? existing.RoleLabel : item.RoleLabel;
                existing.CanReceiveConfidential = item.CanReceiveConfidential;
                continue;
            }

            // Remote items with Id 0 are dropped. A later remote item with a repeated Id finds the
            // earlier one in byId and is merged into it by the branch above.
            if (item.Id != 0)
                byId[item.Id] = item;
        }

        // The result is sorted again by FullName under the current culture, so the
        // first-name/last-name order from LoadAsync is not kept.
        return byId.Values.OrderBy(s => s.FullName, StringComparer.CurrentCulture).ToList();
    }

    private static InternalLetterStaffItem MapUser(User u)
    {
        // The name falls back to Username, then to a label built from the Id. Every locally loaded
        // user is marked able to receive confidential letters.
        return new InternalLetterStaffItem
        {
            Id = u.Id,
            FullName = u.FullName ?? u.Username ?? $"کاربر {u.Id}",
            Role = u.Role ?? string.Empty,
            RoleLabel = u.RoleDisplay ?? u.Role ?? string.Empty,
            CanReceiveConfidential = true
        };
    }
}
