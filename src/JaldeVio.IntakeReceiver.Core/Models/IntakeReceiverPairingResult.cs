/*
 * Bound from the pairing response; ReceiverId and DeviceToken then form each delivery request's
 * path and bearer header.
 */
namespace JaldeVio.IntakeReceiver.Core.Models;

/// <summary>
/// Filevia's answer to a pairing.
/// </summary>
public sealed class IntakeReceiverPairingResult
{
    public string ReceiverId { get; set; } = string.Empty;
    public string DeviceToken { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string KeyFingerprint { get; set; } = string.Empty;
}
