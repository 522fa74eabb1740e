/*
 * Works out where the receiver keeps its files. The root is either the caller's directory made
 * absolute or a folder under the user's local application data, with fixed file names and a keys
 * subfolder beneath it.
 */
namespace JaldeVio.IntakeReceiver.Core.Services;

public sealed class AppPaths
{
    public AppPaths(string? rootDirectory = null)
    {
        // A null, empty or whitespace root falls back to the default. A relative root is resolved
        // against the current directory at construction time.
        RootDirectory = string.IsNullOrWhiteSpace(rootDirectory)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JaldeVio", "IntakeReceiver")
            : Path.GetFullPath(rootDirectory);
        SettingsFilePath = Path.Combine(RootDirectory, "settings.json");
        SessionFilePath = Path.Combine(RootDirectory, "session.dat");
        CredentialsFilePath = Path.Combine(RootDirectory, "credentials.dat");
        IntakeKeyFilePath = Path.Combine(RootDirectory, "intake-key.dat");
        KeysDirectory = Path.Combine(RootDirectory, "keys");
        // Both directories exist once the constructor returns, so later writes need no checks;
        // CreateDirectory leaves existing ones alone.
        Directory.CreateDirectory(RootDirectory);
        Directory.CreateDirectory(KeysDirectory);
    }

    public string RootDirectory { get; }
    public string SettingsFilePath { get; }
    public string SessionFilePath { get; }
    public string CredentialsFilePath { get; }
    public string IntakeKeyFilePath { get; }
    public string KeysDirectory { get; }
}
