/*
 * Each update is a new copy made with 'with'; IsCanceled marks a failed delivery and IsCompleted a
 * saved one.
 */
namespace JaldeVio.IntakeReceiver.Core.Models;

public sealed record ReceiverTransferProgress
{
    public required string TransferId { get; init; }
    public required string FileName { get; init; }
    public long BytesReceived { get; init; }
    public long TotalBytes { get; init; }
    public bool IsCompleted { get; init; }
    public bool IsCanceled { get; init; }
}
