/*
 * Wires the desktop app together at startup. It builds the settings, key, startup, receiver and
 * update services, hands them to the main window's view model, and adds a tray icon next to the
 * window. Shutdown is explicit, so closing or hiding the window does not end the process. The
 * window is shown or hidden from the tray, and only ExitAsync stops the view model and ends the
 * app. CanCloseMainWindow exposes the exit flag that ExitAsync sets.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Platform;
using JaldeVio.IntakeReceiver.App.ViewModels;
using JaldeVio.IntakeReceiver.App.Views;
using JaldeVio.IntakeReceiver.Core.Models;
using JaldeVio.IntakeReceiver.Core.Services;
using System;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace JaldeVio.IntakeReceiver.App;

public class App : Avalonia.Application
{
    private IClassicDesktopStyleApplicationLifetime? _desktop;
    private MainWindow? _mainWindow;
    private MainWindowViewModel? _viewModel;
    private TrayIcon? _trayIcon;
    /// <summary>
    /// Becomes true only inside ExitAsync and is read through CanCloseMainWindow.
    /// </summary>
    private bool _allowExit;
    /// <summary>
    /// Makes ExitAsync run its shutdown sequence at most once, even if Exit is clicked repeatedly.
    /// </summary>
    private bool _isExiting;

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            _desktop = desktop;
            // With OnExplicitShutdown the process outlives its windows, and only the
            // _desktop.Shutdown call in ExitAsync ends it.
            desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;

            AppPaths paths = new();
            ApiOptions api = new();
            // This single HttpClient is shared by the receiver service and the update service.
            HttpClient apiClient = new();
            JsonSettingsStore settingsStore = new(paths);
            ProtectedIntakeKeyStore keyStore = new(paths);
            WindowsStartupService startupService = new();
            IntakeReceiverService receiverService = new(apiClient, api, keyStore);
            UpdateService updateService = new(apiClient, new UpdateOptions
            {
                ManifestUrl = GetUpdateManifestUrl()
            });
            // When the lifetime gives no command-line arguments, an empty array is passed instead.
            _viewModel = new MainWindowViewModel(settingsStore, startupService, receiverService, updateService, desktop.Args ?? Array.Empty<string>());
            _mainWindow = new MainWindow
            {
                DataContext = _viewModel
            };

            desktop.MainWindow = _mainWindow;
            CreateTrayIcon();
        }

        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// Chooses the update manifest by operating system and, on macOS, by process architecture. For
    /// example, an Arm64 Mac gets the "macos-arm64" manifest, while platforms other than Windows
    /// and macOS get an empty string.
    /// </summary>
    private static string GetUpdateManifestUrl()
    {
        if (OperatingSystem.IsWindows())
        {
            return "https://downloads.example/updates/intake-receiver/windows.json";
        }

        if (OperatingSystem.IsMacOS())
        {
            string runtimeId = RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ? "macos-arm64" : "macos-x64";
            return $"https://downloads.example/updates/intake-receiver/{runtimeId}.json";
        }

        return string.Empty;
    }

    internal bool CanCloseMainWindow => _allowExit;

    internal void ShowMainWindow()
    {
        if (_mainWindow is null)
        {
            return;
        }

        // Puts back the taskbar entry that HideMainWindow removed, and sets a minimized window
        // back to Normal before activating it.
        _mainWindow.ShowInTaskbar = true;
        _mainWindow.Show();
        if (_mainWindow.WindowState == WindowState.Minimized)
        {
            _mainWindow.WindowState = WindowState.Normal;
        }

        _mainWindow.Activate();
    }

    internal void HideMainWindow()
    {
        if (_mainWindow is null)
        {
            return;
        }

        // Hiding also removes the taskbar entry, which leaves the tray icon as the way to bring
        // the window back.
        _mainWindow.ShowInTaskbar = false;
        _mainWindow.Hide();
    }

    internal async Task ExitAsync()
    {
        if (_isExiting)
        {
            return;
        }

        // Both flags are set before any await, so a second call made while ShutdownAsync is still
        // pending returns at once.
        _isExiting = true;
        _allowExit = true;
        if (_trayIcon is not null)
        {
            // The tray icon is hidden before the view model is shut down.
            _trayIcon.IsVisible = false;
        }

        if (_viewModel is not null)
        {
            await _viewModel.ShutdownAsync();
        }

        // _desktop stays null when the lifetime is not a classic desktop one, and then no shutdown
        // call is made.
        _desktop?.Shutdown();
    }

    private void CreateTrayIcon()
    {
        NativeMenu menu = new();
        NativeMenuItem open = new("Open");
        open.Click += (_, _) => ShowMainWindow();
        menu.Items.Add(open);

        NativeMenuItem start = new("Start");
        start.Click += (_, _) =>
        {
            // Start and Stop run their commands only when CanExecute allows it, so a click that is
            // not currently allowed is ignored.
            if (_viewModel?.StartReceiverCommand.CanExecute(null) == true)
            {
                _viewModel.StartReceiverCommand.Execute(null);
            }
        };
        menu.Items.Add(start);

        NativeMenuItem stop = new("Stop");
        stop.Click += (_, _) =>
        {
            if (_viewModel?.StopReceiverCommand.CanExecute(null) == true)
            {
                _viewModel.StopReceiverCommand.Execute(null);
            }
        };
        menu.Items.Add(stop);
        menu.Items.Add(new NativeMenuItemSeparator());

        NativeMenuItem exit = new("Exit");
        exit.Click += async (_, _) => await ExitAsync();
        menu.Items.Add(exit);

        _trayIcon = new TrayIcon
        {
            ToolTipText = "Filevia Receiver",
            Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://JaldeVio.IntakeReceiver.App/Assets/jaldevio.ico"))),
            Menu = menu,
            IsVisible = true
        };
        // Clicking the tray icon itself opens the window, the same as the Open menu item.
        _trayIcon.Clicked += (_, _) => ShowMainWindow();
    }
}
