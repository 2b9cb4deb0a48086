/*
 * Declares the contract the application uses to reach its server for clinic records, finance,
 * messaging, licensing, sync and file transfer, with each call returning a task of a model from
 * the core library. Callers observe the client through three events plus the Metrics and
 * ResilienceStatus properties, and release it through IDisposable. Most members are abstract. A
 * few carry default bodies that return null, an empty list or nothing, so an implementer compiles
 * without them. The long conflict-check overload forwards to the short one. Callers must treat
 * those defaults as real results.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Encodings.Web;
using System.Text.Json.Serialization;
using ClinicManager.Api.Resilience;
using ClinicManager.Core.Enums;
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Models;
using ClinicManager.Core.Sync;
namespace ClinicManager.Api
{
    /// <summary>
    /// Interface for API client to enable dependency injection and testing
    /// </summary>
    public interface IApiClient : IDisposable
    {
        // Events
        event EventHandler? OnSessionExpired;
        /// <summary>
        /// Carries RetryEventArgs from the resilience namespace, so subscribers can react to
        /// retried calls without wrapping every request themselves.
        /// </summary>
        event EventHandler<RetryEventArgs>? OnRetry;
        /// <summary>
        /// Raised with CircuitBreakerEventArgs. ResilienceStatus gives the same picture on demand
        /// for code that did not subscribe in time.
        /// </summary>
        event EventHandler<CircuitBreakerEventArgs>? OnCircuitStateChanged;

        // Observability
        ApiMetrics Metrics { get; }
        /// <summary>
        /// A read-only property with no setter, so callers can inspect resilience state but cannot
        /// change it through this contract.
        /// </summary>
        ResilienceStatus ResilienceStatus { get; }

        // Authentication
        Task<LoginResponse> LoginAsync(string mobile, string password, int? clinicId = null);
        /// <summary>
        /// Returns the same LoginResponse type as LoginAsync, so one code path can handle a fresh
        /// login and a token refresh.
        /// </summary>
        Task<LoginResponse> RefreshTokenAsync(string refreshToken);
        Task<User> GetCurrentUserAsync();
        Task<bool> PingAsync();
        /// <summary>
        /// Takes a username, while LoginAsync takes a mobile number; the two calls identify the
        /// user by different fields.
        /// </summary>
        Task<SetupAdminResponse> SetupInitialAdminAsync(string username, string password);
        Task<bool> HasAdminUserAsync();

        // Clients
        Task<List<Client>> GetClientsAsync(int skip = 0, int limit = 100);
        /// <summary>
        /// Its limit defaults to 50, half the 100 used by GetClientsAsync, so a search returns a
        /// shorter list unless the caller asks for more.
        /// </summary>
        Task<List<Client>> SearchClientsAsync(string query, int limit = 50);
        /// <summary>
        /// The nullable result lets an implementer report a missing client as null instead of
        /// throwing; callers must check for it.
        /// </summary>
        Task<Client?> GetClientAsync(int id);
        /// <summary>
        /// Looks a client up by a string file number rather than the int id, and uses the same
        /// nullable result as GetClientAsync.
        /// </summary>
        Task<Client?> GetClientByFileNumberAsync(string fileNumber);
        Task<Client> CreateClientAsync(Client client);
        Task<Client> UpdateClientAsync(Client client);
        Task<bool> DeleteClientAsync(int id);
        Task<List<Client>> GetClientsByTherapistAsync(int therapistId);
        /// <summary>
        /// Returns only a count, so callers can size a paged view before fetching rows with
        /// GetClientsAsync. For example, with a count of 250 and a limit of 100, the third page is
        /// skip 200.
        /// </summary>
        Task<int> GetClientsCountAsync();
        Task<ClientStats> GetClientStatsAsync(int clientId);
        Task<List<Client>> GetMyClientsAsync();
        /// <summary>
        /// Activation and deactivation are separate calls that each return a bool, whereas rooms,
        /// therapists, staff and packages use one call with an isActive flag.
        /// </summary>
        Task<bool> ActivateClientAsync(int id);
        Task<bool> DeactivateClientAsync(int id);
        Task<Client?> GetClientByPhoneAsync(string phone);

        // Appointments
        Task<List<Appointment>> SearchAppointmentsAsync(string query, int limit = 50);
        /// <summary>
        /// Takes a single DateTime. Its time of day is part of the argument, so callers wanting a
        /// whole day pass what the implementer expects.
        /// </summary>
        Task<List<Appointment>> GetAppointmentsByDateAsync(DateTime date);
        Task<List<Appointment>> GetAppointmentsByDateRangeAsync(DateTime startDate, DateTime endDate);
        Task<Appointment?> GetAppointmentAsync(int id);
        Task<Appointment> CreateAppointmentAsync(Appointment appointment);
        Task<Appointment> UpdateAppointmentAsync(Appointment appointment);
        /// <summary>
        /// Requires a reason string, as MarkAppointmentNoShowAsync does; neither parameter has a
        /// default.
        /// </summary>
        Task<bool> CancelAppointmentAsync(int id, string reason);
        Task<bool> MarkAppointmentNoShowAsync(int id, string reason);
        /// <summary>
        /// Returns TimeSlot models for one therapist on one date, which callers can compare against
        /// CheckAppointmentConflictAsync before booking.
        /// </summary>
        Task<List<TimeSlot>> GetAvailableSlotsAsync(int therapistId, DateTime date);
        Task<List<Appointment>> GetAppointmentsByClientAsync(int clientId);
        Task<List<Appointment>> GetAppointmentsByTherapistAsync(int therapistId, DateTime? date = null);
        /// <summary>
        /// Both parameters are optional. A null therapistId leaves the therapist unset and limit
        /// defaults to 20.
        /// </summary>
        Task<List<Appointment>> GetUpcomingAppointmentsAsync(int? therapistId = null, int limit = 20);
        Task<List<Appointment>> GetMyAppointmentsAsync(DateTime? startDate = null, DateTime? endDate = null);
        Task<List<Appointment>> GetMyTodayAppointmentsAsync();
        /// <summary>
        /// The date bounds default to null, so callers may omit either or both.
        /// </summary>
        Task<int> GetAppointmentsCountAsync(DateTime? startDate = null, DateTime? endDate = null);
        /// <summary>
        /// This is the five-parameter conflict check. A call with exactly these five arguments
        /// binds here rather than to the extended overload below, because overload resolution
        /// prefers the candidate that needs no default values filled in.
        /// </summary>
        Task<ConflictCheckResult> CheckAppointmentConflictAsync(int therapistId, DateTime date, TimeSpan startTime, TimeSpan endTime, int? excludeId = null);
        Task<bool> ConfirmAppointmentAsync(int id);

        // Sessions
        Task<List<Session>> SearchSessionsAsync(string query, int limit = 50);
        Task<List<Session>> GetSessionsByClientAsync(int clientId);
        Task<List<Session>> GetSessionsByDateRangeAsync(DateTime startDate, DateTime endDate);
        Task<Session?> GetSessionAsync(int id);
        Task<Session> CreateSessionAsync(Session session);
        Task<Session> UpdateSessionAsync(Session session);
        Task<bool> DeleteSessionAsync(int id);
        Task<List<Session>> GetSessionsByTherapistAsync(int therapistId, DateTime? date = null);
        Task<List<Session>> GetTodaySessionsAsync(int? therapistId = null);
        Task<List<Session>> GetMySessionsAsync(DateTime? startDate = null, DateTime? endDate = null);
        /// <summary>
        /// Takes three optional filters, so a bare call passes null for the client and both dates.
        /// </summary>
        Task<int> GetSessionsCountAsync(int? clientId = null, DateTime? startDate = null, DateTime? endDate = null);
        Task<Session?> GetSessionByAppointmentAsync(int appointmentId);
        /// <summary>
        /// Takes only the client id. The number is computed by the callee, not derived from
        /// sessions the caller already holds.
        /// </summary>
        Task<int> GetNextSessionNumberAsync(int clientId);

        // Payments
        Task<List<Payment>> GetPaymentsByClientAsync(int clientId);
        Task<List<Payment>> GetPaymentsByDateRangeAsync(DateTime startDate, DateTime endDate);
        Task<Payment?> GetPaymentAsync(int id);
        Task<Payment> CreatePaymentAsync(Payment payment);
        Task<Payment> UpdatePaymentAsync(Payment payment);
        /// <summary>
        /// Returns a plain Task with no result, unlike the bool-returning calls around it, so
        /// success is not reported as a value.
        /// </summary>
        Task RelinkPaymentAsync(Payment payment, int sessionId);
        Task<bool> DeletePaymentAsync(int id);
        /// <summary>
        /// Returns decimal, matching money values elsewhere in payments. Workshop expense calls use
        /// int amounts instead.
        /// </summary>
        Task<decimal> GetClientDebtAsync(int clientId);
        Task<List<Payment>> GetPendingPaymentsAsync();
        Task<bool> ConfirmPaymentAsync(int id);
        /// <summary>
        /// RejectPaymentAsync requires a reason, while ConfirmPaymentAsync takes only the id.
        /// </summary>
        Task<bool> RejectPaymentAsync(int id, string reason);

        // Rooms
        Task<List<Room>> GetRoomsAsync();
        Task<List<Room>> GetActiveRoomsAsync();
        Task<Room?> GetRoomAsync(int id);
        Task<Room> CreateRoomAsync(Room room);
        Task<Room> UpdateRoomAsync(Room room);
        Task<bool> DeleteRoomAsync(int id);
        /// <summary>
        /// Works on a date plus separate start and end TimeSpan values, the same shape used by the
        /// appointment conflict check.
        /// </summary>
        Task<List<Room>> GetAvailableRoomsAsync(DateTime date, TimeSpan startTime, TimeSpan endTime);
        /// <summary>
        /// Uses the same date and time-span shape as GetAvailableRoomsAsync but for one room,
        /// returning a bool.
        /// </summary>
        Task<bool> IsRoomAvailableAsync(int roomId, DateTime date, TimeSpan startTime, TimeSpan endTime);
        Task<List<RoomScheduleSlot>> GetRoomScheduleAsync(int roomId, DateTime date);
        /// <summary>
        /// Sets either state through one flag, unlike clients, which have separate activate and
        /// deactivate calls.
        /// </summary>
        Task<bool> SetRoomActiveAsync(int id, bool isActive);

        // Therapists
        Task<List<Therapist>> GetTherapistsAsync();
        Task<List<Therapist>> GetActiveTherapistsAsync();
        /// <summary>
        /// Named GetTherapistByIdAsync, unlike GetClientAsync and GetRoomAsync, but it also returns
        /// a nullable model.
        /// </summary>
        Task<Therapist?> GetTherapistByIdAsync(int id);
        Task<List<Therapist>> SearchTherapistsAsync(string query);
        Task<Therapist> CreateTherapistAsync(Therapist therapist);
        Task<Therapist> UpdateTherapistAsync(Therapist therapist);
        Task<bool> DeleteTherapistAsync(int id);
        Task<bool> SetTherapistActiveAsync(int id, bool isActive);
        /// <summary>
        /// Requires an explicit from and to range; there is no default period.
        /// </summary>
        Task<TherapistStats> GetTherapistStatsAsync(int therapistId, DateTime from, DateTime to);

        // SMS
        Task<SmsResult> SendSmsAsync(string phoneNumber, string message);
        Task<SmsStatus> GetSmsStatusAsync(string messageId);
        Task<List<SmsHistory>> GetSmsHistoryAsync(DateTime? startDate = null, DateTime? endDate = null);
        Task<SmsClinicCredit> GetSmsClinicCreditAsync();
        /// <summary>
        /// Takes the top-up amount as a long and returns a string, which the caller receives as-is.
        /// </summary>
        Task<string> CreateSmsTopupAsync(long amountToman);
        /// <summary>
        /// Sends one message to a list of phones and returns a single summary rather than one
        /// result per number.
        /// </summary>
        Task<SmsSendSummary> SendBulkSmsAsync(List<string> phones, string message);
        /// <summary>
        /// Paging parameters have no defaults here, unlike GetClientsAsync, so every caller must
        /// choose skip and limit. A null status leaves the status filter unset.
        /// </summary>
        Task<List<SmsHistory>> GetSmsLogsPagedAsync(int skip, int limit, string? status = null);
        /// <summary>
        /// days defaults to 30, so a bare call covers a 30-day window.
        /// </summary>
        Task<SmsStatsSummary> GetSmsStatsAsync(int days = 30);
        Task<List<SmsTemplate>> GetSmsTemplatesAsync();
        /// <summary>
        /// clinicName is optional; the other three template senders below take only required
        /// strings.
        /// </summary>
        Task<SmsResult> SendRenmerenWelcomeAsync(string mobile, string name, string? clinicName = null);
        Task<SmsResult> SendRenmerenBirthdayAsync(string mobile, string name);
        Task<SmsResult> SendRenmerenReminderAsync(string mobile, string name, string date, string time, string therapist);
        Task<SmsResult> SendRenmerenSurveyAsync(string mobile, string name, string surveyLink);
        /// <summary>
        /// One of the few members that accepts a CancellationToken, so a feedback submission can be
        /// abandoned by the caller.
        /// </summary>
        Task<bool> SubmitFeedbackAsync(FeedbackReport report, CancellationToken cancellationToken = default);

        // Workshop Finance
        Task<ClinicManager.Core.Models.WorkshopFinanceSummary> GetWorkshopFinanceAsync(int workshopId);
        Task<List<ClinicManager.Core.Models.WorkshopExpenseItem>> GetWorkshopExpensesAsync(int workshopId);
        /// <summary>
        /// spentOn and notes are nullable, while title and amount are required; amount is an int.
        /// </summary>
        Task<ClinicManager.Core.Models.WorkshopExpenseItem> CreateWorkshopExpenseAsync(int workshopId, string title, int amount, DateTime? spentOn, string? notes);
        Task<bool> DeleteWorkshopExpenseAsync(int workshopId, int expenseId);
        /// <summary>
        /// Returns the refreshed WorkshopFinanceSummary, so callers can redraw totals without a
        /// second GetWorkshopFinanceAsync call.
        /// </summary>
        Task<ClinicManager.Core.Models.WorkshopFinanceSummary> UpdateWorkshopCostsAsync(int workshopId, int instructorCost, int otherCosts);

        // Sync
        Task<SyncResponse> SyncAsync(SyncRequest request);
        /// <summary>
        /// The delta variant uses its own request and response types, so full and incremental sync
        /// results are not interchangeable.
        /// </summary>
        Task<DeltaSyncResponse> DeltaSyncAsync(DeltaSyncRequest request);
        /// <summary>
        /// resolved is a nullable bool, giving three choices: true, false, or null to leave the
        /// filter unset.
        /// </summary>
        Task<List<SyncConflictInfo>> GetSyncConflictsAsync(int clinicId, bool? resolved = null);
        Task<ConflictResolutionResponse> ResolveConflictAsync(int conflictId, ConflictResolutionRequest request);
        /// <summary>
        /// Takes the same (EntityType, LocalId) tuple collection as GetHeldStatusAsync, so one set
        /// of local identifiers can be checked against both.
        /// </summary>
        Task<List<EntityChange>> GetSettledConflictsAsync(IReadOnlyCollection<(string EntityType, Guid LocalId)> items);

        // License
        Task<LicenseActivationResult> ActivateLicenseAsync(string licenseKey, string hardwareId);
        Task<LicenseValidationResult> ValidateLicenseAsync(string licenseKey, string hardwareId);
        Task<bool> DeactivateLicenseAsync(string licenseKey, string hardwareId);
        /// <summary>
        /// clinicName and signup default to null, so a trial can be registered with only a hardware
        /// id.
        /// </summary>
        Task<TrialRegistrationResult> RegisterTrialAsync(string hardwareId, string? clinicName = null, TrialSignupRequest? signup = null);
        /// <summary>
        /// Unlike the other license calls, this member has a body: by default it completes at once
        /// with null, so callers must handle a missing license file unless an implementer overrides
        /// it.
        /// </summary>
        Task<string?> GetLicenseFileAsync(string licenseKey)
            => Task.FromResult<string?>(null);

        // Staff
        Task<List<Staff>> GetStaffAsync(int? clinicId = null, string? role = null, bool? isActive = null);
        Task<List<Staff>> GetActiveStaffAsync(int clinicId);
        Task<Staff?> GetStaffByIdAsync(int id);
        Task<List<Staff>> SearchStaffAsync(string query);
        Task<Staff> CreateStaffAsync(Staff staff);
        Task<Staff> UpdateStaffAsync(Staff staff);
        Task<bool> DeleteStaffAsync(int id);
        Task<bool> SetStaffActiveAsync(int id, bool isActive);
        /// <summary>
        /// Looks staff up by a national id string and may return null, like the other single-record
        /// lookups.
        /// </summary>
        Task<Staff?> GetStaffByNationalIdAsync(string nationalId);
        Task<StaffStats> GetStaffStatsAsync(int clinicId);

        // Staff Attendance
        Task<List<StaffAttendance>> GetStaffAttendanceAsync(int staffId, DateTime? fromDate = null, DateTime? toDate = null);
        /// <summary>
        /// Returns at most one attendance record, or null when the callee has none for today.
        /// </summary>
        Task<StaffAttendance?> GetStaffAttendanceTodayAsync(int staffId);
        Task<StaffAttendance> CreateStaffAttendanceAsync(StaffAttendance attendance);
        Task<StaffAttendance> UpdateStaffAttendanceAsync(StaffAttendance attendance);
        Task<bool> DeleteStaffAttendanceAsync(int id);
        /// <summary>
        /// Takes year and month as separate ints, for example 2024 and 3, instead of a date range.
        /// </summary>
        Task<StaffAttendanceStats> GetStaffAttendanceStatsAsync(int staffId, int year, int month);

        // Staff Leave
        Task<List<StaffLeave>> GetStaffLeavesAsync(int staffId, string? status = null);
        Task<List<StaffLeave>> GetPendingLeavesAsync(int clinicId);
        Task<StaffLeave> CreateStaffLeaveAsync(StaffLeave leave);
        Task<StaffLeave> UpdateStaffLeaveAsync(StaffLeave leave);
        /// <summary>
        /// approvedById is required here and in RejectLeaveAsync. Only the rejection note is
        /// optional.
        /// </summary>
        Task<bool> ApproveLeaveAsync(int leaveId, int approvedById);
        Task<bool> RejectLeaveAsync(int leaveId, int approvedById, string? note = null);

        // Staff Salary
        Task<List<StaffSalary>> GetStaffSalariesAsync(int staffId, int? year = null);
        /// <summary>
        /// Addresses a salary by staff, year and month rather than by salary id, and may return
        /// null.
        /// </summary>
        Task<StaffSalary?> GetStaffSalaryAsync(int staffId, int year, int month);
        Task<StaffSalary> CreateStaffSalaryAsync(StaffSalary salary);
        Task<StaffSalary> UpdateStaffSalaryAsync(StaffSalary salary);
        /// <summary>
        /// Payment method and reference number are optional strings, so a salary can be marked paid
        /// with only its id.
        /// </summary>
        Task<bool> PaySalaryAsync(int salaryId, string? paymentMethod = null, string? referenceNumber = null);

        // Staff Document
        Task<List<StaffDocument>> GetStaffDocumentsAsync(int staffId, string? fileType = null);
        Task<StaffDocument> CreateStaffDocumentAsync(StaffDocument document);
        Task<bool> DeleteStaffDocumentAsync(int id);

        // Users
        Task<List<User>> GetUsersAsync(int? clinicId = null, string? role = null, bool? isActive = null);
        Task<User?> GetUserByIdAsync(int id);
        Task<User?> GetUserByUsernameAsync(string username);
        /// <summary>
        /// The password travels as a separate argument rather than as part of the User model.
        /// </summary>
        Task<User> CreateUserAsync(User user, string password);
        Task<User> UpdateUserAsync(User user);
        Task<bool> DeleteUserAsync(int id);
        Task<bool> ActivateUserAsync(int id);
        Task<bool> DeactivateUserAsync(int id);
        /// <summary>
        /// Sets a password for another user by id. ChangeOwnPasswordAsync instead requires the
        /// current password of the signed-in account.
        /// </summary>
        Task<bool> ResetUserPasswordAsync(int id, string newPassword);
        Task<bool> ChangeOwnPasswordAsync(string currentPassword, string newPassword);

        // Session Packages
        Task<List<SessionPackage>> GetSessionPackagesAsync(int? clientId = null, string? status = null);
        Task<SessionPackage?> GetSessionPackageAsync(int id);
        Task<SessionPackage> CreateSessionPackageAsync(SessionPackage package);
        Task<SessionPackage> UpdateSessionPackageAsync(SessionPackage package);
        Task<bool> DeleteSessionPackageAsync(int id);
        Task<bool> UseSessionFromPackageAsync(int packageId, int sessionId);
        /// <summary>
        /// The amount is a decimal passed alongside the payment id, so the portion applied to the
        /// package can differ from the payment itself.
        /// </summary>
        Task<bool> AddPaymentToPackageAsync(int packageId, int paymentId, decimal amount);
        Task<SessionPackageStats> GetSessionPackageStatsAsync(int clinicId);

        // Cloud Backup
        Task<BackupRecord?> CreateCloudBackupAsync();
        /// <summary>
        /// Paged by page and pageSize, defaulting to 1 and 20. The result is nullable, as are the
        /// other backup calls that return models.
        /// </summary>
        Task<BackupListResponse?> GetCloudBackupsAsync(int page = 1, int pageSize = 20);
        /// <summary>
        /// Returns the backup as a byte array, or null, so the caller decides where to store it.
        /// </summary>
        Task<byte[]?> DownloadBackupAsync(int id);
        Task<CloudRestoreResult?> RestoreBackupAsync(int id);
        Task<bool> DeleteBackupAsync(int id);

        // Payment Gateway
        Task<PaymentRequestResult?> RequestPaymentAsync(long amount, string redirectUrl, int? clientId = null, string? clientName = null, string? description = null);
        /// <summary>
        /// Uses the same page and pageSize defaults as GetCloudBackupsAsync, with an optional
        /// status filter.
        /// </summary>
        Task<GatewayTransactionListResponse?> GetGatewayTransactionsAsync(string? status = null, int page = 1, int pageSize = 20);
        Task<GatewayTransaction?> GetGatewayTransactionAsync(int id);

        // Psychological Tests (Renmeren)
        Task<List<PsychTestRecord>> GetPsychTestsByClientApiAsync(int clientId);
        Task<PsychTestRecord?> GetPsychTestResultApiAsync(int instanceId);

        // Psychological Test depth — inbox / report / battery picker
        Task<PsychReportBrief> GetPsychReportBriefAsync(int instanceId);
        Task<List<PsychReportQueueItem>> GetPsychReportQueueAsync();
        /// <summary>
        /// Returns raw bytes; unlike the letter attachment download, nothing is written to disk by
        /// this call's contract.
        /// </summary>
        Task<byte[]> DownloadPsychReportAttachmentAsync(int attachmentId);

        Task<List<PsychTestCatalogItem>> GetPsychTestCatalogApiAsync();
        /// <summary>
        /// limit defaults to 100. A null testKey leaves the test filter unset.
        /// </summary>
        Task<PsychTestHistoryPage> GetPsychTestHistoryApiAsync(int limit = 100, string? testKey = null);
        /// <summary>
        /// period is a string that defaults to "month".
        /// </summary>
        Task<PsychTestStatistics> GetPsychTestStatisticsApiAsync(string period = "month");
        /// <summary>
        /// A three-argument call binds to this overload. The next overload adds a therapistId that
        /// is nullable but has no default, so callers must pass it explicitly to reach it.
        /// </summary>
        Task<PsychTestSendResult> AssignPsychTestApiAsync(int clientId, int definitionId, bool sendSms);
        Task<PsychTestSendResult> AssignPsychTestApiAsync(int clientId, int definitionId, bool sendSms, int? therapistId);
        Task<PsychTestSendResult> SendPsychTestLinkApiAsync(int instanceId);
        Task<PsychTestSendResult> SendPsychTestResultApiAsync(int instanceId);
        /// <summary>
        /// Returns the updated PsychTestRecord, so the caller gets the new sharing state back.
        /// </summary>
        Task<PsychTestRecord> SetPsychTestSharingApiAsync(int instanceId, bool share);

        // Psychological Test intake step (Renmeren intake forms)
        Task<List<IntakeFormRecord>> GetIntakeFormsByClientApiAsync(int clientId);
        Task<IntakeSendResult> CreateIntakeFormApiAsync(int clientId);
        Task<IntakeSendResult> ResendIntakeFormApiAsync(int intakeFormId);
        /// <summary>
        /// Unlike create and resend, which return IntakeSendResult, revoking returns the intake
        /// record itself.
        /// </summary>
        Task<IntakeFormRecord> RevokeIntakeFormApiAsync(int intakeFormId);

        // Workshops
        Task<List<Workshop>> GetWorkshopsApiAsync(string? status = null);
        Task<Workshop?> GetWorkshopApiAsync(int id);
        Task<Workshop> CreateWorkshopApiAsync(Workshop workshop);
        Task<Workshop> UpdateWorkshopApiAsync(Workshop workshop);
        Task<bool> DeleteWorkshopApiAsync(int id);
        /// <summary>
        /// Takes the workshop id separately from the participant model and returns the registered
        /// participant.
        /// </summary>
        Task<WorkshopParticipant> RegisterParticipantApiAsync(int workshopId, WorkshopParticipant participant);
        Task<bool> RemoveParticipantApiAsync(int workshopId, int participantId);

        // Letters
        Task<List<Letter>> GetLettersApiAsync(int? clientId = null, string? status = null);
        Task<Letter?> GetLetterApiAsync(int id);
        Task<Letter> CreateLetterApiAsync(Letter letter);
        Task<Letter> UpdateLetterApiAsync(Letter letter);
        Task<bool> DeleteLetterApiAsync(int id);
        Task<bool> ArchiveLetterApiAsync(int id);
        /// <summary>
        /// The letter type is passed as a string and the number comes back as a string.
        /// </summary>
        Task<string> GetNextLetterNumberAsync(string letterType);

        // Internal Letters — اباغ‌نامه (in-app staff mail)
        Task<List<InternalLetterStaffItem>> GetInternalLetterStaffAsync();
        Task<List<InternalLetter>> GetInternalLetterInboxAsync();
        Task<List<InternalLetter>> GetSentInternalLettersAsync();
        Task<InternalLetter?> GetInternalLetterAsync(int id);
        /// <summary>
        /// Takes a dedicated request type rather than an InternalLetter, so the sent model differs
        /// from the one returned.
        /// </summary>
        Task<InternalLetter> SendInternalLetterAsync(InternalLetterCreateRequest request);

        // Notifications
        Task<List<ClinicNotification>> GetNotificationsAsync();
        /// <summary>
        /// Returns a plain Task with no result.
        /// </summary>
        Task MarkNotificationReadAsync(int id);

        // Low-level HTTP
        HttpClient GetHttpClient();

        // Self-Evaluation
        Task<List<EvaluationCriterion>> GetEvaluationCriteriaAsync();
        /// <summary>
        /// Keyed by therapist id, while GetEvaluationLockStatusForUserAsync is keyed by user id;
        /// both return the same type.
        /// </summary>
        Task<EvaluationLockStatus> GetEvaluationLockStatusAsync(int therapistId);
        Task<List<EvaluationColleague>> GetEvaluationColleaguesAsync();
        Task<EvaluationLockStatus> GetEvaluationLockStatusForUserAsync(int userId);
        Task<SelfEvaluationSummary> GetMyEvaluationSummaryAsync();
        Task<SelfEvaluationDetail> GetMyEvaluationDetailAsync();
        Task<List<TherapistEvaluation>> GetTherapistEvaluationsAsync(int therapistId);

        // Letter workflow + signature + evaluation report
        Task<LetterWorkflow> GetLetterWorkflowAsync(int letterId);
        /// <summary>
        /// Every workflow action in this group returns the full LetterWorkflow, so a caller can
        /// replace its copy with the result after each step.
        /// </summary>
        Task<LetterWorkflow> ForwardLetterAsync(int letterId, LetterForwardRequest request);
        Task<LetterWorkflow> SignLetterAsync(int letterId);
        Task<LetterWorkflow> AddLetterNoteAsync(int letterId, string text, bool printed);
        Task<LetterWorkflow> MarkLetterPrintedAsync(int letterId);

        Task<UserSignatureState> GetMySignatureAsync();
        /// <summary>
        /// The signature travels as one data-URL string. Set and delete both return the resulting
        /// UserSignatureState.
        /// </summary>
        Task<UserSignatureState> SetMySignatureAsync(string signatureDataUrl);
        Task<UserSignatureState> DeleteMySignatureAsync();
        Task<TherapistEvaluation> CreateTherapistEvaluationAsync(TherapistEvaluationCreateRequest request);
        /// <summary>
        /// Covers the last N months, 12 by default. The overload below takes an explicit from and
        /// to range instead.
        /// </summary>
        Task<EvaluationReport> GetEvaluationReportAsync(int months = 12);
        Task<EvaluationReport> GetEvaluationReportAsync(DateTime from, DateTime to);

        // Survey therapist comparison
        Task<SurveyComparisonReport> GetSurveyTherapistComparisonAsync(
            int periods = 12,
            string interval = "monthly",
            int? surveyId = null);

        // Therapist-scoped inbound surveys (receive-only)
        Task<List<TherapistSurveyResponse>> GetTherapistSurveyResponsesAsync(int therapistId);

        // Inbound Surveys admin
        Task<List<SurveyAdminItem>> GetSurveysAsync();
        Task<SurveyAdminDetail> GetSurveyAsync(int surveyId);
        /// <summary>
        /// Creates a survey from a title alone. Other details go through UpdateSurveyAsync
        /// afterwards.
        /// </summary>
        Task<SurveyAdminDetail> CreateSurveyAsync(string titleFa);
        Task<SurveyAdminDetail> UpdateSurveyAsync(int surveyId, SurveyAdminUpdate update);
        Task DeleteSurveyAsync(int surveyId);
        Task<SurveyAdminQuestion> AddSurveyQuestionAsync(int surveyId, SurveyAdminQuestionCreate question);
        Task DeleteSurveyQuestionAsync(int surveyId, int questionId);
        Task<List<SurveyAdminResponse>> GetSurveyResponsesAsync(int surveyId);
        /// <summary>
        /// therapistId is nullable but has no default, so callers must pass null explicitly when no
        /// therapist applies.
        /// </summary>
        Task<SurveyAdminResponse> ScheduleSurveyResponseAsync(int surveyId, int clientId, int? therapistId);

        // ── Clinical images ──
        Task<List<ClinicalImageItem>> GetClinicalImagesAsync(int clientId, int? sessionId = null);
        /// <summary>
        /// Uses therapistId for the route, and each upload, download and delete below pairs it with
        /// a document id.
        /// </summary>
        Task<List<ProfessionalDocumentDto>> GetProfessionalDocumentsAsync(int therapistId);
        /// <summary>
        /// Takes a local file path rather than bytes, so the caller supplies a file on disk.
        /// </summary>
        Task<ProfessionalDocumentDto> UploadProfessionalDocumentAsync(
            int therapistId, string filePath, string fileType);
        Task<byte[]> DownloadProfessionalDocumentAsync(int therapistId, int documentId);
        Task DeleteProfessionalDocumentAsync(int therapistId, int documentId);
        /// <summary>
        /// The month is passed as a string, like the financial-month calls below.
        /// </summary>
        Task<TherapistMonthlyReportDto> GetTherapistMonthlyReportAsync(string month);

        /// <summary>
        /// گزارش جامع سهم به تفکیک درمانگر؛ با فیلتر بازه/درمانگر/نوع قرارداد.
        /// </summary>
        Task<ShareReportDto> GetShareReportAsync(
            string? month, DateTime? fromDate, DateTime? toDate,
            Guid? therapistLocalId, string? contractType, int itemOffset, int? itemLimit);

        Task<FinancialMonthDto> GetFinancialMonthAsync(string month);
        /// <summary>
        /// The note is nullable, so a month can be closed without one.
        /// </summary>
        Task<FinancialMonthDto> CloseFinancialMonthAsync(string month, string? note);
        Task<TherapistOwedMonthsDto> GetTherapistOwedMonthsAsync(int therapistId);

        // ── قوانین تعرفه ──
        Task<TestPriceListDto> GetTestPricesAsync();
        /// <summary>
        /// The payload is typed as object, so the compiler checks nothing about its shape; the same
        /// holds for every payload parameter in this group.
        /// </summary>
        Task SetTestPriceAsync(string key, object payload);
        Task<RecentTestListDto> GetRecentTestsAsync(int page = 1, int? clientId = null);
        Task ReceiveTestPaymentAsync(int instanceId, object payload);
        Task<ApplyTariffResponseDto> ApplyPsychTestTariffAsync(int instanceId);
        Task<InClinicTestResponseDto> RecordInClinicTestAsync(object payload);
        /// <summary>
        /// Create, reallocate and cancel all return the same result type, with the latter two
        /// addressed by payout id.
        /// </summary>
        Task<TherapistMonthlyPayoutResultDto> CreateTherapistMonthlyPayoutAsync(object payload);
        Task<TherapistMonthlyPayoutResultDto> ReallocateTherapistPayoutAsync(int payoutId, object payload);
        Task<TherapistMonthlyPayoutResultDto> CancelTherapistMonthlyPayoutAsync(int payoutId, object payload);
        // ── تقسیط دوره ──
        Task<WorkshopInstallmentPlanDto> GetWorkshopInstallmentsAsync(int workshopId, int participantId);
        /// <summary>
        /// Returns the context for a workshop and participant pair, the same pair that addresses
        /// the installment plan calls.
        /// </summary>
        Task<WorkshopInstallmentContextDto> GetWorkshopInstallmentContextAsync(int workshopId, int participantId);
        Task<WorkshopInstallmentPlanDto> SaveWorkshopInstallmentsAsync(int workshopId, int participantId, object payload);
        Task<WorkshopInstallmentPlanDto> ReceiveWorkshopInstallmentAsync(int workshopId, int participantId, object payload);
        /// <summary>
        /// Also needs a receipt id, and returns the whole plan so callers can refresh it after
        /// voiding.
        /// </summary>
        Task<WorkshopInstallmentPlanDto> VoidWorkshopInstallmentAsync(int workshopId, int participantId, int receiptId, object payload);

        // ── Clinical images ──
        Task<ClinicalImageItem> UploadClinicalImageAsync(
            int clientId, string filePath, string title, int? sessionId = null);
        /// <summary>
        /// Pushes in-memory bytes with an operationId, actorId and an optional sessionVersion.
        /// UploadClinicalImageAsync reads from a file path instead.
        /// </summary>
        Task<ClinicalImageItem> PushClinicalImageAsync(
            int clientId, int? sessionId, string? title, byte[] bytes,
            Guid operationId, int actorId, int? sessionVersion);
        Task<byte[]> GetClinicalImageContentAsync(int clientId, int imageId);
        Task<byte[]> GetClinicalImageThumbnailAsync(int clientId, int imageId);
        /// <summary>
        /// expectedVersion is required, so the caller must hold the image's current version before
        /// removing it.
        /// </summary>
        Task RemoveClinicalImageAsync(int clientId, int imageId, int expectedVersion);
        /// <summary>
        /// Adds an operationId and actorId to the removal, matching the extra fields on
        /// PushClinicalImageAsync.
        /// </summary>
        Task PushClinicalImageRemovalAsync(int clientId, int imageId, int expectedVersion,
            Guid operationId, int actorId);

        Task<List<LetterAttachmentDto>> GetLetterAttachmentsAsync(int letterId);
        Task<LetterAttachmentDto> UploadLetterAttachmentAsync(int letterId, string filePath, string? description = null);
        /// <summary>
        /// Writes the attachment to destinationPath and returns no bytes, unlike the other download
        /// calls that return byte arrays.
        /// </summary>
        Task DownloadLetterAttachmentAsync(int letterId, int attachmentId, string destinationPath);
        Task DeleteLetterAttachmentAsync(int letterId, int attachmentId);

        /// <summary>
        /// The batch form of ScheduleSurveyResponseAsync, taking one request and returning one
        /// combined result.
        /// </summary>
        Task<SurveyAdminBatchResult> ScheduleSurveyResponsesBatchAsync(int surveyId, SurveyAdminBatchRequest request);
        /// <summary>
        /// Both seed calls take no arguments and return the resulting SurveyAdminDetail.
        /// </summary>
        Task<SurveyAdminDetail> SeedDefaultSurveyAsync();
        Task<SurveyAdminDetail> SeedCsq8SurveyAsync();

        // ── Conflict check + held changes ────────────────────────────────────
        Task<ConflictCheckResult> CheckAppointmentConflictAsync(int therapistId, DateTime date,
            TimeSpan startTime, TimeSpan endTime, int? excludeId = null,
            int? roomId = null, int? clientId = null,
            Guid? therapistLocalId = null, Guid? clientLocalId = null, Guid? roomLocalId = null, Guid? excludeLocalId = null,
            CancellationToken cancellationToken = default)
        {
            // Passes only therapist, date, start and end times and excludeId. The room, client,
            // local Guid ids and cancellation token are dropped, so an implementer that needs them
            // must override this member.
            return CheckAppointmentConflictAsync(therapistId, date, startTime, endTime, excludeId);
        }
        /// <summary>
        /// By default returns a new empty list for any input, so callers see no held items unless
        /// this is overridden.
        /// </summary>
        Task<List<HeldStatusItem>> GetHeldStatusAsync(IReadOnlyCollection<(string EntityType, Guid LocalId)> items)
            => Task.FromResult(new List<HeldStatusItem>());
        /// <summary>
        /// status defaults to "held". The default body ignores both status and token and returns an
        /// empty list.
        /// </summary>
        Task<List<DesktopHeldChangeDto>> GetDesktopHeldChangesAsync(string? status = "held", CancellationToken cancellationToken = default)
            => Task.FromResult(new List<DesktopHeldChangeDto>());
        /// <summary>
        /// By default completes with null for any held id, so callers must treat null as the
        /// unapplied result.
        /// </summary>
        Task<DesktopHeldChangeDto?> ApplyDesktopHeldChangeAsync(int heldId, DesktopHeldApplyRequest? request = null, CancellationToken cancellationToken = default)
            => Task.FromResult<DesktopHeldChangeDto?>(null);
        /// <summary>
        /// Like the apply call, the default ignores the reason and token and completes with null.
        /// </summary>
        Task<DesktopHeldChangeDto?> DiscardDesktopHeldChangeAsync(int heldId, string reason, CancellationToken cancellationToken = default)
            => Task.FromResult<DesktopHeldChangeDto?>(null);

        /// <summary>Configures sync telemetry; the default implementation does nothing.</summary>
        void ConfigureSyncTelemetry(Guid installationId, Func<int> queuePending) { }

        /// <summary>Status of the most recent failed sync call, or null.</summary>
        System.Net.HttpStatusCode? LastSyncFailureStatus => null;

        /// <summary>Operator-safe detail of the most recent failed sync, or null.</summary>
        string? LastSyncFailureDetail => null;
    }
}
