/*
 * Decides which existing user account in one clinic a staff or therapist profile's login should
 * use, given the typed username and mobile. It loads the clinic's users once and compares
 * normalized usernames and mobiles in memory. The account already linked to the profile wins, and
 * when none is linked, a deleted account of the target role may be reclaimed. Any other account
 * matching either typed value aborts the call with an error.
 */
using System;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using ClinicManager.Core.Enums;
using ClinicManager.Core.Models;
using ClinicManager.Core.Security;
using ClinicManager.Data;

namespace ClinicManager.Services;

/// <summary>منطق هم-بازگردانی موبایل/username بین حساب متصل به پروفایل و حساب‌های حذف‌شدهٔ دیگر در همان کلینیک.</summary>
internal static class ProfileLoginGuard
{
    internal static async System.Threading.Tasks.Task<User?> ResolveAsync(
        ClinicDbContext db, string? username, string? mobile, int profileId, string[] profileRoles, string targetRole, int? clinicId, int? currentUserId = null)
    {
        var scoped = await db.Users.Where(u => u.ClinicId == clinicId).ToListAsync();
        var norm = UsernameNormalizer.Normalize(username);
        var phone = UsernameNormalizer.Normalize(mobile);
        // A license owner linked to this therapist profile is returned early, skipping the
        // conflict scan. This happens only when a therapist row points back to that user and both
        // typed values normalize to the owner's username.
        if (targetRole == "Therapist" && profileId > 0)
        {
            var owner = scoped.SingleOrDefault(u => u.IsLicenseOwner && u.RefId == profileId);
            var therapist = owner == null ? null : await db.Therapists.FirstOrDefaultAsync(t => t.Id == profileId && t.UserId == owner.Id);
            if (owner != null && therapist != null && norm == UsernameNormalizer.Normalize(owner.Username) && phone == UsernameNormalizer.Normalize(owner.Username))
                return owner;
        }
        // SingleOrDefault throws if two accounts share this profile and an allowed role; the
        // current user is never taken as the profile's account.
        var profile = profileId <= 0 ? null : scoped.SingleOrDefault(u => u.RefId == profileId && profileRoles.Contains(u.Role) && u.Id != currentUserId);
        // An Admin link is kept only while the staff record still maps to Admin access and has the
        // same normalized username; otherwise the profile counts as unlinked.
        if (profile?.Role == "Admin")
        {
            var staff = await db.Staff.SingleOrDefaultAsync(s => s.Id == profileId);
            if (staff == null || ClinicOptions.ToLoginAccessRole(staff.Role) != "Admin" ||
                UsernameNormalizer.Normalize(staff.Username) != UsernameNormalizer.Normalize(profile.Username))
                profile = null;
        }

        foreach (var candidate in scoped.Where(u =>
                 {
                     var name = UsernameNormalizer.Normalize(u.Username);
                     var number = UsernameNormalizer.Normalize(u.Mobile);
                     // An empty input matches nothing, so with a username and no mobile only the
                     // username is compared against each account's username and mobile.
                     return (!string.IsNullOrEmpty(norm) && (name == norm || number == norm)) ||
                            (!string.IsNullOrEmpty(phone) && (name == phone || number == phone));
                 }))
        {
            if (profile != null && candidate.Id == profile.Id) continue;
            // Only a deleted, non-admin account of the target role is adopted, and only for
            // multi-role profiles; once one is adopted, profile is non-null, so a second such
            // match reaches the error.
            if (profile == null && candidate.Id != currentUserId && candidate.IsDeleted && profileRoles.Length > 1 &&
                candidate.Role == targetRole && candidate.Role != "Admin" && candidate.Role != "Manager")
            {
                profile = candidate;
                continue;
            }
            throw new InvalidOperationException("این شماره موبایل یا نام کاربری متعلق به حساب مدیر یا فرد دیگری در همین کلینیک است. شماره دیگری وارد کنید.");
        }
        return profile;
    }
}
