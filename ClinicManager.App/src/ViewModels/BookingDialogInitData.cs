/*
 * Declares value-and-label records for session types and integer durations.
 */
namespace ClinicManager.App.ViewModels;

public record SessionTypeItem(string Value, string Display);
public record DurationItem(int Value, string Display);
