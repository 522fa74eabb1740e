namespace JaldeVio.IntakeReceiver.Core.Models;

/// <summary>
/// The receiver's P-256 key pair: the public JWK and its fingerprint are registered with Filevia;
/// X, Y and the private D are base64url coordinates.
/// </summary>
public sealed class IntakeReceiverKeyPair
{
    public string PublicKeyJwk { get; set; } = string.Empty;
    public string KeyFingerprint { get; set; } = string.Empty;
    public string X { get; set; } = string.Empty;
    public string Y { get; set; } = string.Empty;
    public string D { get; set; } = string.Empty;
}
