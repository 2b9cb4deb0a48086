using System.Security.Cryptography;
using Microsoft.Extensions.Logging;
using ClinicManager.Api;
using ClinicManager.Core.Enums;
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Models;
using ClinicManager.Data;
using Microsoft.EntityFrameworkCore;

namespace ClinicManager.Services
{
    public partial class AppointmentService : IAppointmentService
    {
        /// <summary>
        /// Defense-in-depth: when online, ask the server if this slot
        /// conflicts with an existing appointment. Entity references are
        /// passed as GUIDs — the API no longer accepts client int Ids.
        /// Advisory + non-blocking: any timeout/network failure returns null
        /// and the local check stays the sole gate — an offline user must
        /// never be blocked by this.
        /// </summary>
        private async Task<string?> CheckServerConflictAsync(
            int therapistId, int clientId, int? roomId, int? excludeAppointmentId,
            DateTime date, TimeSpan startTime, TimeSpan endTime,
            CancellationToken cancellationToken)
        {
            // Offline or without an API client, no server check runs and the local check alone
            // decides.
            if (!_offlineFirst.IsOnline || _apiClient == null)
                return null;
            try
            {
                using var checkCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                // The linked source keeps the caller's cancellation and adds a 3-second cap; the
                // DB lookups share it, so slow local reads also count toward the 3 seconds.
                checkCts.CancelAfter(TimeSpan.FromSeconds(3));
                // Claimed FK Guids are required API input. Unknown/unclaimed
                // references are omitted so the server performs its complete
                // slot/daily checks and only reports other conflicts.
                Guid? therapistGuid = null;
                Guid? clientGuid = null;
                Guid? roomGuid = null;
                Guid? excludeGuid = null;
                using (var ctx = _dbFactory.CreateDbContext())
                {
                    // FirstOrDefaultAsync yields null when no row matches, so an unknown therapist
                    // is omitted rather than failing.
                    therapistGuid = await ctx.Therapists.Where(t => t.Id == therapistId)
                        .Select(t => t.LocalId).FirstOrDefaultAsync(checkCts.Token);
                    // Zero or negative ids skip the lookup and stay null, so that reference is
                    // omitted from the request.
                    if (clientId > 0)
                        clientGuid = await ctx.Clients.Where(c => c.Id == clientId)
                            .Select(c => c.LocalId).FirstOrDefaultAsync(checkCts.Token);
                    if (roomId.HasValue && roomId.Value > 0)
                        roomGuid = await ctx.Rooms.Where(r => r.Id == roomId.Value)
                            .Select(r => r.LocalId).FirstOrDefaultAsync(checkCts.Token);
                    if (excludeAppointmentId.HasValue && excludeAppointmentId.Value > 0)
                        excludeGuid = await ctx.Appointments.Where(a => a.Id == excludeAppointmentId.Value)
                            .Select(a => a.LocalId).FirstOrDefaultAsync(checkCts.Token);
                }
                // The leading 0 is passed with GUID references; the int ids are not sent.
                var result = await _apiClient.CheckAppointmentConflictAsync(
                    0, date, startTime, endTime,
                    therapistLocalId: therapistGuid,
                    clientLocalId: clientGuid,
                    roomLocalId: roomGuid,
                    excludeLocalId: excludeGuid,
                    cancellationToken: checkCts.Token);
                // A conflict with no usable detail falls back to a fixed message, so the caller
                // always gets non-empty text.
                if (result?.HasConflict == true)
                    return string.IsNullOrWhiteSpace(result.EffectiveDetail)
                        ? "این بازه زمانی با نوبت ثبت‌شده دیگری روی سرور تداخل دارد."
                        : result.EffectiveDetail;

                // A partial check still returns null: only a reported conflict blocks, and
                // unmatched references are left to the push.
                if (result?.CheckComplete == false)
                {
                    _logger?.LogInformation(
                        "Appointment server pre-check was partial; unmatched synced references will be checked on push");
                }
            }
            catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
            {
                // The filter lets a caller-requested cancellation propagate, while a timeout from
                // the 3-second cap (caller token still live) lands here and falls through to null.
                _logger?.LogInformation(ex, "Server conflict pre-check skipped (offline/timeout)");
            }

            return null;
        }
    }
}
