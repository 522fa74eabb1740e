using System.Security.Cryptography;
using System.Text.Json;
using JaldeVio.IntakeReceiver.Core.Models;

namespace JaldeVio.IntakeReceiver.Core.Services;

/// <summary>
/// Keeps the receiver's key pair in intake-key.dat: protected with DPAPI for the current user on
/// Windows, elsewhere readable by its owner only.
/// </summary>
public sealed class ProtectedIntakeKeyStore(AppPaths paths)
{
    public async Task SaveAsync(IntakeReceiverKeyPair keyPair)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(keyPair);
        FileStreamOptions options = new() { Mode = FileMode.Create, Access = FileAccess.Write };
        if (OperatingSystem.IsWindows())
        {
            bytes = ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser);
        }
        else
        {
            options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        }

        await using var stream = new FileStream(paths.IntakeKeyFilePath, options);
        await stream.WriteAsync(bytes);
    }

    /// <summary>
    /// Null before the first pairing.
    /// </summary>
    public async Task<IntakeReceiverKeyPair?> LoadAsync()
    {
        if (!File.Exists(paths.IntakeKeyFilePath))
        {
            return null;
        }

        var bytes = await File.ReadAllBytesAsync(paths.IntakeKeyFilePath);
        if (OperatingSystem.IsWindows())
        {
            bytes = ProtectedData.Unprotect(bytes, null, DataProtectionScope.CurrentUser);
        }

        return JsonSerializer.Deserialize<IntakeReceiverKeyPair>(bytes);
    }
}
