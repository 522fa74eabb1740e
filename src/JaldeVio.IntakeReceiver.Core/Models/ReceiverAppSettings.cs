/*
 * IntakeReceiverId and IntakeReceiverDeviceToken fill the path and bearer header of every delivery
 * request. DownloadDirectory defaults to Downloads/Filevia under the user profile and is created
 * when a file is saved.
 */
namespace JaldeVio.IntakeReceiver.Core.Models;

/// <summary>
/// The preferences and pairing saved in settings.json.
/// </summary>
public sealed class ReceiverAppSettings
{
    public string DownloadDirectory { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", "Filevia");
    public string? IntakeReceiverDisplayName { get; set; }
    public string? IntakeReceiverId { get; set; }
    public string? IntakeReceiverDeviceToken { get; set; }
    public string? IntakeReceiverKeyFingerprint { get; set; }
    public bool LaunchAtStartup { get; set; }
    public bool KeepWindowHidden { get; set; }
    public bool StartReceiverAfterLogin { get; set; }
    public bool DownloadGatewayUploads { get; set; }
}
