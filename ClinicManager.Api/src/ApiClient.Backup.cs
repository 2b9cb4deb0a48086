/*
 * Wraps the server's backup endpoints to create, list, download, restore and delete backups, each
 * call setting the auth header first through SetAuthHeader on the shared _httpClient. Each call
 * handles failure its own way. Creation throws on a non-success status. Listing and downloading
 * return empty values. Restoring returns a result with Success false. Deleting reports the outcome
 * as a bool.
 */
using System.Net.Http.Json;
using ClinicManager.Core.Models;

namespace ClinicManager.Api;

/// <summary>
/// Cloud backup API methods (partial class extension).
/// </summary>
public partial class ApiClient
{
    #region Cloud Backup Methods

    public async Task<BackupRecord> CreateCloudBackupAsync()
    {
        SetAuthHeader();
        var response = await _httpClient.PostAsync("backup/", null);
        response.EnsureSuccessStatusCode();
        // A successful status with a null JSON body yields an empty BackupRecord rather than null.
        return await response.Content.ReadFromJsonAsync<BackupRecord>(_jsonOptions)
            ?? new BackupRecord();
    }

    public async Task<BackupListResponse> GetCloudBackupsAsync(int page = 1, int pageSize = 20)
    {
        SetAuthHeader();
        var response = await _httpClient.GetAsync($"backup/?page={page}&page_size={pageSize}");
        if (!response.IsSuccessStatusCode)
            return new BackupListResponse();

        return await response.Content.ReadFromJsonAsync<BackupListResponse>(_jsonOptions)
            ?? new BackupListResponse();
    }

    public async Task<byte[]> DownloadBackupAsync(int id)
    {
        SetAuthHeader();
        var response = await _httpClient.GetAsync($"backup/{id}/download");
        if (!response.IsSuccessStatusCode)
            return [];

        return await response.Content.ReadAsByteArrayAsync();
    }

    public async Task<CloudRestoreResult> RestoreBackupAsync(int id)
    {
        SetAuthHeader();
        var response = await _httpClient.PostAsync($"backup/{id}/restore", null);
        if (response.IsSuccessStatusCode)
        {
            // A successful status with a null body still counts as a success, with no message.
            return await response.Content.ReadFromJsonAsync<CloudRestoreResult>(_jsonOptions)
                ?? new CloudRestoreResult { Success = true };
        }
        // Any non-success status gives this same fixed failure result; the server's error body is
        // not read.
        return new CloudRestoreResult { Success = false, Message = "بازیابی ناموفق بود" };
    }

    public async Task<bool> DeleteBackupAsync(int id)
    {
        SetAuthHeader();
        var response = await _httpClient.DeleteAsync($"backup/{id}");
        return response.IsSuccessStatusCode;
    }

    #endregion
}
