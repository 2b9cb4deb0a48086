/*
 * Declares a gate that runs a supplied async action, with or without a result.
 */
namespace ClinicManager.Core.Interfaces;

public interface IDbWriteGate
{
    Task<T> RunAsync<T>(Func<Task<T>> action);

    Task RunAsync(Func<Task> action);
}
