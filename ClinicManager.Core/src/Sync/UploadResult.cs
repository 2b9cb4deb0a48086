namespace ClinicManager.Core.Sync;

/// <summary>
/// The server's answer for one uploaded change in a sync response.
/// </summary>
public class UploadResult
{
}
