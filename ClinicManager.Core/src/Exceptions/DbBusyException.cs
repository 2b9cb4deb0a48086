namespace ClinicManager.Core.Exceptions;

/// <summary>
/// Thrown when the database is busy and a write could not complete in time.
/// The user is asked to try again in a moment.
/// </summary>
public sealed class DbBusyException : Exception
{
    /// <summary>
    /// The default message asks the user to retry shortly instead of reporting a failure.
    /// </summary>
    public DbBusyException() : base("برنامه در حال ذخیره اطلاعات است؛ چند لحظه بعد دوباره امتحان کنید.")
    {
    }

    public DbBusyException(string message) : base(message)
    {
    }

    public DbBusyException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
