namespace JaldeVio.IntakeReceiver.Core.Models;

public sealed class UpdateOptions
{
    /// <summary>
    /// The platform's update manifest; blank where the app names none.
    /// </summary>
    public string ManifestUrl { get; set; } = string.Empty;
}
