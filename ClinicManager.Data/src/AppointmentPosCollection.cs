/*
 * Plain record tying a clinic, client and appointment to invoice, receipt and state text.
 */
using System;

namespace ClinicManager.Data;

public sealed class AppointmentPosCollection
{
    public Guid Id { get; set; }
    public int ClinicId { get; set; }
    public Guid ClientLocalId { get; set; }
    public Guid AppointmentLocalId { get; set; }
    /// <summary>
    /// These text properties start as empty strings rather than null.
    /// </summary>
    public string Invoice { get; set; } = string.Empty;
    public string ReceiptData { get; set; } = string.Empty;
    public string State { get; set; } = string.Empty;
}
