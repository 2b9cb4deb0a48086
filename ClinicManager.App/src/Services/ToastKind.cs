/*
 * Declares the four toast kinds and the three choices offered for unsaved changes.
 */
using System.Windows;
using ClinicManager.App.ViewModels;
using ClinicManager.App.Views.Shared;

namespace ClinicManager.App.Services;

public enum ToastKind { Success, Error, Warning, Info }
public enum UnsavedChangesAction { Save, Discard, Cancel }
