/*
 * Exception for an exceeded license quota. The four-argument constructor records the limit kind
 * and counts. The other two constructors set LimitType to "Unknown" and leave CurrentCount and
 * MaxAllowed at zero.
 */
namespace ClinicManager.Core.Exceptions;

/// <summary>
/// استثنای محدودیت مجوز
/// Thrown when a license quota is exceeded.
/// </summary>
public class LicenseLimitException : Exception
{
    public string LimitType { get; }
    public int CurrentCount { get; }
    public int MaxAllowed { get; }

    public LicenseLimitException(string message)
        : base(message)
    {
        LimitType = "Unknown";
    }

    public LicenseLimitException(string message, string limitType, int currentCount, int maxAllowed)
        : base(message)
    {
        LimitType = limitType;
        CurrentCount = currentCount;
        MaxAllowed = maxAllowed;
    }

    public LicenseLimitException(string message, Exception innerException)
        : base(message, innerException)
    {
        LimitType = "Unknown";
    }
}
