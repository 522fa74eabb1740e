/*
 * Two end-to-end tests over HTTP: each pairs a real service using token T1 and a new profile,
 * queues files with TestSupport.SendAsync and runs the poll loop until the expected event.
 */
using System.Security.Cryptography;
using JaldeVio.IntakeReceiver.Core.Models;
using JaldeVio.IntakeReceiver.Core.Services;
using Xunit;

namespace JaldeVio.IntakeReceiver.Tests;

public class IntakeReceiverServiceTests
{
    [Fact]
    public async Task PairsThenReceivesDecryptedFilesAndEmptiesTheQueue()
    {
        var (standIn, api) = await TestSupport.StartStandInAsync("T1");
        await using var _ = standIn;
        using var http = new HttpClient();
        var profile = TestSupport.NewProfile();
        await using var service = new IntakeReceiverService(http, api, new ProtectedIntakeKeyStore(new AppPaths(profile)));

        // PairAsync trims the spaces, so this pairs as T1.
        var pairing = await service.PairAsync(" T1 ", "Desk");
        var settings = new ReceiverAppSettings { IntakeReceiverId = pairing.ReceiverId, IntakeReceiverDeviceToken = pairing.DeviceToken, DownloadDirectory = Path.Combine(profile, "in") };
        // Both files share one name: sent in this order, the first is saved as report.txt and the
        // second as report (1).txt.
        byte[] first = RandomNumberGenerator.GetBytes(300_000), second = "second file"u8.ToArray();
        await TestSupport.SendAsync(http, api, pairing.ReceiverId, "report.txt", first);
        await TestSupport.SendAsync(http, api, pairing.ReceiverId, "report.txt", second);
        var saved = 0;
        // Interlocked, because DownloadSaved fires on the loop's thread-pool thread.
        service.DownloadSaved += _ => Interlocked.Increment(ref saved);

        await service.StartAsync(settings);
        await TestSupport.WaitUntilAsync(() => saved == 2);
        await service.StopAsync();

        Assert.Equal(first, File.ReadAllBytes(Path.Combine(settings.DownloadDirectory, "report.txt")));
        Assert.Equal(second, File.ReadAllBytes(Path.Combine(settings.DownloadDirectory, "report (1).txt")));
        // An empty queue shows both DELETE acknowledgements went through.
        Assert.Equal("[]", await TestSupport.QueueAsync(http, api, settings));
        // T1 was consumed by the first pairing; the refusal text comes from the server's error
        // body.
        var refused = await Assert.ThrowsAsync<HttpRequestException>(() => service.PairAsync("T1", "Other"));
        Assert.Contains("already been used", refused.Message);
    }

    [Fact]
    public async Task RefusesAWrongDeviceTokenAndFailsADeliveryItCannotDecrypt()
    {
        var (standIn, api) = await TestSupport.StartStandInAsync("T1");
        await using var _ = standIn;
        using var http = new HttpClient();
        var keyStore = new ProtectedIntakeKeyStore(new AppPaths(TestSupport.NewProfile()));
        await using var service = new IntakeReceiverService(http, api, keyStore);
        var pairing = await service.PairAsync("T1", "Desk");
        var settings = new ReceiverAppSettings { IntakeReceiverId = pairing.ReceiverId, IntakeReceiverDeviceToken = "wrong" };

        // The first listing is refused, so StartAsync throws and no loop starts.
        await Assert.ThrowsAsync<HttpRequestException>(() => service.StartAsync(settings));

        // The same settings object is changed; SendAsync reads it on every request.
        settings.IntakeReceiverDeviceToken = pairing.DeviceToken;
        settings.DownloadDirectory = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        // Replacing the stored key after pairing leaves the server encrypting for a public key
        // whose private half is gone, so decryption fails.
        await keyStore.SaveAsync(IntakeReceiverCrypto.CreateKeyPair());
        await TestSupport.SendAsync(http, api, pairing.ReceiverId, "secret.pdf", [1, 2, 3]);
        ReceiverTransferProgress? last = null;
        string? message = null;
        service.TransferProgressChanged += progress => last = progress;
        service.DiagnosticMessage += text => message = text;

        await service.StartAsync(settings);
        await TestSupport.WaitUntilAsync(() => last is { IsCanceled: true });
        await service.StopAsync();

        Assert.StartsWith("secret.pdf: ", message);
        // The folder is created only after decryption, so it never appears.
        Assert.False(Directory.Exists(settings.DownloadDirectory));
        // Not acknowledged, so the delivery is still queued.
        Assert.Contains("secret.pdf", await TestSupport.QueueAsync(http, api, settings));
    }
}
