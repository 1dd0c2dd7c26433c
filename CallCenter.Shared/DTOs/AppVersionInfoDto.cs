/*
 * Describes the newest app release, whether updating is mandatory, and where to download it.
 */
namespace CallCenter.Shared.DTOs;

public class AppVersionInfoDto
{
    public string LatestVersion { get; set; } = string.Empty;
    public string? ReleaseNotes { get; set; }
    public bool IsMandatory { get; set; }
    public string? DownloadUrl { get; set; }
}
