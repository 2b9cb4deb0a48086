/*
 * Tracks which registered forms hold unsaved edits through a flag per form id, in one shared
 * instance. Forms register, flip their flag with MarkAsChanged or MarkAsSaved (each raising
 * UnsavedChangesDetected), and callers query the flags before leaving. The two dialog methods show
 * a prompt only when the flags report pending edits.
 */
namespace ClinicManager.App.Services;

/// <summary>
/// Centralized service for tracking unsaved changes across the application.
/// </summary>
public class UnsavedChangesService
{
    private static UnsavedChangesService? _instance;
    /// <summary>
    /// Created on first access and then reused.
    /// </summary>
    public static UnsavedChangesService Instance => _instance ??= new UnsavedChangesService();

    public event EventHandler<UnsavedChangesEventArgs>? UnsavedChangesDetected;
    private readonly Dictionary<string, bool> _trackedForms = new();

    private UnsavedChangesService() { }

    public void RegisterForm(string formId)
    {
        // Registering an id that is already tracked resets it to clean.
        _trackedForms[formId] = false;
    }

    public void UnregisterForm(string formId)
    {
        _trackedForms.Remove(formId);
    }

    public void MarkAsChanged(string formId)
    {
        // Ids that were never registered are ignored and raise no event. A form that is already
        // dirty raises the event again on each call.
        if (_trackedForms.ContainsKey(formId))
        {
            _trackedForms[formId] = true;
            UnsavedChangesDetected?.Invoke(this, new UnsavedChangesEventArgs(formId, true));
        }
    }

    public void MarkAsSaved(string formId)
    {
        if (_trackedForms.ContainsKey(formId))
        {
            _trackedForms[formId] = false;
            UnsavedChangesDetected?.Invoke(this, new UnsavedChangesEventArgs(formId, false));
        }
    }

    public bool HasUnsavedChanges(string formId)
    {
        // Unknown ids count as clean.
        return _trackedForms.TryGetValue(formId, out var hasChanges) && hasChanges;
    }

    public bool HasAnyUnsavedChanges()
    {
        return _trackedForms.Values.Any(v => v);
    }

    public IEnumerable<string> GetFormsWithUnsavedChanges()
    {
        // Evaluated lazily, so it reflects the flags at the moment it is enumerated.
        return _trackedForms.Where(kv => kv.Value).Select(kv => kv.Key);
    }

    public bool ConfirmDiscardChanges(string? formId = null)
    {
        // With no id, any dirty form triggers the prompt.
        var hasChanges = formId != null
            ? HasUnsavedChanges(formId)
            : HasAnyUnsavedChanges();

        // Nothing to lose, so leaving is allowed without asking.
        if (!hasChanges)
            return true;

        var result = Views.Shared.MessageDialog.ShowConfirmResult(
            "تغییرات ذخیره نشده‌ای وجود دارد. آیا مطمئن هستید که می‌خواهید خارج شوید؟",
            "تغییرات ذخیره نشده",
            null);
        return result == System.Windows.MessageBoxResult.Yes;
    }

    public UnsavedChangesAction ShowSaveDialog(string formId)
    {
        if (!HasUnsavedChanges(formId))
            return UnsavedChangesAction.Discard;

        var result = System.Windows.MessageBox.Show(
            "تغییرات ذخیره نشده‌ای وجود دارد. آیا می‌خواهید قبل از خروج ذخیره کنید؟",
            "تغییرات ذخیره نشده",
            System.Windows.MessageBoxButton.YesNoCancel,
            System.Windows.MessageBoxImage.Warning,
            System.Windows.MessageBoxResult.Cancel);

        // Closing the box returns the default Cancel, which maps to Cancel like every answer other
        // than Yes or No.
        return result switch
        {
            System.Windows.MessageBoxResult.Yes => UnsavedChangesAction.Save,
            System.Windows.MessageBoxResult.No => UnsavedChangesAction.Discard,
            _ => UnsavedChangesAction.Cancel
        };
    }

    public void Clear()
    {
        // Dropped ids ignore Mark calls until they are registered again.
        _trackedForms.Clear();
    }
}

public class UnsavedChangesEventArgs : EventArgs
{
    public string FormId { get; }
    public bool HasUnsavedChanges { get; }

    public UnsavedChangesEventArgs(string formId, bool hasUnsavedChanges)
    {
        FormId = formId;
        HasUnsavedChanges = hasUnsavedChanges;
    }
}
