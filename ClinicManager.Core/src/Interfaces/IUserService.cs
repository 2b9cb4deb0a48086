using ClinicManager.Core.Models;
using Microsoft.EntityFrameworkCore;

namespace ClinicManager.Core.Interfaces;

/// <summary>
/// Interface for user management service.
/// </summary>
public interface IUserService
{
    Task<List<User>> GetAllAsync();
    Task<User?> GetByIdAsync(int id);
    Task<User?> GetByUsernameAsync(string username);
    /// <summary>
    /// Takes the plain password separately from the User, so callers never set a hash on the entity
    /// themselves.
    /// </summary>
    Task<User> CreateAsync(User user, string password);
    Task<User> UpdateAsync(User user);
    Task<bool> ChangePasswordAsync(int userId, string currentPassword, string newPassword);
    
    /// <summary>
    /// Reset password without requiring the current password.
    /// Should only be used by admin users.
    /// </summary>
    Task<bool> ResetPasswordAsync(int userId, string newPassword);
    
    /// <summary>
    /// Verify the current password without changing it.
    /// </summary>
    Task<bool> VerifyCurrentPasswordAsync(int userId, string currentPassword);
    
    Task<bool> DeleteAsync(int id);
    Task<bool> ValidatePasswordAsync(string username, string password);
    string HashPassword(string password);

    /// <summary>
    /// Keeps the login user in step with a Therapist row.
    /// </summary>
    /// <param name="db">
    /// Optional ambient DbContext; when supplied, the sync runs inside that context.
    /// </param>
    /// <param name="plainPassword">
    /// Optional first-login password for the therapist's user.
    /// </param>
    Task SyncTherapistUserAsync(Therapist therapist, DbContext? db = null, string? plainPassword = null);

    /// <summary>
    /// Same as <see cref="SyncTherapistUserAsync"/> but for <see cref="Staff"/> rows.
    /// </summary>
    /// <param name="plainPassword">
    /// Optional first-login password for the staff member's user.
    /// </param>
    /// <param name="db">
    /// Optional ambient DbContext; when supplied, the sync runs inside that context.
    /// </param>
    Task SyncStaffUserAsync(Staff staff, string? plainPassword = null, DbContext? db = null);

    /// <summary>
    /// Realigns the roles of staff login accounts.
    /// Returns the number of realigned accounts.
    /// </summary>
    Task<int> RealignStaffLoginRolesAsync();
}
