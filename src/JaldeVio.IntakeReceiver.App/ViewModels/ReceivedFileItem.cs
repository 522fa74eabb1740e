namespace JaldeVio.IntakeReceiver.App.ViewModels;

/// <summary>
/// A saved file in the received-files list.
/// </summary>
public sealed class ReceivedFileItem
{
    public required string FileName { get; init; }

    public required string FolderPath { get; init; }

    public required string ReceivedAtLabel { get; init; }
}
