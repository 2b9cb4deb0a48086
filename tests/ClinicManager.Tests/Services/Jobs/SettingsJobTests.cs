/*
 * Checks user and room administration and the role checks that guard it, with sign-in decided
 * without a server. One test has the admin create a secretary and a room, then signs in as that
 * secretary and expects both kinds of creation refused. The other checks that a username typed in
 * Persian digits is stored in ASCII digits and stays unique.
 */
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Models;

namespace ClinicManager.Tests.Services.Jobs;

/// <summary>Users, roles and rooms through UserService and RoomService as UserFormDialog
/// and RoomSetupView call them, signed in through AuthService as LoginWindow does (offline: the
/// clinic's server is unreachable).</summary>
public sealed class SettingsJobTests
{
    [Fact]
    public async Task Admin_adds_a_user_and_a_room_and_the_reception_role_is_refused_both()
    {
        using var host = new ServiceHost();
        var users = host.Get<IUserService>();
        var rooms = host.Get<IRoomService>();
        var auth = host.Get<IAuthService>();
        User Account(string mobile, string role) => new()
        {
            Username = mobile, Mobile = mobile, Email = "", FirstName = "نام", LastName = role, Role = role, ClinicId = 1
        };
        await JobSeed.SignInAdminAsync(host);
        await users.CreateAsync(Account("09122220000", "Secretary"), "Desk#2026a");
        // A second user with the same username is refused even with a different role.
        await Assert.ThrowsAsync<InvalidOperationException>(() => users.CreateAsync(Account("09122220000", "Admin"), "Desk#2026a"));
        var room = await rooms.CreateAsync(new Room { Name = "اتاق بازی", Capacity = 2, IsActive = true });
        // Logout ends the admin session, so the next login makes the secretary the current user.
        auth.Logout();

        Assert.True((await auth.LoginAsync("09122220000", "Desk#2026a")).Success);
        Assert.Equal("Secretary", host.Get<ICurrentUserContext>().Current!.Role);
        // Under the Secretary role, room and user creation both throw UnauthorizedAccessException.
        // The lists below show nothing was written.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => rooms.CreateAsync(new Room { Name = "اتاق ۲", Capacity = 1 }));
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => users.CreateAsync(Account("09123330000", "Admin"), "Clinic#2026"));

        Assert.Equal("اتاق بازی", Assert.Single(await rooms.GetAllAsync()).Name);
        Assert.Equal("09122220000", Assert.Single(await users.GetAllAsync()).Username);
        Assert.Equal(room.Id, (await rooms.GetActiveAsync()).Single().Id);
    }

    [Fact]
    public async Task A_username_typed_with_persian_digits_is_stored_as_the_login_and_kept_unique()
    {
        using var host = new ServiceHost();
        var users = host.Get<IUserService>();
        await JobSeed.SignInAdminAsync(host);
        var desk = await users.CreateAsync(new User { Username = "09122220000", Mobile = "09122220000", Email = "", FirstName = "نام", LastName = "پذیرش", Role = "Secretary", ClinicId = 1 }, "Desk#2026a");

        // Persian digits are saved as ASCII digits, which is why the lookup by 09122220001 finds
        // this same user.
        desk.Username = "۰۹۱۲۲۲۲۰۰۰۱";
        await users.UpdateAsync(desk);
        Assert.Equal(desk.Id, (await users.GetByUsernameAsync("09122220001"))!.Id);
        desk.Username = "۰۹۱۲۱۱۱۰۰۰۰";
        // The second rename is refused with InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => users.UpdateAsync(desk));
    }
}
