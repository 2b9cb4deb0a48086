/*
 * Contract for reading and changing client records: paged listing, search, lookups by server id,
 * local Guid, phone or file number, create, update and delete, lookups by therapist or user,
 * counts, and per-client statistics returned as ClientStats.
 */
using ClinicManager.Core.Models;

namespace ClinicManager.Core.Interfaces;

public interface IClientService
{
    /// <summary>
    /// With the defaults the first 100 clients are returned; skip and limit page through the rest.
    /// </summary>
    Task<List<Client>> GetAllAsync(int skip = 0, int limit = 100);
    Task<List<Client>> SearchAsync(string query, int limit = 50);
    Task<Client?> GetByIdAsync(int id);
    Task<Client?> GetByLocalIdAsync(Guid localId);
    Task<Client?> GetByPhoneAsync(string phone);

    // Get all clients with matching phone
    Task<List<Client>> GetAllByPhoneAsync(string phone);
    Task<Client?> GetByFileNumberAsync(string fileNumber);

    // Client CRUD methods
    Task<Client> CreateAsync(Client client);
    Task<Client> UpdateAsync(Client client);
    Task<bool> DeleteAsync(int id);

    // Client relationship methods
    Task<List<Client>> GetByTherapistAsync(int therapistId);
    Task<List<Client>> GetByUserIdAsync(int userId);
    Task<int> GetCountAsync();
    /// <summary>
    /// The default interface body returns 0 without any query, so an implementer that does not
    /// override it reports no active clients.
    /// </summary>
    Task<int> GetActiveCountAsync() => Task.FromResult(0);
    Task<ClientStats> GetStatsAsync(int clientId);
}

public class ClientStats
{
    public int TotalSessions { get; set; }
    public decimal TotalPayments { get; set; }
    public decimal PendingPayments { get; set; }
    public DateTime? LastVisit { get; set; }
}
