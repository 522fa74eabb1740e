using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using JaldeVio.IntakeReceiver.App.ViewModels;

namespace JaldeVio.IntakeReceiver.App.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        Opened += OnFirstOpened;
    }

    /// <summary>
    /// Loads the settings once, when the window first opens; with "keep window hidden" it then
    /// goes to the tray.
    /// </summary>
    private async void OnFirstOpened(object? sender, EventArgs e)
    {
        Opened -= OnFirstOpened;
        if (DataContext is not MainWindowViewModel viewModel)
        {
            return;
        }

        await viewModel.InitializeAsync();
        if (viewModel.KeepWindowHidden)
        {
            (Application.Current as App)?.HideMainWindow();
        }
    }

    /// <summary>
    /// Closing hides the window to the tray; only the tray's Exit ends the app.
    /// </summary>
    protected override void OnClosing(WindowClosingEventArgs e)
    {
        if (Application.Current is App { CanCloseMainWindow: false } app)
        {
            e.Cancel = true;
            app.HideMainWindow();
        }

        base.OnClosing(e);
    }

    private async void OnBrowseClick(object? sender, RoutedEventArgs e)
    {
        var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions { Title = "Choose the download folder" });
        if (folders.Count > 0 && folders[0].TryGetLocalPath() is { } path && DataContext is MainWindowViewModel viewModel)
        {
            viewModel.SetDownloadDirectory(path);
        }
    }
}
