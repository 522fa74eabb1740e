/*
 * Drives MainWindowViewModel headlessly through pairing, receiving, stopping, relaunching and
 * update checks. Create builds each view model from real services over a temporary profile
 * directory, so settings, the stored intake key and received files land on disk where the tests
 * can inspect them. Status text changes asynchronously, so the tests poll it with
 * TestSupport.WaitUntilAsync instead of asserting right after a command.
 */
using Avalonia.Headless.XUnit;
using JaldeVio.IntakeReceiver.App.ViewModels;
using JaldeVio.IntakeReceiver.App.Views;
using JaldeVio.IntakeReceiver.Core.Models;
using JaldeVio.IntakeReceiver.Core.Services;
using Xunit;

namespace JaldeVio.IntakeReceiver.Tests;

public class MainWindowViewModelTests
{
    /// <summary>
    /// Paths come only from the profile, so two view models given the same profile share one
    /// settings file and key file, which is how the second test checks a relaunch.
    /// </summary>
    private static MainWindowViewModel Create(string profile, HttpClient http, ApiOptions api, UpdateOptions? update = null, params string[] args)
    {
        var paths = new AppPaths(profile);
        return new MainWindowViewModel(new JsonSettingsStore(paths), new WindowsStartupService(),
            new IntakeReceiverService(http, api, new ProtectedIntakeKeyStore(paths)), new UpdateService(http, update ?? new UpdateOptions()), args);
    }

    [AvaloniaFact]
    public async Task WindowOpensOnTheSetupViewAndTakesThePairingTokenInEitherArgumentForm()
    {
        using var http = new HttpClient();
        var spaced = Create(TestSupport.NewProfile(), http, new ApiOptions(), null, "--intake-pairing-token", "abc");
        // The token is expected to be read here from the single --name=value form with different
        // letter case, giving the same "abc" as the spaced form.
        var joined = Create(TestSupport.NewProfile(), http, new ApiOptions(), null, "--Intake-Pairing-Token=abc");
        new MainWindow { DataContext = spaced }.Show();

        await TestSupport.WaitUntilAsync(() => spaced.StatusTitle == "Pair Filevia receiver");
        Assert.True(spaced.IsSetupVisible);
        Assert.Equal(("abc", "abc"), (spaced.PairingToken, joined.PairingToken));
        // A token alone leaves pairing disabled; the receiver name must also be set before the
        // command can run.
        Assert.False(spaced.PairCommand.CanExecute(null));
        spaced.ReceiverName = "Desk";
        Assert.True(spaced.PairCommand.CanExecute(null));
    }

    [AvaloniaFact]
    public async Task PairsReceivesStopsSavesEditsAndStartsByItselfNextTime()
    {
        // The server is started accepting the pairing token T1, which the last part of this test
        // expects to work only for the first device.
        var (standIn, api) = await TestSupport.StartStandInAsync("T1");
        await using var _ = standIn;
        using var http = new HttpClient();
        var profile = TestSupport.NewProfile();
        var viewModel = Create(profile, http, api);
        await viewModel.InitializeAsync();
        viewModel.ReceiverName = "Desk";
        viewModel.PairingToken = "T1";
        viewModel.DownloadDirectory = Path.Combine(profile, "in");
        viewModel.SetDownloadDirectory(null);

        await viewModel.PairCommand.ExecuteAsync(null);
        await TestSupport.WaitUntilAsync(() => viewModel.StatusTitle == "Desk online");
        var settings = await new JsonSettingsStore(new AppPaths(profile)).LoadAsync();
        // Pairing must have written the device key file under the profile before any delivery is
        // sent.
        Assert.True(File.Exists(Path.Combine(profile, "intake-key.dat")));
        // The receiver id is read back from saved settings, so a successful send also shows that
        // pairing persisted it.
        await TestSupport.SendAsync(http, api, settings.IntakeReceiverId!, "a.txt", "hello"u8.ToArray());
        await TestSupport.WaitUntilAsync(() => viewModel.ReceivedFileCountText == "1 file");
        Assert.Equal("hello", File.ReadAllText(Path.Combine(profile, "in", "a.txt")));

        await viewModel.StopReceiverCommand.ExecuteAsync(null);
        Assert.Equal("Desk stopped", viewModel.StatusTitle);
        viewModel.KeepWindowHidden = true;
        // Settings are saved after the property change rather than inside it, so the test waits
        // for the JSON text to appear instead of reading the file once.
        await TestSupport.WaitUntilAsync(() => File.ReadAllText(Path.Combine(profile, "settings.json")).Contains("\"keepWindowHidden\": true"));
        viewModel.ClearReceivedFilesCommand.Execute(null);
        Assert.Equal("0 files", viewModel.ReceivedFileCountText);
        await viewModel.ShutdownAsync();

        // No token argument is passed, so reaching "Desk online" shows the saved pairing alone
        // restarts the receiver.
        var nextLaunch = Create(profile, http, api);
        await nextLaunch.InitializeAsync();
        await TestSupport.WaitUntilAsync(() => nextLaunch.StatusTitle == "Desk online");
        Assert.True(nextLaunch.KeepWindowHidden);
        await nextLaunch.ShutdownAsync();

        // A fresh profile reuses T1; the server rejects the spent token, and the view model must
        // report the error and stay unpaired.
        var secondDevice = Create(TestSupport.NewProfile(), http, api, null, "--intake-pairing-token", "T1");
        await secondDevice.InitializeAsync();
        secondDevice.ReceiverName = "Other";
        await secondDevice.PairCommand.ExecuteAsync(null);
        Assert.Equal("Pairing failed", secondDevice.StatusTitle);
        Assert.Contains("already been used", secondDevice.LastError);
        Assert.False(secondDevice.IsPaired);
    }

    [AvaloniaFact]
    public async Task AForcedUpdateBlocksPairing()
    {
        // The manifest offers a version far above the running one with the force flag set.
        using var http = new HttpClient(new CoreTests.ManifestHandler("""{"latestVersion":"999.0.0","setupUrl":"https://downloads.test/setup","isForceUpdate":true}"""));
        var viewModel = Create(TestSupport.NewProfile(), http, new ApiOptions(), new UpdateOptions { ManifestUrl = "https://downloads.test/windows.json" }, "--intake-pairing-token", "T1");
        await viewModel.InitializeAsync();
        viewModel.ReceiverName = "Desk";

        Assert.Equal(("Update required", "Update required: version 999.0.0"), (viewModel.StatusTitle, viewModel.UpdateTitle));
        Assert.False(viewModel.PairCommand.CanExecute(null));
    }
}
