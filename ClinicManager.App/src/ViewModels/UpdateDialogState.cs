/*
 * Lists six update dialog states, from Ready through Installing, plus Failed.
 */
namespace ClinicManager.App.ViewModels;

public enum UpdateDialogState { Ready, Downloading, Verifying, ReadyToInstall, Installing, Failed }
