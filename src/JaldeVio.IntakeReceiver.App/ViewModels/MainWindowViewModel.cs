/*
 * View model for the receiver's main window. It loads saved settings, pairs the device with a
 * one-time token, starts and stops the receiver service, checks for updates, and lists in-flight
 * transfers and saved files. Every receiver service event is posted to the Avalonia UI dispatcher
 * before it touches bound properties or collections. InitializeAsync must finish before preference
 * edits are persisted; after that, edits queue a 300 ms debounced save. ShutdownAsync flushes any
 * pending save, then stops and disposes the receiver. A single mutable _settings object is shared
 * by the pairing, start, auto-save and shutdown paths.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Reflection;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JaldeVio.IntakeReceiver.Core.Models;
using JaldeVio.IntakeReceiver.Core.Services;

namespace JaldeVio.IntakeReceiver.App.ViewModels;

public sealed partial class MainWindowViewModel : ViewModelBase
{
    private readonly JsonSettingsStore _settingsStore;
    private readonly WindowsStartupService _startupService;
    private readonly IntakeReceiverService _receiverService;
    private readonly UpdateService _updateService;
    /// <summary>
    /// Source for the most recent pending debounced save. It is replaced on every queue, so any
    /// earlier pending save is canceled.
    /// </summary>
    private CancellationTokenSource? _autoSaveCts;
    /// <summary>
    /// The same instance is mutated and saved by PairAsync and SaveSettingsCoreAsync, and it is
    /// handed to the receiver service on start.
    /// </summary>
    private ReceiverAppSettings _settings = new();
    /// <summary>
    /// Set only when InitializeAsync completes without throwing. Until then, neither auto-save nor
    /// the shutdown save runs.
    /// </summary>
    private bool _isInitialized;
    /// <summary>
    /// True while InitializeAsync copies loaded values into properties, so those assignments do not
    /// queue auto-saves.
    /// </summary>
    private bool _isLoading;

    /// <summary>
    /// Switches between the setup and receiver panels and re-evaluates whether start and stop are
    /// allowed.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSetupVisible))]
    [NotifyPropertyChangedFor(nameof(IsReceiverVisible))]
    [NotifyCanExecuteChangedFor(nameof(StartReceiverCommand))]
    [NotifyCanExecuteChangedFor(nameof(StopReceiverCommand))]
    private bool isPaired;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(PairCommand))]
    [NotifyCanExecuteChangedFor(nameof(StartReceiverCommand))]
    [NotifyCanExecuteChangedFor(nameof(StopReceiverCommand))]
    private bool isBusy;

    [ObservableProperty]
    private bool launchAtStartup;

    [ObservableProperty]
    private bool keepWindowHidden;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(StartReceiverCommand))]
    [NotifyCanExecuteChangedFor(nameof(StopReceiverCommand))]
    private bool isOnline;

    /// <summary>
    /// A forced update blocks pairing and starting, but the receiver can still be stopped.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(PairCommand))]
    [NotifyCanExecuteChangedFor(nameof(StartReceiverCommand))]
    private bool isForceUpdate;

    [ObservableProperty]
    private bool isUpdateAvailable;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(PairCommand))]
    private string receiverName = string.Empty;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(PairCommand))]
    private string pairingToken = string.Empty;

    [ObservableProperty]
    private string downloadDirectory = string.Empty;

    [ObservableProperty]
    private bool startAfterPairing = true;

    [ObservableProperty]
    private string statusTitle = "Filevia receiver";

    [ObservableProperty]
    private string statusDetail = "Ready for setup.";

    [ObservableProperty]
    private string lastError = string.Empty;

    [ObservableProperty]
    private string updateTitle = string.Empty;

    [ObservableProperty]
    private string updateMessage = string.Empty;

    [ObservableProperty]
    private string updateDownloadUrl = string.Empty;

    public ObservableCollection<ActiveTransferItem> ActiveTransfers { get; } = [];

    public ObservableCollection<ReceivedFileItem> ReceivedFiles { get; } = [];

    public MainWindowViewModel(
        JsonSettingsStore settingsStore,
        WindowsStartupService startupService,
        IntakeReceiverService receiverService,
        UpdateService updateService,
        IReadOnlyList<string> startupArgs)
    {
        _settingsStore = settingsStore;
        _startupService = startupService;
        _receiverService = receiverService;
        _updateService = updateService;

        // Handlers only post work to the UI thread, so bound properties and collections change on
        // the dispatcher.
        _receiverService.DiagnosticMessage += message => Dispatcher.UIThread.Post(() =>
        {
            StatusDetail = message;
        });
        _receiverService.ConnectionChanged += online => Dispatcher.UIThread.Post(() =>
        {
            IsOnline = online;
            // Uses the current ReceiverName, so the title follows a rename that happened after the
            // connection changed.
            StatusTitle = ReceiverName + " " + (online ? "online" : "offline");
        });
        _receiverService.DownloadSaved += path => Dispatcher.UIThread.Post(() => AddReceivedFile(path));
        _receiverService.TransferProgressChanged += progress => Dispatcher.UIThread.Post(() => ApplyProgress(progress));

        // Accepts either "--intake-pairing-token value" or "--intake-pairing-token=value". A blank
        // value leaves the token field empty.
        var pairingToken = ReadArgument(startupArgs, "--intake-pairing-token");
        if (!string.IsNullOrWhiteSpace(pairingToken))
        {
            PairingToken = pairingToken;
        }
    }

    public string VersionText => "Version " + GetVersion();

    public bool HasActiveTransfers => ActiveTransfers.Count > 0;

    public bool HasReceivedFiles => ReceivedFiles.Count > 0;

    public bool IsSetupVisible => !IsPaired;

    public bool IsReceiverVisible => IsPaired;

    public bool IsWindowsStartupSupported => _startupService.IsSupported;

    /// <summary>
    /// Example: 0 gives "0 files", 1 gives "1 file", 3 gives "3 files".
    /// </summary>
    public string ReceivedFileCountText => ReceivedFiles.Count != 1 ? $"{ReceivedFiles.Count} files" : "1 file";

    /// <summary>Carrega settings, recebo o nome/status e, se paired, inicia o receiver automaticamente.</summary>
    public async Task InitializeAsync()
    {
        IsBusy = true;
        _isLoading = true;
        try
        {
            _settings = await _settingsStore.LoadAsync();
            DownloadDirectory = _settings.DownloadDirectory;
            ReceiverName = _settings.IntakeReceiverDisplayName ?? string.Empty;
            // When the startup service is supported, its reported state wins over the stored flag.
            LaunchAtStartup = _startupService.IsSupported ? _startupService.IsEnabled() : _settings.LaunchAtStartup;
            KeepWindowHidden = _settings.KeepWindowHidden;
            // Counts as paired only when both a receiver id and a non-blank device token were
            // saved.
            IsPaired = _settings.IntakeReceiverId is not null && !string.IsNullOrWhiteSpace(_settings.IntakeReceiverDeviceToken);
            StatusTitle = IsPaired ? "Paired as " + ReceiverName : "Pair Filevia receiver";
            StatusDetail = IsPaired
                ? "Start the receiver to automatically download and decrypt Filevia files."
                : "Enter the receiver name and paste the one-time token from the invitation.";
            // The update check runs before auto-start, so a forced update can prevent the receiver
            // from starting.
            await CheckForUpdatesAsync();

            if (IsPaired && StartAfterPairing && !IsForceUpdate)
            {
                await StartReceiverAsync();
            }

            // If loading or starting throws, this line is skipped and auto-save stays disabled for
            // the session.
            _isInitialized = true;
        }
        finally
        {
            _isLoading = false;
            IsBusy = false;
        }
    }

    /// <summary>
    /// On success, stores the credentials and preferences returned by the service, applies the
    /// startup setting and clears the token. On any exception, shows the message and leaves
    /// IsPaired unchanged.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanPair))]
    private async Task PairAsync()
    {
        IsBusy = true;
        LastError = string.Empty;
        try
        {
            var result = await _receiverService.PairAsync(PairingToken, ReceiverName);
            _settings.IntakeReceiverId = result.ReceiverId;
            _settings.IntakeReceiverDeviceToken = result.DeviceToken;
            _settings.IntakeReceiverDisplayName = result.DisplayName;
            _settings.IntakeReceiverKeyFingerprint = result.KeyFingerprint;
            _settings.DownloadDirectory = DownloadDirectory;
            _settings.LaunchAtStartup = LaunchAtStartup;
            _settings.KeepWindowHidden = KeepWindowHidden;
            // Gateway uploads are forced off on every save path.
            _settings.DownloadGatewayUploads = false;
            await _settingsStore.SaveAsync(_settings);
            if (_startupService.IsSupported) _startupService.SetEnabled(LaunchAtStartup);

            ReceiverName = result.DisplayName;
            // The token is cleared after use, which also makes CanPair false until a new token is
            // entered.
            PairingToken = string.Empty;
            IsPaired = true;
            StatusTitle = "Paired as " + ReceiverName;
            StatusDetail = "Receiver paired. It can now receive encrypted Filevia deliveries.";

            if (StartAfterPairing)
            {
                await StartReceiverAsync();
            }
        }
        catch (Exception ex)
        {
            LastError = ex.Message;
            StatusTitle = "Pairing failed";
            StatusDetail = "Check the invitation link or ask for a new receiver invitation.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Requires a non-blank name and token, no operation in progress, and no forced update.
    /// </summary>
    private bool CanPair() => !IsBusy && !IsForceUpdate && !string.IsNullOrWhiteSpace(ReceiverName) && !string.IsNullOrWhiteSpace(PairingToken);

    [RelayCommand(CanExecute = nameof(CanStartReceiver))]
    private async Task StartReceiverAsync()
    {
        // InitializeAsync and PairAsync call this directly, bypassing CanExecute, so pairing is
        // checked again here.
        if (!IsPaired) return;
        IsBusy = true;
        try
        {
            // Saving first ensures the service receives the current trimmed directory and name.
            await SaveSettingsCoreAsync();
            IsOnline = false;
            StatusTitle = "Connecting " + ReceiverName + "...";
            StatusDetail = "Checking the connection to Filevia.";
            // IsOnline becomes true only through the ConnectionChanged event, not when this call
            // returns.
            await _receiverService.StartAsync(_settings);
        }
        catch (Exception ex)
        {
            LastError = ex.Message;
            IsOnline = false;
            StatusTitle = "Receiver failed";
            StatusDetail = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    private bool CanStartReceiver() => IsPaired && !IsOnline && !IsBusy && !IsForceUpdate;

    [RelayCommand(CanExecute = nameof(CanStopReceiver))]
    private async Task StopReceiverAsync()
    {
        IsBusy = true;
        try
        {
            // This method has no catch, so a failure from StopAsync propagates after IsBusy is
            // cleared.
            await _receiverService.StopAsync();
            IsOnline = false;
            StatusTitle = ReceiverName + " stopped";
            StatusDetail = "Start the receiver when this device should accept Filevia files.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Stop is allowed only while paired, online and not busy; it ignores forced updates.
    /// </summary>
    private bool CanStopReceiver() => IsPaired && IsOnline && !IsBusy;

    [RelayCommand]
    private void DownloadUpdate()
    {
        // Does nothing when no update URL has been recorded.
        if (string.IsNullOrWhiteSpace(UpdateDownloadUrl))
        {
            return;
        }

        // Shell execution lets the operating system open the URL with its default handler.
        Process.Start(new ProcessStartInfo
        {
            FileName = UpdateDownloadUrl,
            UseShellExecute = true
        });
    }

    /// <summary>
    /// A null result means no update. Any exception is swallowed, leaving the update properties at
    /// their previous values.
    /// </summary>
    private async Task CheckForUpdatesAsync()
    {
        try
        {
            var update = await _updateService.CheckAsync(GetVersion());
            if (update is null)
            {
                return;
            }

            IsUpdateAvailable = true;
            IsForceUpdate = update.IsForceUpdate;
            UpdateDownloadUrl = update.SetupUrl;
            UpdateTitle = update.IsForceUpdate
                ? "Update required: version " + update.LatestVersion
                : "Update available: version " + update.LatestVersion;
            UpdateMessage = string.IsNullOrWhiteSpace(update.ReleaseNotes)
                ? "Download and install the newest Filevia Receiver."
                : update.ReleaseNotes;

            // Only a forced update overwrites the status text; an optional update is shown through
            // the update properties alone.
            if (update.IsForceUpdate)
            {
                StatusTitle = "Update required";
                StatusDetail = "Install the newest version before this receiver can continue.";
            }
        }
        catch
        {
            // Updates are advisory. Offline receivers can still run the paired flow.
        }
    }

    [RelayCommand]
    private void ClearReceivedFiles()
    {
        ReceivedFiles.Clear();
        // Clearing the collection does not raise the derived properties, so both are raised by
        // hand.
        OnPropertyChanged(nameof(HasReceivedFiles));
        OnPropertyChanged(nameof(ReceivedFileCountText));
    }

    public async Task ShutdownAsync()
    {
        // Cancels a pending debounced save so it cannot run after or alongside the direct save
        // below.
        _autoSaveCts?.Cancel();
        // Skipped before initialization completes and while another operation holds IsBusy.
        if (_isInitialized && !IsBusy)
        {
            // Garante que as preferências não se percam, mesmo se a janela fecha
            // logo após uma mudança que ainda estava na debounce.
            await SaveSettingsCoreAsync();
        }
        await _receiverService.StopAsync();
        await _receiverService.DisposeAsync();
    }

    public void SetDownloadDirectory(string? directory)
    {
        // A null argument keeps the current directory.
        DownloadDirectory = directory ?? DownloadDirectory;
    }

    private async Task SaveSettingsCoreAsync()
    {
        // Name and directory are trimmed only when stored; the bound properties keep their
        // untrimmed text.
        _settings.DownloadDirectory = DownloadDirectory.Trim();
        _settings.IntakeReceiverDisplayName = ReceiverName.Trim();
        _settings.LaunchAtStartup = LaunchAtStartup;
        _settings.KeepWindowHidden = KeepWindowHidden;
        // Start-after-login is always written as true, whatever the other preferences are.
        _settings.StartReceiverAfterLogin = true;
        _settings.DownloadGatewayUploads = false;
        await _settingsStore.SaveAsync(_settings);
        if (_startupService.IsSupported) _startupService.SetEnabled(LaunchAtStartup);
    }

    private void QueueAutoSave()
    {
        // Nothing is saved before initialization, during loading, or while unpaired, because
        // settings are first written by PairAsync.
        if (!_isInitialized || _isLoading || !IsPaired) return;

        // Debounce: three edits within 300 ms cancel the first two waits, so only one save runs.
        _autoSaveCts?.Cancel();
        var cts = new CancellationTokenSource();
        _autoSaveCts = cts;

        _ = Task.Run(async () =>
        {
            try
            {
                // A cancellation during the delay throws OperationCanceledException, which is
                // caught below.
                await Task.Delay(300, cts.Token);
                await Dispatcher.UIThread.InvokeAsync(async () =>
                {
                    // Checks again on the UI thread, because a cancel can arrive after the delay
                    // ends. The save is also dropped while busy.
                    if (cts.IsCancellationRequested || IsBusy) return;
                    await SaveSettingsCoreAsync();
                });
            }
            catch (OperationCanceledException)
            {
            }
        });
    }

    partial void OnReceiverNameChanged(string value)
    {
        QueueAutoSave();
        // Only updates the title while online, so the offline or paired status text is not
        // replaced.
        if (IsOnline && !string.IsNullOrWhiteSpace(value))
        {
            StatusTitle = value.Trim() + " online";
        }
    }

    partial void OnDownloadDirectoryChanged(string value) => QueueAutoSave();

    partial void OnLaunchAtStartupChanged(bool value) => QueueAutoSave();

    partial void OnKeepWindowHiddenChanged(bool value) => QueueAutoSave();

    private void ApplyProgress(ReceiverTransferProgress progress)
    {
        // Transfers are matched by id. The first progress report for an id creates the row using
        // its file name.
        var item = ActiveTransfers.FirstOrDefault(x => x.TransferId == progress.TransferId);
        if (item is null)
        {
            item = new ActiveTransferItem { TransferId = progress.TransferId, FileName = progress.FileName };
            ActiveTransfers.Add(item);
        }

        item.BytesReceived = progress.BytesReceived;
        item.TotalBytes = progress.TotalBytes;
        item.IsCompleted = progress.IsCompleted;
        item.IsCanceled = progress.IsCanceled;
        // Raised on every report because the count may have changed when a row was added.
        OnPropertyChanged(nameof(HasActiveTransfers));

        if (progress.IsCompleted || progress.IsCanceled)
        {
            // Finished or canceled rows stay visible for 2.5 seconds, then are removed on the UI
            // thread.
            _ = Task.Delay(2500).ContinueWith(_ => Dispatcher.UIThread.Post(() =>
            {
                ActiveTransfers.Remove(item);
                OnPropertyChanged(nameof(HasActiveTransfers));
            }));
        }
    }

    private void AddReceivedFile(string path)
    {
        // Inserted at index 0 so the newest file appears first. The timestamp is local time at the
        // moment the UI thread handles the event.
        ReceivedFiles.Insert(0, new ReceivedFileItem
        {
            FileName = Path.GetFileName(path),
            FolderPath = Path.GetDirectoryName(path) ?? string.Empty,
            ReceivedAtLabel = DateTime.Now.ToString("yyyy-MM-dd HH:mm")
        });
        OnPropertyChanged(nameof(HasReceivedFiles));
        OnPropertyChanged(nameof(ReceivedFileCountText));
    }

    private static string GetVersion()
    {
        // Prefers the informational version, falls back to the three-part assembly version, and
        // finally to "0.1.0".
        var info = Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        info ??= Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.1.0";
        // Drops build metadata after '+'. Example: "1.4.2+abc123" becomes "1.4.2".
        return info.Split('+', 2)[0];
    }

    /// <summary>
    /// Matches names case-insensitively and returns the first hit. Example: ["--x", "v"] and
    /// ["--x=v"] both give "v". A bare flag in last position has no value and is skipped.
    /// </summary>
    private static string? ReadArgument(IReadOnlyList<string> args, string name)
    {
        for (var index = 0; index < args.Count; index++)
        {
            var arg = args[index];
            if (arg.Equals(name, StringComparison.OrdinalIgnoreCase) && index + 1 < args.Count)
            {
                return args[index + 1];
            }

            if (arg.StartsWith(name + "=", StringComparison.OrdinalIgnoreCase))
            {
                return arg[(name.Length + 1)..];
            }
        }

        return null;
    }
}
