/*
 * Enums for client import: the date format of the input, and how to handle duplicates and errors.
 */
namespace ClinicManager.Core.Interfaces;

public enum DateFormat
{
    Shamsi = 0,
    Miladi
}

public enum DuplicateBehavior
{
    Skip = 0,
    Update,
    CreateNew,
    Stop
}

public enum ErrorBehavior
{
    SkipErrors = 0,
    StopOnError,
    IgnoreErrors
}
