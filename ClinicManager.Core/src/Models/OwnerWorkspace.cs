/*
 * Returns the identity to act as for a workspace, giving a qualifying owner a therapist view.
 */
using System;

namespace ClinicManager.Core.Models;

/// <summary>
/// Owner-only workspace state.
/// </summary>
public static class OwnerWorkspace
{
    public static User View(User identity, string workspace)
    {
        if (workspace is not ("admin" or "therapist")) throw new ArgumentException("Invalid workspace", nameof(workspace));
        if (workspace == "admin") return identity;
        // Needs all three; a null RefId fails the "is not > 0" test.
        if (!identity.IsLicenseOwner || !RoleAccess.IsManagerRole(identity.Role) ||
            identity.RefId is not > 0)
        {
            throw new UnauthorizedAccessException(
                "تغییر محیط کاری فقط برای مالک لایسنس دارای پرونده درمانگر است.");
        }
        return identity.WorkspaceCopy("Therapist", workspace);
    }
}
