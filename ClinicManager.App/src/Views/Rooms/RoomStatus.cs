/*
 * Four RoomStatus values; Available is zero, the default of an unset field.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace ClinicManager.App.Views.Rooms;

public enum RoomStatus { Available, InUse, Reserved, Inactive }
