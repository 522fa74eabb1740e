using System.Text.Json;
using JaldeVio.IntakeReceiver.Core.Models;

namespace JaldeVio.IntakeReceiver.Core.Services;

public sealed class JsonSettingsStore(AppPaths paths)
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    /// <summary>
    /// Before the first save there is no file, and the defaults are returned.
    /// </summary>
    public async Task<ReceiverAppSettings> LoadAsync()
    {
        if (!File.Exists(paths.SettingsFilePath))
        {
            return new ReceiverAppSettings();
        }

        await using var stream = File.OpenRead(paths.SettingsFilePath);
        return await JsonSerializer.DeserializeAsync<ReceiverAppSettings>(stream, JsonOptions) ?? new ReceiverAppSettings();
    }

    /// <summary>
    /// Writes in one synchronous step, so an autosave and a command's save on the UI thread never
    /// hold the file open together.
    /// </summary>
    public Task SaveAsync(ReceiverAppSettings settings)
    {
        File.WriteAllBytes(paths.SettingsFilePath, JsonSerializer.SerializeToUtf8Bytes(settings, JsonOptions));
        return Task.CompletedTask;
    }
}
