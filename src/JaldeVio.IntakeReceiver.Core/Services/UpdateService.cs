using System.Net.Http.Json;
using JaldeVio.IntakeReceiver.Core.Models;

namespace JaldeVio.IntakeReceiver.Core.Services;

public sealed class UpdateService(HttpClient httpClient, UpdateOptions options)
{
    /// <summary>
    /// Returns the manifest only when it names a version newer than <paramref name="currentVersion"/>;
    /// null when there is no manifest for this platform.
    /// </summary>
    public async Task<UpdateInfo?> CheckAsync(string currentVersion)
    {
        if (string.IsNullOrWhiteSpace(options.ManifestUrl))
        {
            return null;
        }

        var update = await httpClient.GetFromJsonAsync<UpdateInfo>(options.ManifestUrl);
        return update is not null
            && Version.TryParse(update.LatestVersion, out var latest)
            && Version.TryParse(currentVersion, out var current)
            && latest > current
                ? update
                : null;
    }
}
