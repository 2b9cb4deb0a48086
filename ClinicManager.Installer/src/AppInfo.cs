/*
 * Builds the installer's displayed version and product strings. ReadVersion takes the
 * informational version with its build suffix cut off, or falls back to the assembly name's
 * version, and ToPersianDigits turns its ASCII digits into Persian ones. The labels are static
 * initializers that run once, in declaration order, so each may only build on the ones above it.
 */
using System;
using System.Reflection;

namespace ClinicManager.Installer;

/// <summary>
/// اطلاعات نسخه و متن‌های نمایشی محصول (با اعداد فارسی).
/// </summary>
public static class AppInfo
{
    public static string Version { get; } = ToPersianDigits(ReadVersion());

    public static string VersionLabel { get; } = "نسخه " + Version;

    public static string ProductAndVersion { get; } = "مدیریت کلینیک روانشناسی — " + VersionLabel;

    public static string FullProductLine { get; } = "نرم\u200Cافزار مدیریت کلینیک روانشناسی " + VersionLabel;

    public static string VersionAndVendor { get; } = VersionLabel + " — Northwind Software Studio";

    private static string ReadVersion()
    {
        var assembly = Assembly.GetExecutingAssembly();
        var informational = assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?
            .InformationalVersion;

        if (!string.IsNullOrWhiteSpace(informational))
        {
            // بخش متادیتای ساخت (پس از +) حذف می‌شود.
            var plus = informational.IndexOf('+');
            // For example "2.1.0+abc123" gives "2.1.0"; a value such as "+meta" trims to empty and
            // falls through to the assembly version below.
            var clean = (plus >= 0 ? informational.Substring(0, plus) : informational).Trim();
            if (clean.Length > 0)
            {
                return clean;
            }
        }

        var version = assembly.GetName().Version;
        if (version != null)
        {
            return $"{version.Major}.{version.Minor}.{version.Build}";
        }

        return "";
    }

    public static string ToPersianDigits(string s)
    {
        if (string.IsNullOrEmpty(s))
        {
            return s;
        }

        var chars = s.ToCharArray();
        for (int i = 0; i < chars.Length; i++)
        {
            if (chars[i] >= '0' && chars[i] <= '9')
            {
                // Each ASCII digit keeps its offset from '0' in the run starting at U+06F0, so '7'
                // becomes '۷'; dots and letters pass through unchanged.
                chars[i] = (char)(chars[i] - '0' + '\u06F0');
            }
        }
        return new string(chars);
    }
}
