/*
 * Turns a landing-page lead into either a workshop participant or a booked appointment, returning
 * true only when the conversion is completed. Workshop conversion first stays within capacity and,
 * on WorkshopFullException, asks the user before retrying with over-capacity allowed. Booking gets
 * a client for the lead, opens the appointment dialog prefilled from the lead's landing, and marks
 * the lead converted only if an appointment was created.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using ClinicManager.App.Services;
using ClinicManager.App.Views.Appointments;
using ClinicManager.App.Views.Shared;
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Models;

namespace ClinicManager.App.Views.Campaigns;

internal static class CampaignLeadActions
{
    public static async Task<bool> ConvertToWorkshopAsync(
        Window owner,
        ICampaignLeadService leads,
        LandingLead lead)
    {
        try
        {
            // The first attempt respects capacity; the exception is the only path that leads to
            // the over-capacity prompt.
            await leads.ConvertToWorkshopParticipantAsync(lead.Id, allowOverCapacity: false);
        }
        catch (WorkshopFullException ex)
        {
            var confirm = MessageDialog.ShowConfirm(
                ex.Message + "\nبا این حال " + lead.DisplayName + " مازاد بر ظرفیت ثبت شود؟",
                "ظرفیت کارگاه تکمیل است",
                "بله، ثبت شود",
                "خیر",
                owner);
            // If the user declines, the lead stays unconverted and no toast is shown.
            if (!confirm) return false;

            // Exceptions from this retry are not caught here and reach the caller.
            await leads.ConvertToWorkshopParticipantAsync(lead.Id, allowOverCapacity: true);
        }

        ToastService.Success($"{lead.DisplayName} به شرکت‌کنندگان کارگاه اضافه شد؛ وضعیت پرداختش «در انتظار» است.");
        return true;
    }

    public static async Task<bool> BookAppointmentAsync(
        Window owner,
        ICampaignLeadService leads,
        LandingLead lead)
    {
        // The client is obtained before the dialog opens, so it exists even when the user cancels;
        // the final info toast relies on that.
        var client = await leads.EnsureClientAsync(lead.Id);
        var prefilledServiceId = lead.Landing?.ServiceId;

        var dialog = new NewAppointmentDialog(
            App.Current.GetService<IAppointmentService>(),
            App.Current.GetService<IClientService>(),
            App.Current.GetService<IRoomService>(),
            App.Current.GetService<IClinicService>(),
            preSelectedClient: client,
            prefilledTherapistId: lead.Landing?.TherapistId,
            isServiceMode: prefilledServiceId != null,
            preselectedServiceId: prefilledServiceId)
        {
            Owner = owner
        };

        // A true dialog result alone is not enough; CreatedAppointment must also be non-null.
        if (dialog.ShowDialog() == true && dialog.CreatedAppointment is { } appt)
        {
            await leads.MarkConvertedToAppointmentAsync(lead.Id, appt.Id);
            ToastService.Success($"نوبت {client.FullName} ثبت شد و پیش‌ثبت‌نامش قطعی شد.");
            return true;
        }

        ToastService.Info($"پرونده {client.FullName} آماده است؛ هر وقت نوبتش ثبت شود، پیش‌ثبت‌نام قطعی می‌شود.");
        // False means the lead remains a pending pre-registration.
        return false;
    }
}
