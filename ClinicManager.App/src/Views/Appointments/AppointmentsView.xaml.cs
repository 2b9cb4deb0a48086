/*
 * Holds three ViewMode values; Week is zero and so the default.
 */
using System.Windows;

namespace ClinicManager.App.Views.Appointments;

public enum ViewMode { Week, Rooms, Therapists }
