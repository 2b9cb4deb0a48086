using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using ClinicManager.Api;
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Models;
using ClinicManager.Core.Sync;
using Microsoft.Extensions.Logging;

namespace ClinicManager.Services
{
    /// <summary>
    /// Client side of the validated-psychometrics operation surface
    /// (validated-psychometrics.v1.zai.md §11, §12). It is an ONLINE-FIRST read/operation
    /// boundary, never an offline-first write one: the server is the sole implementation
    /// of scoring, completion and SMS, so an offline local copy could only show a
    /// confident stale view of a personality/mental-health workflow. Every entry here
    /// therefore checks connectivity first and surfaces an honest "online required"
    /// outcome instead of a cached answer. There is no SignalR dependency because every
    /// method is an explicit request/response; mutations never rely on a long-lived
    /// answer channel.
    /// </summary>
    public class PsychTestService : IPsychTestService
    {
        private readonly IApiClient _apiClient;
        private readonly IOfflineFirstService _offlineFirst;
        private readonly IAuthService _authService;
        private readonly IClientService _clientService;
        private readonly ILogger<PsychTestService>? _logger;

        public PsychTestService(
            IApiClient apiClient,
            IOfflineFirstService offlineFirst,
            IAuthService authService,
            IClientService clientService,
            ILogger<PsychTestService>? logger = null)
        {
            _apiClient = apiClient;
            _offlineFirst = offlineFirst;
            _authService = authService;
            _clientService = clientService;
            _logger = logger;
        }

        // ---------------------------------------------------------------- reads

        /// <summary>Instances for one patient, self-described, for the medical-record timeline.</summary>
        public async Task<PsychTestFetchResult> GetForClientAsync(Client client)
        {
            var user = _authService.GetCurrentUser();
            var role = user?.Role ?? string.Empty;

            // Local clinical-scope gate, independent of any later server answer. Reading outcomes
            // for a chart the caller cannot see is therefore impossible locally as well as on the
            // server (fail-closed).
            if (!RoleAccess.CanViewMedicalRecords(role))
            {
                return PsychTestFetchResult.NotPermitted();
            }

            // Roles that can view all clients skip the relationship check entirely. Only narrower
            // roles pay for the extra therapist client-list call.
            if (!RoleAccess.CanViewAllClients(role))
            {
                // Therapists are both limited to their own charts and product-required to see
                // their own charts "along with their outcomes" (§13), so the relationship is
                // checked BEFORE the patient's scores are asked for. Binding to the caller's own
                // identity replaces a client-supplied therapist id.
                if (user?.RefId is not int therapistId)
                {
                    _logger?.LogWarning("PsychTest: therapist user without RefId — denying client {ClientId}", client.Id);
                    return PsychTestFetchResult.NotPermitted();
                }

                bool linked;
                try
                {
                    var mine = await _clientService.GetByTherapistAsync(therapistId);
                    // When both rows carry a LocalId the match is by LocalId only, so a numeric Id
                    // that differs between a draft and its synced copy cannot break the link. When
                    // either side has an empty LocalId the match falls back to Id. Two unsynced
                    // rows with equal Id values and no LocalId would then match each other.
                    linked = mine.Any(c =>
                        client.LocalId != Guid.Empty && c.LocalId != Guid.Empty
                            ? c.LocalId == client.LocalId
                            : c.Id == client.Id);
                }
                catch (Exception ex)
                {
                    _logger?.LogWarning(ex, "PsychTest: could not evaluate §13 relationship for client {ClientId}", client.Id);
                    return PsychTestFetchResult.Failed("بررسی دسترسی درمانگر به این پرونده ممکن نشد.");
                }
                if (!linked)
                {
                    return PsychTestFetchResult.NotPermitted();
                }
            }

            // The online check comes after the permission and relationship checks, so Offline is
            // reported only to callers who would otherwise be allowed.
            if (!_offlineFirst.IsOnline)
            {
                return PsychTestFetchResult.Offline();
            }

            // The server keys its read identity off Clients.Id, so a draft has nothing to read.
            var (server, resolveStatus, resolveMessage) = await ResolveServerClientAsync(client);
            if (server == null)
            {
                // Only PendingSync keeps its own result kind. Every other resolve status,
                // including a missing row or a lookup exception, becomes Failed with the
                // resolver's message.
                return resolveStatus == PsychTestOperationStatus.PendingSync
                    ? PsychTestFetchResult.PendingSync()
                    : PsychTestFetchResult.Failed(resolveMessage ?? "شناسه سرور مراجع قابل بازیابی نیست.");
            }

            int clientId = server.Id;
            List<PsychTestRecord> items;
            try
            {
                items = await _apiClient.GetPsychTestsByClientApiAsync(clientId);
            }
            catch (HttpRequestException httpEx)
            {
                _logger?.LogWarning(httpEx, "PsychTest: list failed for client {ClientId} ({Status})", clientId, httpEx.StatusCode);
                return PsychTestFetchResult.Failed(DescribeHttpFailure(httpEx));
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "PsychTest: list failed for client {ClientId}", clientId);
                return PsychTestFetchResult.Failed("خواندن آزمون‌های این مراجع از سرور ممکن نشد.");
            }

