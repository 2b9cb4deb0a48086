using System;
using ClinicManager.Core.Interfaces;

namespace ClinicManager.Core.Models
{
    /// <summary>
    /// Runtime hardening for a mutating service method: verifies the logged-in
    /// user's role (read from the shared ICurrentUserContext) actually satisfies
    /// a given RoleAccess.Can* policy before the caller proceeds.
    ///
    /// With no logged-in user the call passes through.
    /// </summary>
    public static class RoleGuard
    {
        /// <summary>
        /// A null context passes through just like a missing user. The policy receives the raw
        /// stored role, and the Can* methods normalize it themselves.
        /// </summary>
        public static void Require(ICurrentUserContext context, Func<string, bool> policy, string action)
        {
            var user = context?.Current;
            if (user is null)
                return; // no logged-in session — pass-through
            if (policy(user.Role))
                return;
            throw new UnauthorizedAccessException($"شما مجوز لازم برای «{action}» را ندارید.");
        }
    }
}
