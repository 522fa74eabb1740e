namespace JaldeVio.IntakeReceiver.Core.Models;

public sealed class ApiOptions
{
    /// <summary>
    /// The Filevia API's base address, ending in '/'; the environment variable FILEVIA_API_URL
    /// points it elsewhere, such as the stand-in on this machine.
    /// </summary>
    public Uri BaseAddress { get; set; } = new(Environment.GetEnvironmentVariable("FILEVIA_API_URL") is { Length: > 0 } url ? url : "https://api.filevia.example/");
}
