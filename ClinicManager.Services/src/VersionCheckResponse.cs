/*
 * Declares two internal data classes: one is a version-check reply holding update flags, version
 * strings, and the download's URL, size, hash and release notes; the other is a settings holder
 * carrying only a clinic id.
 */
namespace ClinicManager.Services
{
    internal class VersionCheckResponse
    {
        public bool UpdateAvailable { get; set; }
        public bool UpdateRequired { get; set; }
        public bool IsSupported { get; set; }
        /// <summary>
        /// The four version strings start as empty rather than null, while the download and
        /// release-note fields stay nullable.
        /// </summary>
        public string CurrentVersion { get; set; } = "";
        public string LatestVersion { get; set; } = "";
        public string LatestStableVersion { get; set; } = "";
        public string MinSupportedVersion { get; set; } = "";
        public string? DownloadUrl { get; set; }
        public long? FileSize { get; set; }
        public string? FileHash { get; set; }
        public string? ReleaseNotes { get; set; }
        public string? ReleaseNotesFa { get; set; }
        public bool IsCritical { get; set; }
    }

    internal class ClinicSettings
    {
        public int ClinicId { get; set; }
    }
}
