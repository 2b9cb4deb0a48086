using ClinicManager.App.Logging;
using ClinicManager.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System.Windows;

namespace ClinicManager.App;

/// <summary>
/// Start of the clinic app: single instance, logging, clinic workspace switch and database, theme,
/// licence gate, first setup, then LoginWindow (which opens MainWindow). The licence gate lets
/// nothing through without a valid licence: every way out of it that is not a valid licence ends
/// the program.
/// </summary>
public partial class App : Application
{
    /// <summary>The running App; callers write App.Current.GetService&lt;T&gt;().</summary>
    public static new App Current => (App)Application.Current;

    /// <summary>The application's service container; null until the start sequence built it.</summary>
    public IServiceProvider? Services { get; private set; }

    /// <summary>
    /// Resolves a service from the container; a type with no registration gives null (callers such
    /// as ClientsView treat an absent service that way). Needs the container built: callers that
    /// may run without it check <see cref="Services"/> first.
    /// </summary>
    public T GetService<T>() where T : class => Services!.GetService<T>()!;

    /// <summary>
    /// One container for the whole app. The real class is registered for every type the app
    /// resolves.
    /// </summary>
    private static IServiceProvider ConfigureServices(FileLoggerProvider fileLogger)
    {
        var services = new ServiceCollection();
        services.AddLogging(builder => builder.AddProvider(fileLogger));
        RegisterServices(services);
        return services.BuildServiceProvider();
    }

    /// <summary>
    /// The real class for every service the app resolves, over the clinic's server named in the
    /// configuration.
    /// </summary>
    private static void RegisterServices(IServiceCollection services)
    {
        services.AddClinicServices(ClinicManager.Core.Configuration.AppSettings.ApiBaseUrl);
        services.AddTransient<ViewModels.SettingsViewModel>();
        services.AddTransient<ViewModels.DashboardViewModel>();
    }
}
