using System;
using System.Threading.Tasks;
using ClinicManager.Core.Interfaces;
using Microsoft.Extensions.Logging;

namespace ClinicManager.Services.Pos;

/// <summary>
/// Single source of truth for wiring POS hardware from <see cref="AppSettings"/>.
/// Static helper so any DI flavor can call it; no extra service to register.
/// </summary>
public static class PosBootstrapper
{
    /// <summary>
    /// Reads <see cref="AppSettings.PosKind"/>/<see cref="AppSettings.PosPort"/>/<see cref="AppSettings.PosBaudRate"/>
    /// from the supplied settings and configures the concrete POS service.
    /// </summary>
    /// <returns>True when the POS is configured AND connected; false when disabled or configured but unreachable.</returns>
    public static async Task<bool> ConfigureAndMaybeStartAsync(IPosService posService, AppSettings settings, ILogger? logger = null)
    {
        // Configuration needs the concrete PosService; any other IPosService is left unconfigured
        // and false is returned.
        if (posService is not PosService cast)
        {
            logger?.LogWarning("PosBootstrapper: PosService is not the concrete type with Configure* methods");
            return false;
        }

        // A missing kind is treated as None, which disables POS.
        string kind = (settings.PosKind ?? "None").Trim();
        if (string.Equals(kind, "None", StringComparison.OrdinalIgnoreCase))
        {
            logger?.LogInformation("PosBootstrapper: POS disabled (Kind=None)");
            return false;
        }

        try
        {
            if (string.Equals(kind, "Serial", StringComparison.OrdinalIgnoreCase))
            {
                if (string.IsNullOrWhiteSpace(settings.PosPort))
                {
                    logger?.LogWarning("PosBootstrapper: Serial selected but PosPort is empty");
                    return false;
                }
                cast.ConfigureSerial(settings.PosPort, settings.PosBaudRate);
            }
            else if (string.Equals(kind, "Tcp", StringComparison.OrdinalIgnoreCase))
            {
                if (string.IsNullOrWhiteSpace(settings.PosTcpHost))
                {
                    logger?.LogWarning("PosBootstrapper: TCP selected but PosTcpHost is empty");
                    return false;
                }
                cast.ConfigureTcp(settings.PosTcpHost, settings.PosTcpPort);
            }
            else
            {
                logger?.LogWarning("PosBootstrapper: unknown PosKind={Kind}", kind);
                return false;
            }

            // With AutoConnect off the service is still configured, so it can be started later,
            // but this method reports false.
            if (!settings.PosAutoConnect)
            {
                logger?.LogInformation("PosBootstrapper: configured but AutoConnect=false, not starting");
                return false;
            }

            await posService.StartAsync();
            logger?.LogInformation("PosBootstrapper: POS started successfully");
            // This returns the live connection state, because StartAsync completing does not by
            // itself prove the terminal is reachable.
            return posService.IsConnected;
        }
        catch (Exception ex)
        {
            // Any configuration or start error is logged and swallowed, so the app runs without
            // POS instead of failing at startup.
            logger?.LogWarning(ex, "PosBootstrapper: failed to auto-connect POS — continuing without it");
            return false;
        }
    }
}
