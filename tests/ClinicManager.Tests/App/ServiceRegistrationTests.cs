/*
 * Builds the app's container through ServiceHost on a fresh workspace and checks that each service
 * type resolves to the exact expected class. Concrete types and their interfaces must share one
 * instance, and the database factory must open the migrated workspace database.
 */
using ClinicManager.Api;
using ClinicManager.Core.Interfaces;
using ClinicManager.Data;
using ClinicManager.Infrastructure.Services;
using ClinicManager.Services;
using ClinicManager.Services.Sync;
using Microsoft.EntityFrameworkCore;

namespace ClinicManager.Tests.App;

/// <summary>
/// The app's container, built as the start builds it on a fresh workspace, gives the real class
/// for every service type the app resolves.
/// </summary>
public class ServiceRegistrationTests
{
    [Fact]
    public void Every_service_the_app_resolves_is_the_real_class_on_the_workspace_database()
    {
        using var host = new ServiceHost();
        // Pairs whose two types are the same are concrete classes that the app resolves directly,
        // without an interface.
        var expected = new (Type Service, Type Real)[]
        {
            (typeof(IApiClient), typeof(ApiClient)),
            (typeof(ITokenRefreshService), typeof(TokenRefreshService)), (typeof(ISessionTimeoutService), typeof(SessionTimeoutService)),
            (typeof(ICurrentUserContext), typeof(CurrentUserContext)), (typeof(IOfflineFirstService), typeof(OfflineFirstSaveService)),
            (typeof(IEventAggregator), typeof(EventAggregator)), (typeof(ISettingsService), typeof(SettingsService)),
            (typeof(ILicenseService), typeof(LicenseService)), (typeof(IAuthService), typeof(AuthService)),
            (typeof(ISyncService), typeof(SyncService)), (typeof(IHeldChangesService), typeof(HeldChangesService)),
            (typeof(IPosService), typeof(PosService)), (typeof(IAutoUpdateService), typeof(AutoUpdateService)),
            (typeof(IFeedbackService), typeof(FeedbackService)), (typeof(IClinicAssistantService), typeof(ClinicAssistantService)),
            (typeof(IUserService), typeof(UserService)), (typeof(IClinicService), typeof(ClinicService)),
            (typeof(IRoomService), typeof(RoomService)), (typeof(ITherapistService), typeof(TherapistService)),
            (typeof(ITherapistEvaluationService), typeof(TherapistEvaluationService)), (typeof(IStaffService), typeof(StaffService)),
            (typeof(IFileService), typeof(FileService)), (typeof(IClientService), typeof(ClientService)),
            (typeof(IClientAssessmentService), typeof(ClientAssessmentService)), (typeof(IClinicalImageService), typeof(ClinicalImageService)),
            (typeof(IAdoptionCaseService), typeof(AdoptionCaseService)), (typeof(IIntakeFormService), typeof(IntakeFormService)),
            (typeof(IAppointmentService), typeof(AppointmentService)), (typeof(ISessionService), typeof(SessionService)),
            (typeof(ISessionNoteService), typeof(SessionNoteService)), (typeof(ISessionClientReassignService), typeof(SessionClientReassignService)),
            (typeof(ICancellationPolicyService), typeof(CancellationPolicyService)), (typeof(IPaymentService), typeof(PaymentService)),
            (typeof(IRefundService), typeof(RefundService)), (typeof(ISessionPackageService), typeof(SessionPackageService)),
            (typeof(IFinancialService), typeof(FinancialService)), (typeof(IClinicExpenseService), typeof(ClinicExpenseService)),
            (typeof(IPsychTestService), typeof(PsychTestService)), (typeof(IWorkshopService), typeof(WorkshopService)),
            (typeof(IClinicalServiceService), typeof(ClinicalServiceService)), (typeof(ICampaignLeadService), typeof(CampaignLeadService)),
            (typeof(ILetterService), typeof(LetterService)), (typeof(ISmsService), typeof(SmsService)),
            (typeof(IPaymentGatewayService), typeof(PaymentGatewayService)),
            (typeof(PsychTestBillingService), typeof(PsychTestBillingService)), (typeof(SessionExtraChargeService), typeof(SessionExtraChargeService)),
            (typeof(PackagePlanService), typeof(PackagePlanService)), (typeof(TherapistMonthlyService), typeof(TherapistMonthlyService)),
            (typeof(WorkshopInstallmentService), typeof(WorkshopInstallmentService)),
            (typeof(AppointmentPosCollectionService), typeof(AppointmentPosCollectionService)),
        };
        // Exact type equality is used rather than assignability, so a subclass or a wrapper also
        // fails. An unregistered type yields null and fails with the named message.
        foreach (var (service, real) in expected)
            Assert.True(host.Provider.GetService(service)?.GetType() == real, $"{service.Name} does not resolve to {real.Name}");

        // One engine, one signed-in user and one server client for the whole app.
        Assert.Same(host.Get<OfflineFirstSaveService>(), host.Get<IOfflineFirstService>());
        // Assert.Same needs the concrete and interface registrations to return one shared object;
        // two separate singletons would split the signed-in user's state.
        Assert.Same(host.Get<CurrentUserContext>(), host.Get<ICurrentUserContext>());
        Assert.Same(host.Get<ApiClient>(), host.Get<IApiClient>());

        // The factory opens the workspace's live database, which the start created and migrated.
        using var db = host.Get<IDbContextFactory<ClinicDbContext>>().CreateDbContext();
        // Both sides go through GetFullPath so that relative paths or differing separators do not
        // fail a comparison of the same file.
        Assert.Equal(Path.GetFullPath(ClinicDbContext.GetDatabasePath()), Path.GetFullPath(db.Database.GetDbConnection().DataSource));
        // An empty list means the start applied every migration to this database.
        Assert.Empty(db.Database.GetPendingMigrations());
    }
}
