/*
 * Declares three ascending priority levels: Low is 0, Medium 1, High 2.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace ClinicManager.App.ViewModels;

public enum AdminTaskPriority { Low, Medium, High }
