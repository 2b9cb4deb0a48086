using System.Windows;
using System.Windows.Controls;

namespace ClinicManager.App.Views.Shared;

/// <summary>
/// Reordering members changes their underlying values.
/// </summary>
public enum ConfirmType
{
    Question,
    Warning,
    Danger,
    Info
}
