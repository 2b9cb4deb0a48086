/*
 * Four MessageType values; Success is zero, so it is the default.
 */
using System.Windows;
using System.Windows.Controls;

namespace ClinicManager.App.Views.Shared;

public enum MessageType
{
    Success,
    Error,
    Warning,
    Info
}