            // The completed detail is what carries the patient-visible sub-scales; the summary
            // deliberately omits them. One extra open, authorized GET per COMPLETED row only —
            // bounded by the patient's own instance count — and the row stays usable at summary
            // detail if that single call fails, so one bad detail can never drop the whole chart.
            var enriched = new List<PsychTestRecord>(items.Count);
            // The list is ordered newest first, using the completion time when present and the
            // creation time otherwise. This order is kept, so the timeline does not depend on the
            // server's order.
            foreach (var item in items.OrderByDescending(i => i.CompletedAt ?? i.CreatedAt))
            {
                if (!item.IsCompleted)
                {
                    enriched.Add(item);
                    continue;
                }

                try
                {
                    var detail = await _apiClient.GetPsychTestResultApiAsync(item.Id);
                    // A null detail is treated like a failed call: the summary row is kept, so the
                    // row count always equals the listed count.
                    enriched.Add(detail ?? item);
                }
                catch (Exception ex)
                {
                    _logger?.LogWarning(ex, "PsychTest: result detail failed for instance {InstanceId}", item.Id);
                    enriched.Add(item);
                }
            }

            return PsychTestFetchResult.Ok(enriched);
        }

        /// <summary>The assignable catalog. Online and privileged only — never an offline source.</summary>
        public async Task<PsychTestCatalogFetchResult> GetCatalogAsync()
        {
            if (!RoleAccess.CanAssignPsychTests(_authService.GetCurrentUser()?.Role ?? string.Empty))
            {
                return PsychTestCatalogFetchResult.Failed(
                    PsychTestOperationStatus.NotPermitted,
                    "شما دسترسی تخصیص آزمون روان‌سنجی را ندارید.");
            }

            if (!_offlineFirst.IsOnline)
            {
                return PsychTestCatalogFetchResult.Failed(
                    PsychTestOperationStatus.Offline,
                    "کاتالوگ آزمون‌ها فقط در حالت آنلاین در دسترس است.");
            }

            try
            {
                return PsychTestCatalogFetchResult.Ok(await _apiClient.GetPsychTestCatalogApiAsync());
            }
            catch (HttpRequestException httpEx)
            {
                _logger?.LogWarning(httpEx, "PsychTest: catalog request failed ({Status})", httpEx.StatusCode);
                return PsychTestCatalogFetchResult.Failed(PsychTestOperationStatus.Failed, DescribeHttpFailure(httpEx));
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "PsychTest: catalog request failed");
                return PsychTestCatalogFetchResult.Failed(
                    PsychTestOperationStatus.Failed, "خواندن کاتالوگ آزمون‌ها ممکن نشد.");
            }
        }

        // ----------------------------------------------------------- mutations

        /// <summary>
        /// Issues one instance for the patient. The definition id is always the single
        /// resolver's id — a caller cannot supply the server-side basis.
        /// </summary>
        public async Task<PsychTestOperationResult> AssignAsync(Client client, int definitionId, bool sendSms = true, int? therapistId = null)
        {
            if (!RoleAccess.CanAssignPsychTests(_authService.GetCurrentUser()?.Role ?? string.Empty))
            {
                return PsychTestOperationResult.Failure(PsychTestOperationStatus.NotPermitted,
                    "شما دسترسی تخصیص آزمون روان‌سنجی را ندارید.");
            }

            if (!_offlineFirst.IsOnline)
            {
                return PsychTestOperationResult.Failure(PsychTestOperationStatus.Offline,
                    "تخصیص آزمون فقط در حالت آنلاین امکان‌پذیر است.");
            }

            // Resolution can run the sync queue, so an assignment may flush unrelated pending
            // local writes before it is sent.
            var (server, resolveStatus, resolveMessage) = await ResolveServerClientAsync(client);
            if (server == null)
            {
                return PsychTestOperationResult.Failure(resolveStatus,
                    resolveMessage ?? "شناسه سرور مراجع قابل بازیابی نیست.");
            }

            try
            {
                // With no therapistId the call takes the overload that omits it, so the server
                // decides the therapist rather than receiving a default value.
                var result = therapistId.HasValue
                    ? await _apiClient.AssignPsychTestApiAsync(server.Id, definitionId, sendSms, therapistId.Value)
                    : await _apiClient.AssignPsychTestApiAsync(server.Id, definitionId, sendSms);

                // The server may persist the instance while the SMS fails (§11): that is a
                // partial success the caller must be able to tell apart from a clean one.
                var message = result.SmsSent
                    ? "آزمون ثبت شد و لینک برای مراجع پیامک شد."
                    : !sendSms
                        ? "آزمون ثبت شد و لینک برای ارسال دستی آماده است."
                        : result.SmsError ?? "آزمون ثبت شد، اما پیامک ارسال نشد. لینک برای ارسال دستی آماده است.";
                return PsychTestOperationResult.Success(result, message);
            }
            catch (HttpRequestException httpEx)
            {
                _logger?.LogWarning(httpEx, "PsychTest: assignment failed for client {ClientId}", server.Id);
                return PsychTestOperationResult.Failure(PsychTestOperationStatus.Failed,
                    DescribeHttpFailure(httpEx, "ثبت آزمون برای این مراجع ممکن نشد."));
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "PsychTest: assignment failed for client {ClientId}", server.Id);
                return PsychTestOperationResult.Failure(PsychTestOperationStatus.Failed,
                    "ثبت آزمون برای این مراجع ممکن نشد.");
            }
        }

        /// <summary>
        /// Unlike the chart read, no patient relationship is checked here. Only the
        /// assign-permission role gate and the server stand between the caller and the instance id.
        /// </summary>
        public async Task<PsychTestOperationResult> SendLinkAsync(int instanceId)
        {
            if (!RoleAccess.CanAssignPsychTests(_authService.GetCurrentUser()?.Role ?? string.Empty))
            {
                return PsychTestOperationResult.Failure(PsychTestOperationStatus.NotPermitted,
                    "شما دسترسی ارسال آزمون را ندارید.");
            }

            if (!_offlineFirst.IsOnline)
            {
                return PsychTestOperationResult.Failure(PsychTestOperationStatus.Offline,
                    "ارسال لینک فقط در حالت آنلاین امکان‌پذیر است.");
            }

            try
            {
                var result = await _apiClient.SendPsychTestLinkApiAsync(instanceId);
                // A missing SMS is still Success: the link exists, and only the message tells the
                // caller to deliver it by hand.
                var message = result.SmsSent
                    ? "لینک آزمون برای مراجع پیامک شد."
                    : result.SmsError ?? "پیامک ارسال نشد؛ لینک برای ارسال دستی آماده است.";
                return PsychTestOperationResult.Success(result, message);
            }
            catch (HttpRequestException httpEx)
            {
                _logger?.LogWarning(httpEx, "PsychTest: send failed for instance {InstanceId}", instanceId);
                return PsychTestOperationResult.Failure(PsychTestOperationStatus.Failed,
                    DescribeHttpFailure(httpEx, "ارسال لینک برای این مراجع ممکن نشد."));
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "PsychTest: send failed for instance {InstanceId}", instanceId);
                return PsychTestOperationResult.Failure(PsychTestOperationStatus.Failed,
                    "ارسال لینک آزمون ممکن نشد.");
            }
        }

        public async Task<PsychTestOperationResult> SendResultAsync(int instanceId)
        {
            // Results use a different permission from links, so a role able to assign tests may
            // still be unable to release results.
            bool can = RoleAccess.CanControlPsychTestResults(_authService.GetCurrentUser()?.Role ?? string.Empty);
            if (!can)
            {
                return PsychTestOperationResult.Failure(PsychTestOperationStatus.NotPermitted,
                    "شما دسترسی ارسال نتیجه برای مراجع را ندارید.");
            }

            if (!_offlineFirst.IsOnline)
            {
                return PsychTestOperationResult.Failure(PsychTestOperationStatus.Offline,
                    "ارسال نتیجه فقط در حالت آنلاین امکان‌پذیر است.");
            }

            try
            {
                var result = await _apiClient.SendPsychTestResultApiAsync(instanceId);
                // When the SMS fails, the result is still released on the server. The message says
                // so, so the caller does not retry the release itself.
                var message = result.SmsSent
                    ? "نتیجه برای مراجع ارسال شد — پیامک لینک نتیجه فرستاده شد."
                    : result.SmsError ?? "نتیجه آزاد شد ولی پیامک ارسال نشد؛ لینک برای ارسال دستی آماده است.";
                return PsychTestOperationResult.Success(result, message);
            }
            catch (HttpRequestException httpEx)
            {
                _logger?.LogWarning(httpEx, "PsychTest: result send failed for instance {InstanceId}", instanceId);
                return PsychTestOperationResult.Failure(PsychTestOperationStatus.Failed,
                    DescribeHttpFailure(httpEx, "ارسال نتیجه برای این مراجع ممکن نشد."));
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "PsychTest: result send failed for instance {InstanceId}", instanceId);
                return PsychTestOperationResult.Failure(PsychTestOperationStatus.Failed,
                    "ارسال نتیجه آزمون ممکن نشد.");
            }
        }

        // ----------------------------------------------------- history (9.3b)

        /// <summary>
        /// Tenant-wide operational review (§17) — online and privileged only, never an
        /// offline source: there is no local mirror of other people's charts, and a stale
        /// local cache could only ever pose as a confident answer about them.
        /// </summary>
        public async Task<PsychTestHistoryFetchResult> GetHistoryAsync(int limit = 100, string? testKey = null)
        {
            if (!RoleAccess.CanAssignPsychTests(_authService.GetCurrentUser()?.Role ?? string.Empty))
            {
                return PsychTestHistoryFetchResult.Failed(
                    PsychTestFetchStatus.NotPermitted,
                    "شما دسترسی مشاهده تاریخچه آزمون‌ها را ندارید.");
            }

            if (!_offlineFirst.IsOnline)
            {
                return PsychTestHistoryFetchResult.Failed(
                    PsychTestFetchStatus.Offline,
                    "تاریخچه آزمون‌ها آینه محلی ندارد و فقط در حالت آنلاین خوانده می‌شود.");
            }

            try
            {
                // limit and testKey are passed through unchecked. Range and filter rules are left
                // to the server.
                var page = await _apiClient.GetPsychTestHistoryApiAsync(limit, testKey);
                return PsychTestHistoryFetchResult.Ok(page.Items, page.Total);
            }
            catch (HttpRequestException httpEx)
            {
                _logger?.LogWarning(httpEx, "PsychTest: history request failed ({Status})", httpEx.StatusCode);
                return PsychTestHistoryFetchResult.Failed(PsychTestFetchStatus.Failed, DescribeHttpFailure(httpEx));
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "PsychTest: history request failed");
                return PsychTestHistoryFetchResult.Failed(PsychTestFetchStatus.Failed,
                    "خواندن تاریخچه آزمون‌ها ممکن نشد.");
            }
        }

        /// <summary>
        /// Tenant-wide operational counts for a period (§17), the same online-and-privileged
        /// boundary as <see cref="GetHistoryAsync"/>: aggregate questionnaire outcomes have no
        /// local mirror and must never appear as a confident stale view.
        /// </summary>
        public async Task<PsychTestStatisticsFetchResult> GetStatisticsAsync(string period = "month")
        {
            if (!RoleAccess.CanAssignPsychTests(_authService.GetCurrentUser()?.Role ?? string.Empty))
            {
                return PsychTestStatisticsFetchResult.Failed(
                    PsychTestFetchStatus.NotPermitted,
                    "شما دسترسی مشاهده آمار آزمون‌ها را ندارید.");
            }

            if (!_offlineFirst.IsOnline)
            {
                return PsychTestStatisticsFetchResult.Failed(
                    PsychTestFetchStatus.Offline,
                    "آمار آزمون‌ها فقط در حالت آنلاین در دسترس است.");
            }

            try
            {
                var stats = await _apiClient.GetPsychTestStatisticsApiAsync(period);
                // A null statistics body is turned into Failed, so Ok always carries a non-null
                // value.
                return stats == null
                    ? PsychTestStatisticsFetchResult.Failed(PsychTestFetchStatus.Failed, "سرور آمار خالی برگرداند.")
                    : PsychTestStatisticsFetchResult.Ok(stats);
            }
            catch (HttpRequestException httpEx)
            {
                _logger?.LogWarning(httpEx, "PsychTest: statistics request failed ({Status})", httpEx.StatusCode);
                return PsychTestStatisticsFetchResult.Failed(PsychTestFetchStatus.Failed, DescribeHttpFailure(httpEx));
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "PsychTest: statistics request failed");
                return PsychTestStatisticsFetchResult.Failed(PsychTestFetchStatus.Failed,
                    "خواندن آمار آزمون‌ها ممکن نشد.");
            }
        }

        // --------------------------------------------------------- engine (9.7)

        /// <summary>
        /// Flips the patient-visible sharing mark (§11.3). The switch is two-way, so sharing
        /// back on is as safe as sharing off; a server refusal surfaces as <c>Failed</c>.
        /// </summary>
        public async Task<PsychTestOperationResult> SetSharingAsync(int instanceId, bool share)
        {
            if (!RoleAccess.CanControlPsychTestResults(_authService.GetCurrentUser()?.Role ?? string.Empty))
            {
                return PsychTestOperationResult.Failure(PsychTestOperationStatus.NotPermitted,
                    "شما دسترسی تغییر نمایش نتیجه برای مراجع را ندارید.");
            }

            if (!_offlineFirst.IsOnline)
            {
                return PsychTestOperationResult.Failure(PsychTestOperationStatus.Offline,
                    "این عملیات فقط در حالت آنلاین امکان‌پذیر است.");
            }

            try
            {
                var result = await _apiClient.SetPsychTestSharingApiAsync(instanceId, share);
                // A null reply is treated as a refusal even though no exception was thrown.
                // Otherwise the UI would report a change the server may not have made.
                if (result == null)
                {
                    return PsychTestOperationResult.Failure(PsychTestOperationStatus.Failed, "سرور پاسخ معتبری برنگرداند.");
                }
                var message = share ? "نتیجه برای مراجع آزاد شد." : "نمایش نتیجه برای مراجع لغو شد.";
                // The success result is built directly rather than through Success(...), so it
                // carries no server payload, only the status and message.
                return new PsychTestOperationResult { Status = PsychTestOperationStatus.Success, Message = message };
            }
            catch (HttpRequestException httpEx)
            {
                _logger?.LogWarning(httpEx, "PsychTest: sharing failed for instance {InstanceId}", instanceId);
                return PsychTestOperationResult.Failure(PsychTestOperationStatus.Failed,
                    DescribeHttpFailure(httpEx));
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "PsychTest: sharing failed for instance {InstanceId}", instanceId);
                return PsychTestOperationResult.Failure(PsychTestOperationStatus.Failed,
                    "تغییر وضعیت نمایش نتیجه ممکن نشد.");
            }
        }


        /// <summary>
        /// Core/UI may easily hold a draft <c>LocalId</c> (or an already-synced but not yet
        /// re-hydrated numeric id). The server owns a separate identity namespace keyed by
        /// <see cref="Client.Id"/>, so no local medical-record caller may pass a draft through.
        /// </summary>
        private async Task<(Client? Server, PsychTestOperationStatus Status, string? Message)>
            ResolveServerClientAsync(Client original)
        {
            try
            {
                var current = original;
                // A non-empty LocalId is the authoritative key. The passed-in object is replaced
                // by the stored row, so a stale Id or SyncStatus held by the UI is never trusted.
                // With an empty LocalId the caller's object is used as given.
                if (current.LocalId != Guid.Empty)
                {
                    current = await _clientService.GetByLocalIdAsync(current.LocalId);
                    if (current == null)
                    {
                        return (null, PsychTestOperationStatus.Failed,
                            "رکورد محلی مراجع با شناسه‌ی پایدارش پیدا نشد؛ پرونده را ببندید و دوباره باز کنید.");
                    }
                }

                // A still-unsynced row's Id may be a draft column, so a queue pass may be needed
                // to fold the reply into the stable row — then re-resolve once.
                if (current.SyncStatus != SyncStatus.Synced)
                {
                    // Running the queue may complete the pending insert and write the server Id
                    // onto the stored row. The row is then read again, once only, by the original
                    // LocalId. Without a LocalId there is nothing to re-read, and the same
                    // unsynced object reaches the check below and is reported as PendingSync.
                    await _offlineFirst.ProcessQueueAsync();
                    if (original.LocalId != Guid.Empty)
                    {
                        current = await _clientService.GetByLocalIdAsync(original.LocalId);
                    }
                }

                if (current == null)
                {
                    return (null, PsychTestOperationStatus.Failed,
                        "رکورد مراجع پس از همگام‌سازی پیدا نشد؛ پرونده را ببندید و دوباره باز کنید.");
                }

                // Both conditions are required. A row marked Synced can still hold an Id of zero
                // or less, and such an Id would address no server client. Only this branch yields
                // PendingSync, which the read path maps to its own result rather than to Failed.
                if (current.SyncStatus != SyncStatus.Synced || current.Id <= 0)
                {
                    return (null, PsychTestOperationStatus.PendingSync,
                        "ثبت این مراجع هنوز با سرور همگام نشده است؛ خطای همگام‌سازی را رفع و دوباره تلاش کنید.");
                }

                return (current, PsychTestOperationStatus.Success, null);
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "PsychTest: stable client identity resolution failed ({LocalId})", original.LocalId);
                return (null, PsychTestOperationStatus.Failed, "بررسی شناسه همگام‌شده مراجع ممکن نشد.");
            }
        }

        /// <summary>
        /// Best-effort, honest reading of a transport failure. The API client throws
        /// the body's own message (for example 403 "شما دسترسی به این بیمار را ندارید" or 404
        /// "بیمار یافت نشد"); a transport error with no body carries an English .NET string
        /// the UI must never show, so the status code falls back to a Persian sentence.
        /// </summary>
        private static string DescribeHttpFailure(HttpRequestException ex, string? defaultMessage = null)
        {
            // A message containing any Arabic-script character is treated as the server's own body
            // text and shown as is. Anything else, including an empty or English transport
            // message, falls through to the status-code mapping. A 403 with a Persian body
            // therefore keeps the server's wording rather than the generic Forbidden sentence.
            if (!string.IsNullOrWhiteSpace(ex.Message) && Regex.IsMatch(ex.Message, @"[\u0600-\u06FF]"))
            {
                return ex.Message;
            }

            // Only Forbidden, NotFound and Unauthorized get their own sentence. Every other
            // status, and a null StatusCode when no response arrived, uses the caller's default.
            // Callers that pass no default get the list-read sentence, so history, statistics,
            // catalog and sharing failures reuse that text.
            return ex.StatusCode switch
            {
                HttpStatusCode.Forbidden => "سرور دسترسی شما به این عملیات آزمون را رد کرد.",
                HttpStatusCode.NotFound => "این مراجع از دید سرور در دسترس شما نیست.",
                HttpStatusCode.Unauthorized => "نشست شما منقضی شده است؛ دوباره وارد شوید.",
                _ => defaultMessage ?? "خواندن آزمون‌های این مراجع از سرور ممکن نشد."
            };
        }
    }
}
