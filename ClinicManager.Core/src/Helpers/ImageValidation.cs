/*
 * Checks an uploaded logo before use. TryValidateLogo refuses empty data, then oversize data, then
 * calls IsSupportedImage, which compares the leading bytes with known image signatures. The first
 * failed check sets the one error message returned, and success leaves the error empty.
 */
namespace ClinicManager.Core.Helpers;

/// <summary>
/// Magic-byte checks for uploaded logo images.
/// </summary>
public static class ImageValidation
{
    /// <summary>2 MiB cap.</summary>
    public const int MaxLogoBytes = 2 * 1024 * 1024;

    public static bool IsSupportedImage(byte[]? data)
    {
        // Data under four bytes is refused even though the BMP test reads only two, and WEBP needs
        // twelve.
        if (data is null || data.Length < 4) return false;

        // PNG
        if (data[0] == 0x89 && data[1] == 0x50 && data[2] == 0x4E && data[3] == 0x47)
            return true;

        // JPEG
        if (data[0] == 0xFF && data[1] == 0xD8 && data[2] == 0xFF)
            return true;

        // GIF
        if (data[0] == 0x47 && data[1] == 0x49 && data[2] == 0x46 && data[3] == 0x38)
            return true;

        // BMP
        if (data[0] == 0x42 && data[1] == 0x4D)
            return true;

        // WEBP (RIFF....WEBP)
        if (data.Length >= 12
            && data[0] == 0x52 && data[1] == 0x49 && data[2] == 0x46 && data[3] == 0x46
            && data[8] == 0x57 && data[9] == 0x45 && data[10] == 0x42 && data[11] == 0x50)
            return true;

        return false;
    }

    public static bool TryValidateLogo(byte[]? data, out string error)
    {
        if (data is null || data.Length == 0)
        {
            error = "فایل انتخاب‌شده خالی است.";
            return false;
        }

        // Size is checked before format, so an oversize file gets the size message even if it is
        // not an image. A file of exactly 2,097,152 bytes passes.
        if (data.Length > MaxLogoBytes)
        {
            error = "حجم لوگو بیش از ۲ مگابایت است. تصویر کوچک‌تری انتخاب کنید.";
            return false;
        }

        if (!IsSupportedImage(data))
        {
            error = "فرمت تصویر پشتیبانی نمی‌شود. از PNG یا JPEG استفاده کنید.";
            return false;
        }

        error = string.Empty;
        return true;
    }
}
