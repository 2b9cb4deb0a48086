/*
 * Two personnel scenarios run through IStaffService on a ServiceHost. The first creates a staff
 * member together with a login. It then checks the overlapping-leave refusal, the approval that
 * lowers the annual balance and the clock-in/clock-out order, counting days by Persian year and
 * month. The second edits a staff member locally, then feeds an older server copy through
 * StaffServer and checks that the pending local edit survives. It ends by checking that a
 * reception sign-in may not search staff.
 */
using System.Globalization;
using System.Net;
using System.Text;
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Models;
using ClinicManager.Core.Sync;
using ClinicManager.Services;

namespace ClinicManager.Tests.Services.Jobs;

/// <summary>Personnel through StaffService as StaffFormDialog, LeaveRequestDialog and
/// PersonnelView call it.</summary>
public sealed class StaffJobTests
{
    [Fact]
    public async Task Staff_member_gets_a_login_requests_leave_once_per_period_and_clocks_in_and_out()
    {
        using var host = new ServiceHost();
        var staffService = host.Get<IStaffService>();
        var users = host.Get<IUserService>();
        var staff = await staffService.CreateWithLoginAsync(new Staff
        {
            FirstName = "زهرا", LastName = "کریمی", NationalId = "0012345679", Mobile = "09141112233",
            Username = "09141112233", Role = "Secretary", HireDate = DateTime.Today.AddYears(-2), CanLogin = true, IsActive = true
        }, "Clinic#2026", users);

        // The login is found by username and carries the staff member's first name, so both
        // records were created together.
        Assert.Equal("زهرا", (await users.GetByUsernameAsync("09141112233"))!.FirstName);

        // Leave: an overlapping request is refused; once approved, its days come off the balance
        // LeaveRequestDialog shows for the current Persian year.
        var pc = new PersianCalendar();
        var start = DateTime.Today.AddDays(10);
        // Balance is read before the request and for the Persian year of the leave's start, which
        // may differ from the current year.
        var balance = await staffService.GetAnnualLeaveBalanceAsync(staff.Id, pc.GetYear(start));
        var leave = await staffService.RequestLeaveAsync(new StaffLeave { StaffId = staff.Id, StartDate = start, EndDate = start.AddDays(2), LeaveType = "Annual" });
        // Days start+1 to start+4 overlap the earlier start to start+2 request, so it is refused
        // and no second leave is stored.
        await Assert.ThrowsAsync<InvalidOperationException>(() => staffService.RequestLeaveAsync(
            new StaffLeave { StaffId = staff.Id, StartDate = start.AddDays(1), EndDate = start.AddDays(4), LeaveType = "Annual" }));
        Assert.Equal("Pending", Assert.Single(await staffService.GetLeavesAsync(staff.Id)).Status);
        await staffService.ApproveLeaveAsync(leave.Id, 1);
        // Start through start+2 counts as three days inclusive, so approval lowers the balance by
        // exactly 3.
        Assert.Equal(balance - 3, await staffService.GetAnnualLeaveBalanceAsync(staff.Id, pc.GetYear(start)));

        // Clocking out with no clock-in for the day throws.
        await Assert.ThrowsAsync<InvalidOperationException>(() => staffService.ClockOutAsync(staff.Id));
        await staffService.ClockInAsync(staff.Id);
        await staffService.ClockOutAsync(staff.Id);
        var today = await staffService.GetTodayAttendanceAsync(staff.Id);
        Assert.Equal("Present", today!.Status);
        Assert.NotNull(today.ClockOut);
        // The summary is keyed by the Persian year and month of today, matching the single
        // attendance row just written.
        var summary = await staffService.GetAttendanceSummaryAsync(staff.Id, pc.GetYear(DateTime.Today), pc.GetMonth(DateTime.Today));
        Assert.Equal(1, summary.PresentDays);
    }

    [Fact]
    public async Task A_staff_edit_made_offline_outlives_the_servers_older_list_and_reception_may_not_search_staff()
    {
        var server = new StaffServer();
        using var host = new ServiceHost(server);
        var staffService = host.Get<IStaffService>();
        var staff = await staffService.CreateAsync(new Staff { FirstName = "زهرا", LastName = "کریمی", Mobile = "09141112233", Role = "Secretary", IsActive = true });
        staff.LastName = "کریمی‌نژاد";
        await staffService.UpdateAsync(staff);

        // The server copy still has the old last name and version 1, standing in for a list older
        // than the local edit.
        server.Body = $"[{{\"id\":{staff.Id},\"first_name\":\"زهرا\",\"last_name\":\"کریمی\",\"mobile\":\"09141112233\",\"role\":\"Secretary\",\"is_active\":true,\"version\":1}}]";
        await host.Get<OfflineFirstSaveService>().RefreshConnectionAsync();
        // Reading the active list after going online pulls the server list, which the local
        // pending edit must outlive.
        await staffService.GetActiveAsync();
        var local = await staffService.GetByIdAsync(staff.Id);
        // The edited last name and Pending status show the server row did not replace the unpushed
        // change.
        Assert.Equal(("کریمی‌نژاد", SyncStatus.Pending), (local!.LastName, local.SyncStatus));

        await JobSeed.SignInAdminAsync(host);
        // Signing in as reception replaces the admin session, so the search runs under the
        // reception role.
        await JobSeed.SignInReceptionAsync(host);
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => staffService.SearchAsync("زهرا"));
    }

    /// <summary>The clinic's server: health and the staff list; anything else is not found.</summary>
    private sealed class StaffServer : HttpMessageHandler
    {
        public string Body { get; set; } = "[]";

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            var path = request.RequestUri!.AbsolutePath;
            // Health and staff both get Body; the health check only needs an OK status, and the
            // default "[]" is an empty staff list.
            if (path.EndsWith("/health") || path.EndsWith("/staff"))
                return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(Body, Encoding.UTF8, "application/json") });
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.NotFound));
        }
    }
}
