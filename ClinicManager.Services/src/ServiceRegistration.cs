/*
 * Builds the app's dependency-injection container in one extension call on an IServiceCollection,
 * so the host must call AddClinicServices with the server address before it resolves anything.
 * Stateful infrastructure is registered as singletons, and the classes behind the database and
 * server work are registered as transients. Where one object has to serve several contracts, the
 * concrete class is registered once and each interface is a factory that resolves it. That way
 * every consumer shares the same instance and its state. The base URL is captured once and handed
 * to the server client and the token refresher.
 */
using ClinicManager.Api;
using ClinicManager.Core.Interfaces;
using ClinicManager.Data;
using ClinicManager.Infrastructure.Security;
using ClinicManager.Infrastructure.Services;
using ClinicManager.Services.Sync;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace ClinicManager.Services;

/// <summary>
/// The app's one service collection: the real class for every type the app resolves, and for
/// what those classes take in turn. Stateful classes (sync engine, Api client, signed-in user,
/// licence, settings, POS device, timers) are singletons; the rest are transient.
/// </summary>
public static class ServiceRegistration
{
    /// <param name="apiBaseUrl">The clinic's server (AppSettings.ApiBaseUrl at the start).</param>
    public static IServiceCollection AddClinicServices(this IServiceCollection services, string apiBaseUrl)
    {
        // Registers ILoggerFactory, so the GetService call in the ApiClient factory finds a
        // factory and the client gets a real logger instead of null.
        services.AddLogging();
        // The live database of the clinic workspace, opened by ClinicDatabase.OpenWorkspace.
        services.AddDbContextFactory<ClinicDbContext>(o => ClinicDatabase.Configure(o));

        // Infrastructure and the server client.
        services.AddSingleton<ICredentialStorage, CredentialStorage>();
        services.AddSingleton<IEncryptionService, EncryptionService>();
        // ApiClient is registered under its own type first. The two interface registrations below
        // resolve this same singleton, so both contracts share one client, its credentials and its
        // connection state. Registering each interface against ApiClient directly would build two
        // separate clients.
        services.AddSingleton(sp => new ApiClient(apiBaseUrl, sp.GetRequiredService<ICredentialStorage>(),
            sp.GetService<ILoggerFactory>()?.CreateLogger<ApiClient>()));
        services.AddSingleton<IApiClient>(sp => sp.GetRequiredService<ApiClient>());
        services.AddSingleton<IClinicAssistantApiClient>(sp => sp.GetRequiredService<ApiClient>());
        // apiBaseUrl is captured when the container is built. If the settings change the server
        // address later, these singletons keep the old value until the container is rebuilt.
        services.AddSingleton<ITokenRefreshService>(sp =>
            new TokenRefreshService(sp.GetRequiredService<ICredentialStorage>(), apiBaseUrl));
        services.AddSingleton<ISessionTimeoutService>(sp =>
            new SessionTimeoutService(sp.GetRequiredService<ICredentialStorage>()));

        // Shared state: one instance for the interface and the class.
        services.AddSingleton<IDbWriteGate, DbWriteGate>();
        // Same forwarding pattern as ApiClient. Code that asks for the class and code that asks
        // for the interface must see the same signed-in user, so the class is the only real
        // registration.
        services.AddSingleton<CurrentUserContext>();
        services.AddSingleton<ICurrentUserContext>(sp => sp.GetRequiredService<CurrentUserContext>());
        // Registered by class and by interface on one instance, so the offline-first saves issued
        // by the services below all go through one shared queue object.
        services.AddSingleton<OfflineFirstSaveService>();
        services.AddSingleton<IOfflineFirstService>(sp => sp.GetRequiredService<OfflineFirstSaveService>());
        services.AddSingleton<IEventAggregator, EventAggregator>();
        services.AddSingleton<ISettingsService, SettingsService>();
        services.AddSingleton<ILicenseService, LicenseService>();
        services.AddSingleton<IAuthService, AuthService>();
        services.AddSingleton<ISyncService, SyncService>();
        services.AddSingleton<IHeldChangesService, HeldChangesService>();
        services.AddSingleton<IPosService, PosService>();
        services.AddSingleton<IAutoUpdateService, AutoUpdateService>();
        services.AddSingleton<IFeedbackService, FeedbackService>();
        services.AddSingleton<IClinicAssistantService, ClinicAssistantService>();
        services.AddSingleton<ClinicalImageOutbox>();

        // Services over the database and the server.
        services.AddTransient<IUserService, UserService>();
        services.AddTransient<IClinicService, ClinicService>();
        services.AddTransient<IRoomService, RoomService>();
        services.AddTransient<ITherapistService, TherapistService>();
        services.AddTransient<ITherapistEvaluationService, TherapistEvaluationService>();
        services.AddTransient<IStaffService, StaffService>();
        services.AddTransient<IFileService, FileService>();
        services.AddTransient<IClientService, ClientService>();
        services.AddTransient<IClientAssessmentService, ClientAssessmentService>();
        services.AddTransient<IClinicalImageService, ClinicalImageService>();
        services.AddTransient<IAdoptionCaseService, AdoptionCaseService>();
        services.AddTransient<IIntakeFormService, IntakeFormService>();
        services.AddTransient<IAppointmentService, AppointmentService>();
        services.AddTransient<ISessionService, SessionService>();
        services.AddTransient<ISessionNoteService, SessionNoteService>();
        services.AddTransient<ISessionClientReassignService, SessionClientReassignService>();
        services.AddTransient<ICancellationPolicyService, CancellationPolicyService>();
        services.AddTransient<IPaymentService, PaymentService>();
        services.AddTransient<IRefundService, RefundService>();
        services.AddTransient<ISessionPackageService, SessionPackageService>();
        services.AddTransient<IFinancialService, FinancialService>();
        services.AddTransient<IClinicExpenseService, ClinicExpenseService>();
        services.AddTransient<IPsychTestService, PsychTestService>();
        services.AddTransient<IWorkshopService, WorkshopService>();
        services.AddTransient<IClinicalServiceService, ClinicalServiceService>();
        services.AddTransient<ICampaignLeadService, CampaignLeadService>();
        services.AddTransient<ILetterService, LetterService>();
        services.AddTransient<ISmsService, SmsService>();
        services.AddTransient<IPaymentGatewayService, PaymentGatewayService>();

        // Classes the app resolves by their own type.
        services.AddTransient<PsychTestBillingService>();
        services.AddTransient<SessionExtraChargeService>();
        services.AddTransient<PackagePlanService>();
        services.AddTransient<TherapistMonthlyService>();
        services.AddTransient<WorkshopInstallmentService>();
        services.AddTransient<AppointmentPosCollectionService>();
        // Returns the same collection so further registrations can be chained onto it.
        return services;
    }
}
