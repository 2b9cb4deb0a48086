/*
 * Gives view models a shared busy flag and error state, and wraps async work so that exceptions
 * become a user-facing message instead of escaping. Both ExecuteAsync overloads follow the same
 * order: clear the previous error, set IsLoading, await the action, and reset IsLoading in
 * finally, even after a failure.
 */
using System;
using ClinicManager.App.Infrastructure;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;

namespace ClinicManager.App.ViewModels.Base;

/// <summary>
/// Base class for all ViewModels
/// </summary>
public abstract partial class ViewModelBase : ObservableObject
{
    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private string? _errorMessage;

    [ObservableProperty]
    private bool _hasError;

    protected void ShowError(string message)
    {
        ErrorMessage = message;
        HasError = true;
    }

    protected void ClearError()
    {
        ErrorMessage = null;
        HasError = false;
    }

    protected async Task ExecuteAsync(Func<Task> action, string? errorPrefix = null)
    {
        try
        {
            ClearError();
            IsLoading = true;
            await action();
        }
        catch (Exception ex)
        {
            ShowError(GetSafeErrorMessage(ex, errorPrefix));
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// On failure this returns null, so a caller whose action can itself return null must check
    /// HasError to tell the two apart.
    /// </summary>
    protected async Task<T?> ExecuteAsync<T>(Func<Task<T>> action, string? errorPrefix = null) where T : class
    {
        try
        {
            ClearError();
            IsLoading = true;
            return await action();
        }
        catch (Exception ex)
        {
            ShowError(GetSafeErrorMessage(ex, errorPrefix));
            return null;
        }
        finally
        {
            IsLoading = false;
        }
    }

    private static string GetSafeErrorMessage(Exception exception, string? errorPrefix)
    {
        var fallback = errorPrefix ?? "عملیات انجام نشد. لطفاً دوباره تلاش کنید.";
        var message = UserFacingError.Safe(exception, fallback);

        // The prefix is prepended only when UserFacingError.Safe returned something other than the
        // fallback, so the prefix is never doubled. For example, with prefix "Load failed", a
        // returned "Timeout" gives "Load failed: Timeout", while a returned "Load failed" stays as
        // is.
        if (errorPrefix is not null &&
            !string.Equals(message, fallback, StringComparison.Ordinal))
        {
            return $"{errorPrefix}: {message}";
        }

        return message;
    }
}
