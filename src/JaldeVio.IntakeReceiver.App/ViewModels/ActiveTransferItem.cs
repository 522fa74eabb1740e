using Avalonia.Threading;

namespace JaldeVio.IntakeReceiver.App.ViewModels;

/// <summary>
/// View model for displaying an active file transfer in the UI.
/// </summary>
public sealed class ActiveTransferItem : ViewModelBase
{
    private long _bytesReceived;
    private long _totalBytes;
    private bool _isCompleted;
    private bool _isCanceled;

    /// <summary>
    /// Gets the unique transfer identifier.
    /// </summary>
    public required string TransferId { get; init; }

    /// <summary>
    /// Gets the file name being transferred.
    /// </summary>
    public required string FileName { get; init; }

    /// <summary>
    /// Gets the number of bytes received so far.
    /// </summary>
    public long BytesReceived
    {
        get => _bytesReceived;
        set
        {
            if (SetProperty(ref _bytesReceived, value))
            {
                // Derived properties have no backing field, so bindings refresh only through these
                // notifications.
                OnPropertyChanged(nameof(ProgressPercent));
                OnPropertyChanged(nameof(ProgressText));
                OnPropertyChanged(nameof(StatusText));
            }
        }
    }

    /// <summary>
    /// Gets the total size of the file in bytes.
    /// </summary>
    public long TotalBytes
    {
        get => _totalBytes;
        set
        {
            if (SetProperty(ref _totalBytes, value))
            {
                OnPropertyChanged(nameof(ProgressPercent));
                OnPropertyChanged(nameof(ProgressText));
            }
        }
    }

    /// <summary>
    /// Gets whether the transfer has completed successfully.
    /// </summary>
    public bool IsCompleted
    {
        get => _isCompleted;
        set
        {
            if (SetProperty(ref _isCompleted, value))
            {
                OnPropertyChanged(nameof(StatusText));
            }
        }
    }

    /// <summary>
    /// Gets whether the transfer has been canceled or failed.
    /// </summary>
    public bool IsCanceled
    {
        get => _isCanceled;
        set
        {
            if (SetProperty(ref _isCanceled, value))
            {
                OnPropertyChanged(nameof(StatusText));
            }
        }
    }

    /// <summary>
    /// Gets the progress percentage (0-100).
    /// </summary>
    public double ProgressPercent
    {
        get
        {
            // A zero or negative total yields 0 instead of a division by zero.
            if (TotalBytes > 0)
            {
                // Multiplying by 100.0 makes the division floating point, so 512 of 2048 gives 25.
                // The clamp keeps the result within 0–100 even if the received count runs past the
                // total.
                return Math.Clamp((BytesReceived * 100.0) / TotalBytes, 0, 100);
            }

            return 0;
        }
    }

    /// <summary>
    /// Gets the formatted progress text.
    /// </summary>
    public string ProgressText => $"{ProgressPercent:0}%";

    /// <summary>
    /// Gets the status text.
    /// </summary>
    public string StatusText => IsCanceled ? "Failed" : IsCompleted ? "Received" : "Receiving";
}
