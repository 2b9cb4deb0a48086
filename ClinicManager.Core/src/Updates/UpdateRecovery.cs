/*
 * Turns a stored record of an interrupted update into one recovery decision plus a Persian message
 * for the user. Resolve tests its inputs in a fixed order: no marker, target already reached,
 * installer missing, attempts used up, otherwise retry. The first test that matches wins.
 * VersionAtLeast and its Parse helper do the version comparison behind the second test. The caller
 * supplies whether the installer exists and is responsible for raising the attempt count.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace ClinicManager.Core.Updates;

/// <summary>
/// Durable record of an in-flight update.
/// </summary>
public sealed class PendingUpdateMarker
{
    [JsonPropertyName("from_version")]    public string FromVersion { get; set; } = "";
    [JsonPropertyName("to_version")]      public string ToVersion { get; set; } = "";
    [JsonPropertyName("installer_path")]  public string InstallerPath { get; set; } = "";
    /// <summary>Installer kind; "exe" by default.</summary>
    [JsonPropertyName("installer_kind")]  public string InstallerKind { get; set; } = "exe";
    [JsonPropertyName("started_at_utc")]  public DateTime StartedAtUtc { get; set; }
    /// <summary>
    /// Resolve compares this with maxAttempts but never changes it, so counting tries is left to
    /// the caller.
    /// </summary>
    [JsonPropertyName("attempts")]        public int Attempts { get; set; }
    [JsonPropertyName("was_mandatory")]   public bool WasMandatory { get; set; }
}

/// <summary>
/// Message is null only with the None action; every other outcome carries text to show the user.
/// </summary>
public sealed record UpdateRecoveryDecision(UpdateRecoveryAction Action, string? Message);

/// <summary>
/// Pure resolution of an interrupted-update marker — no process/FS side effects,
/// so the policy is unit-testable without a desktop.
/// </summary>
public static class UpdateRecovery
{
    public const int DefaultMaxAttempts = 3;

    public static UpdateRecoveryDecision Resolve(
        PendingUpdateMarker? marker,
        string currentVersion,
        bool installerExists,
        int maxAttempts = DefaultMaxAttempts)
    {
        // A blank target version is treated as if there were no marker at all, so no message is
        // produced.
        if (marker is null || string.IsNullOrWhiteSpace(marker.ToVersion))
            return new UpdateRecoveryDecision(UpdateRecoveryAction.None, null);

        // This runs before the installer and attempt tests, so a finished update still reports
        // success after the installer file is deleted or the attempts have run out.
        if (VersionAtLeast(currentVersion, marker.ToVersion))
            return new UpdateRecoveryDecision(UpdateRecoveryAction.Completed,
                $"به‌روزرسانی به نسخه {marker.ToVersion} با موفقیت انجام شد.");

        if (!installerExists)
            return new UpdateRecoveryDecision(UpdateRecoveryAction.GiveUp,
                $"نصب به‌روزرسانی {marker.ToVersion} ناتمام ماند و فایل نصب‌کننده یافت نشد. لطفاً نسخه جدید را از وب‌سایت دانلود کنید.");

        // With the default cap of 3, attempts 0 to 2 still allow a retry, while 3 or more give up.
        if (marker.Attempts >= maxAttempts)
            return new UpdateRecoveryDecision(UpdateRecoveryAction.GiveUp,
                $"نصب به‌روزرسانی {marker.ToVersion} پس از چند تلاش کامل نشد. لطفاً به‌صورت دستی نصب کنید.");

        return new UpdateRecoveryDecision(UpdateRecoveryAction.RetryAvailable,
            $"نصب به‌روزرسانی {marker.ToVersion} کامل نشد. برای تلاش مجدد دکمه نصب را بزنید.");
    }

    /// <summary>Numeric-aware semver-ish compare (1.9.9 &lt; 1.10.0; v-prefix tolerated).</summary>
    public static bool VersionAtLeast(string? current, string? target)
    {
        var a = Parse(current);
        var b = Parse(target);
        int len = Math.Max(a.Length, b.Length);
        for (int i = 0; i < len; i++)
        {
            int x = i < a.Length ? a[i] : 0;
            int y = i < b.Length ? b[i] : 0;
            // The first segment that differs decides the result: comparing 1.10.0 with 1.9.9 stops
            // at 10 > 9 and returns true.
            if (x != y) return x > y;
        }
        return true; // equal
    }

    /// <summary>
    /// "3.24.1.0" → [3,24,1,0]; unparseable segments → 0.
    /// </summary>
    private static int[] Parse(string? v)
    {
        if (string.IsNullOrWhiteSpace(v)) return new[] { 0 };
        var s = v.Trim().TrimStart('v', 'V');
        var parts = new List<int>();
        foreach (var p in s.Split('.'))
        {
            // Only the leading digits of a segment count.
            int val = 0;
            // A segment such as "1-beta" yields 1, and an empty segment or one starting with a
            // non-digit yields 0.
            foreach (var ch in p)
            {
                if (!char.IsDigit(ch)) break;
                val = val * 10 + (ch - '0');
            }
            parts.Add(val);
        }
        return parts.Count == 0 ? new[] { 0 } : parts.ToArray();
    }
}
