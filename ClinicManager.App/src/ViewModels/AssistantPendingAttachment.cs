/*
 * Holds a file reference and name; only the size text and uploading flag raise change
 * notifications for bound views.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace ClinicManager.App.ViewModels;

public sealed partial class AssistantPendingAttachment : ObservableObject
{
    public string FileRef { get; set; }
    public string FileName { get; set; } = string.Empty;

    [ObservableProperty]
    private string _sizeDisplay = string.Empty;

    [ObservableProperty]
    private bool _isUploading;
}
