/*
 * Filled from camelCase manifest JSON; returned only when LatestVersion parses as newer than the
 * running version.
 */
namespace JaldeVio.IntakeReceiver.Core.Models;

/// <summary>
/// The update manifest's content.
/// </summary>
public sealed class UpdateInfo
{
    public string LatestVersion { get; set; } = string.Empty;
    public string SetupUrl { get; set; } = string.Empty;
    public string? ReleaseNotes { get; set; }
    public bool IsForceUpdate { get; set; }
}
