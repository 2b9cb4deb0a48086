/*
 * Manages workshops and their participants on the server: listing with an optional status filter,
 * reading one, creating, updating, deleting, and adding or removing participants. Each call sets
 * the auth header first. Reads return an empty list or null on failure. Create, update and
 * register throw on a failed status and fall back to the object passed in when the body is null.
 * Deletions report the outcome as a bool.
 */
using System.Net.Http.Json;
using ClinicManager.Core.Models;

namespace ClinicManager.Api;

/// <summary>
/// Workshops API methods (partial class extension).
/// </summary>
public partial class ApiClient
{
    #region Workshops Methods

    public async Task<List<Workshop>> GetWorkshopsApiAsync(string? status = null)
    {
        SetAuthHeader();
        var url = "workshops/";
        if (!string.IsNullOrEmpty(status))
        {
            // The status filter is the only query parameter, so it opens with "?", for example
            // workshops/?status=open.
            url += $"?status={status}";
        }
        
        var response = await _httpClient.GetAsync(url);
        if (response.IsSuccessStatusCode)
        {
            var envelope = await response.Content.ReadFromJsonAsync<WorkshopListApiResponse>(_jsonOptions);
            // The list arrives in an envelope; a null envelope or null Items gives an empty list.
            return envelope?.Items ?? [];
        }
        return [];
    }

    public async Task<Workshop?> GetWorkshopApiAsync(int id)
    {
        SetAuthHeader();
        var response = await _httpClient.GetAsync($"workshops/{id}");
        if (response.IsSuccessStatusCode)
        {
            return await response.Content.ReadFromJsonAsync<Workshop>(_jsonOptions);
        }
        return null;
    }

    public async Task<Workshop> CreateWorkshopApiAsync(Workshop workshop)
    {
        SetAuthHeader();
        var response = await _httpClient.PostAsJsonAsync("workshops/", workshop, _jsonOptions);
        response.EnsureSuccessStatusCode();
        
        // When the body is null, the workshop passed in is returned in place of the server's copy.
        return await response.Content.ReadFromJsonAsync<Workshop>(_jsonOptions) ?? workshop;
    }

    public async Task<Workshop> UpdateWorkshopApiAsync(Workshop workshop)
    {
        SetAuthHeader();
        // The workshop's own Id picks the route, so it must refer to an existing workshop.
        var response = await _httpClient.PutAsJsonAsync($"workshops/{workshop.Id}", workshop, _jsonOptions);
        response.EnsureSuccessStatusCode();
        
        return await response.Content.ReadFromJsonAsync<Workshop>(_jsonOptions) ?? workshop;
    }

    public async Task<bool> DeleteWorkshopApiAsync(int id)
    {
        SetAuthHeader();
        var response = await _httpClient.DeleteAsync($"workshops/{id}");
        return response.IsSuccessStatusCode;
    }

    public async Task<WorkshopParticipant> RegisterParticipantApiAsync(int workshopId, WorkshopParticipant participant)
    {
        SetAuthHeader();
        // The participant is posted under the workshop's participants route; a null body returns
        // the participant passed in.
        var response = await _httpClient.PostAsJsonAsync($"workshops/{workshopId}/participants", participant, _jsonOptions);
        response.EnsureSuccessStatusCode();
        
        return await response.Content.ReadFromJsonAsync<WorkshopParticipant>(_jsonOptions) ?? participant;
    }

    public async Task<bool> RemoveParticipantApiAsync(int workshopId, int participantId)
    {
        SetAuthHeader();
        var response = await _httpClient.DeleteAsync($"workshops/participants/{participantId}");
        return response.IsSuccessStatusCode;
    }

    #endregion
}
