/*
 * Loads and saves the whole AppSettings object asynchronously.
 */
using ClinicManager.Core.Models;

namespace ClinicManager.Core.Interfaces;

public interface ISettingsService
{
    Task<AppSettings> LoadAsync();
    Task SaveAsync(AppSettings settings);
}
