/*
 * Plain row data for a certificate list, with no change notification on any property.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using ClinicManager.Core.Models;

namespace ClinicManager.App.Views.Workshops
{
    public class CertificateItem
    {
        public int Id { get; set; }
        public string FullName { get; set; } = string.Empty;
        public double AttendanceRate { get; set; }
        public CertificateStatus CertificateStatus { get; set; }
        /// <summary>
        /// This is set separately from CertificateStatus, and nothing here keeps the two in step.
        /// </summary>
        public string CertificateStatusDisplay { get; set; } = string.Empty;
        public string? CertificateNumber { get; set; }
        public DateTime? CertificateDate { get; set; }
    }
}
