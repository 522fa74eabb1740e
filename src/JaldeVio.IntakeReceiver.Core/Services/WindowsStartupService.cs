/*
 * Reads and writes one value under the current user's Run key. IsEnabled only checks that the
 * value exists as a string, not where it points; SetEnabled stores the quoted process path, so a
 * path with spaces stays one command. Off Windows, IsEnabled is false and SetEnabled does nothing.
 */
using Microsoft.Win32;

namespace JaldeVio.IntakeReceiver.Core.Services;

/// <summary>
/// Launch at startup through the current user's Run key; on other systems it is not supported.
/// </summary>
public sealed class WindowsStartupService
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "JaldeVioIntakeReceiver";

    public bool IsSupported => OperatingSystem.IsWindows();

    public bool IsEnabled()
    {
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }

        using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath);
        return key?.GetValue(ValueName) is string;
    }

    public void SetEnabled(bool enabled)
    {
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        using var key = Registry.CurrentUser.CreateSubKey(RunKeyPath);
        if (enabled)
        {
            key.SetValue(ValueName, $"\"{Environment.ProcessPath}\"");
        }
        else
        {
            key.DeleteValue(ValueName, throwOnMissingValue: false);
        }
    }
}
