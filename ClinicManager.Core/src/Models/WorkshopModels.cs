/*
 * Models the signatories printed on a workshop certificate and the limits on their images.
 * CertificateSignatory is a bindable row: setting an image path or a scale raises PropertyChanged
 * for that property and for each computed label or visibility string that depends on it, so XAML
 * bindings refresh together. The computed members are JsonIgnore, so serialising a signatory
 * writes only its stored fields. CertificateSignatureImages holds the file-size cap and the
 * guidance text for those images.
 */
using System;
using System.ComponentModel;
using System.Text.Json.Serialization;

namespace ClinicManager.Core.Models
{
    /// <summary>امضاکنندهٔ چاپ‌شوندهٔ گواهی یک کارگاه: عنوان، نام، تصویر امضا و مهر.</summary>
    public sealed class CertificateSignatory : INotifyPropertyChanged
    {
        /// <summary>
        /// Caption and Name are plain auto-properties and raise no change notification, unlike the
        /// image and scale properties.
        /// </summary>
        public string Caption { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        // تصویر امضا و مهر با پس‌زمینه شفاف باشند.
        // البته هر دو اختیاری هستند و خالی هم قابل پذیرش است.

        private string? _signatureImage;
        public string? SignatureImage
        {
            get => _signatureImage;
            set
            {
                _signatureImage = value;
                Raise(nameof(SignatureImage));
                // The button text and both visibility strings depend on the image path, so each
                // needs its own notification; leaving one out would leave that binding showing a
                // stale value.
                Raise(nameof(SignatureButtonText));
                Raise(nameof(HasAnyImageVisibility));
                Raise(nameof(HasSignatureVisibility));
            }
        }

        private string? _stampImage;
        public string? StampImage
        {
            get => _stampImage;
            set
            {
                _stampImage = value;
                Raise(nameof(StampImage));
                Raise(nameof(StampButtonText));
                Raise(nameof(HasAnyImageVisibility));
                Raise(nameof(HasStampVisibility));
            }
        }

        // پیش‌فرض 100 درصد؛ درصدها برای جلوگیری از اشتباه ورودی عددی محدود شده‌اند.
        private int _signatureScalePercent = 100;
        public int SignatureScalePercent
        {
            get => _signatureScalePercent;
            set
            {
                // Values outside 60 to 180 move to the nearest bound, so 200 stores 180 and 10
                // stores 60; the event fires even when the stored value does not change.
                _signatureScalePercent = Math.Clamp(value, 60, 180);
                Raise(nameof(SignatureScalePercent));
                Raise(nameof(SignatureScaleLabel));
            }
        }

        private int _stampScalePercent = 100;
        public int StampScalePercent
        {
            get => _stampScalePercent;
            set
            {
                _stampScalePercent = Math.Clamp(value, 60, 180);
                Raise(nameof(StampScalePercent));
                Raise(nameof(StampScaleLabel));
            }
        }

        // عنوان دکمه‌ها و نشان وضعیت تصاویر روی نمای XAML به این متن‌ها وصل می‌شوند.
        [JsonIgnore]
        public string SignatureButtonText =>
            string.IsNullOrEmpty(SignatureImage) ? "افزودن تصویر امضا" : "تغییر تصویر امضا ✓";

        [JsonIgnore]
        public string StampButtonText =>
            string.IsNullOrEmpty(StampImage) ? "افزودن تصویر مهر" : "تغییر تصویر مهر ✓";

        [JsonIgnore]
        public bool HasAnyImage =>
            !string.IsNullOrEmpty(SignatureImage) ||
            !string.IsNullOrEmpty(StampImage);

        /// <summary>
        /// These return the names of XAML Visibility values, so a binding can convert the string
        /// directly.
        /// </summary>
        [JsonIgnore]
        public string HasAnyImageVisibility =>
            HasAnyImage ? "Visible" : "Collapsed";

        [JsonIgnore]
        public string HasSignatureVisibility =>
            string.IsNullOrEmpty(SignatureImage) ? "Collapsed" : "Visible";

        [JsonIgnore]
        public string HasStampVisibility =>
            string.IsNullOrEmpty(StampImage) ? "Collapsed" : "Visible";

        [JsonIgnore]
        public string SignatureScaleLabel =>
            $"اندازه امضا: {SignatureScalePercent}٪";

        [JsonIgnore]
        public string StampScaleLabel =>
            $"اندازه مهر: {StampScalePercent}٪";

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// With no subscribers, the null-conditional call does nothing.
        /// </summary>
        private void Raise(string name) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    /// <summary>محدودیت‌ها و راهنمای تصاویر امضا و مهر گواهی.</summary>
    public static class CertificateSignatureImages
    {
        /// <summary>بیشینه حجم فایل تصویر امضا یا مهر.</summary>
        public const int MaxBytes = 1 * 1024 * 1024;

        /// <summary>
        /// Integer division gives whole megabytes, so 1,048,576 bytes shows as 1, and a cap that is
        /// not a whole number of megabytes would be truncated in the label.
        /// </summary>
        public static string MaxSizeLabel => $"{MaxBytes / (1024 * 1024)} مگابایت";

        public const string Guidance =
            "تصویر امضا و مهر باید PNG با پس‌زمینه شفاف باشد تا روی طرح گواهی تمیز بنشیند. " +
            "اگر عکس معمولی (JPG یا با پس‌زمینه سفید) بگذارید، یک مستطیل سفید روی گواهی دیده می‌شود. " +
            "مهر می‌تواند الکترونیکی یا اسکن مهر فیزیکی باشد. هر دو اختیاری‌اند.";
    }
}
