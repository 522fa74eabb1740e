/*
 * Pairs the device by registering a freshly made key pair, then receives deliveries in a polling
 * loop. StartAsync stops any earlier run, loads the stored key and makes one listing request on
 * the caller's task, so a refusal throws there; the loop then runs on the thread pool until
 * StopAsync. Each pass receives listed deliveries one by one: download into memory, decrypt, save
 * under a free name, then DELETE to acknowledge. Events after start come from the loop's thread.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using JaldeVio.IntakeReceiver.Core.Models;

namespace JaldeVio.IntakeReceiver.Core.Services;

/// <summary>
/// Pairs this device with Filevia, then polls for encrypted deliveries, decrypts them and saves
/// them in the download folder.
/// </summary>
public sealed class IntakeReceiverService(HttpClient httpClient, ApiOptions api, ProtectedIntakeKeyStore keyStore) : IAsyncDisposable
{
    private const string OnlineMessage = "Connected to Filevia. Waiting for encrypted deliveries.";
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(3);
    /// <summary>
    /// Ids the loop skips. Only the loop uses it while running; StartAsync clears it only after
    /// StopAsync has awaited the loop, so the two never touch it at once.
    /// </summary>
    private readonly HashSet<string> _failedDeliveries = [];
    private CancellationTokenSource? _pollCts;
    private Task? _pollTask;

    public event Action<string>? DiagnosticMessage;
    public event Action<bool>? ConnectionChanged;
    public event Action<string>? DownloadSaved;
    public event Action<ReceiverTransferProgress>? TransferProgressChanged;

    /// <summary>
    /// Registers a new key pair with the one-time invitation token; the key pair is stored only
    /// once Filevia accepts it. A refusal throws with the server's reason.
    /// </summary>
    public async Task<IntakeReceiverPairingResult> PairAsync(string pairingToken, string displayName)
    {
        var keyPair = IntakeReceiverCrypto.CreateKeyPair();
        using var response = await httpClient.PostAsJsonAsync(new Uri(api.BaseAddress, "intake-receivers/pair"), new
        {
            pairingToken = pairingToken.Trim(),
            displayName = displayName.Trim(),
            publicKeyJwk = keyPair.PublicKeyJwk,
            keyFingerprint = keyPair.KeyFingerprint
        });
        await EnsureSuccessAsync(response);
        var result = await response.Content.ReadFromJsonAsync<IntakeReceiverPairingResult>()
            ?? throw new InvalidOperationException("Filevia returned no pairing result.");
        await keyStore.SaveAsync(keyPair);
        return result;
    }

    /// <summary>
    /// Checks the connection with one request, which throws on a refusal, then polls in the
    /// background until stopped.
    /// </summary>
    public async Task StartAsync(ReceiverAppSettings settings)
    {
        await StopAsync();
        var keyPair = await keyStore.LoadAsync()
            ?? throw new InvalidOperationException("The receiver key is missing. Pair this device again.");
        // No cancellation, and on the caller's task: a wrong token or unreachable server throws to
        // the caller and no loop starts. The list is discarded; the loop's first pass lists again.
        await GetDeliveriesAsync(settings, CancellationToken.None);
        _failedDeliveries.Clear();
        ConnectionChanged?.Invoke(true);
        DiagnosticMessage?.Invoke(OnlineMessage);
        var cts = new CancellationTokenSource();
        _pollCts = cts;
        _pollTask = Task.Run(() => PollAsync(settings, keyPair, cts.Token));
    }

    public async Task StopAsync()
    {
        if (_pollCts is null || _pollTask is null)
        {
            return;
        }

        _pollCts.Cancel();
        // The loop returns instead of throwing when canceled, so this completes normally; a file
        // already decrypted is still written and acknowledged first, as those steps ignore the
        // token.
        await _pollTask;
        _pollCts.Dispose();
        _pollCts = null;
        _pollTask = null;
    }

    public async ValueTask DisposeAsync() => await StopAsync();

    private async Task PollAsync(ReceiverAppSettings settings, IntakeReceiverKeyPair keyPair, CancellationToken cancellationToken)
    {
        var online = true;
        while (true)
        {
            try
            {
                var deliveries = await GetDeliveriesAsync(settings, cancellationToken);
                if (!online)
                {
                    online = true;
                    ConnectionChanged?.Invoke(true);
                    DiagnosticMessage?.Invoke(OnlineMessage);
                }

                foreach (var delivery in deliveries.Where(d => !_failedDeliveries.Contains(d.Id)))
                {
                    await ReceiveAsync(settings, delivery, keyPair, cancellationToken);
                }
            }
            catch (Exception ex)
            {
                // A stop can surface as any exception type, such as an aborted read, so the token
                // is checked rather than the type.
                if (cancellationToken.IsCancellationRequested)
                {
                    return;
                }

                // A lost connection is reported once; polling goes on until Filevia answers again.
                if (online)
                {
                    online = false;
                    ConnectionChanged?.Invoke(false);
                    DiagnosticMessage?.Invoke(ex.Message);
                }
            }

            try
            {
                await Task.Delay(PollInterval, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }
    }

    private async Task ReceiveAsync(ReceiverAppSettings settings, IntakeDelivery delivery, IntakeReceiverKeyPair keyPair, CancellationToken cancellationToken)
    {
        var progress = new ReceiverTransferProgress { TransferId = delivery.Id, FileName = delivery.FileName, TotalBytes = delivery.Size };
        TransferProgressChanged?.Invoke(progress);
        try
        {
            // Decrypt takes a byte array, so the whole encrypted body is buffered here and copied
            // again by ToArray.
            using var encrypted = new MemoryStream();
            using (var response = await SendAsync(HttpMethod.Get, settings, $"deliveries/{delivery.Id}/content", cancellationToken))
            {
                await using var content = await response.Content.ReadAsStreamAsync(cancellationToken);
                // At most 81,920 bytes per read: a 300,000-byte body takes at least four reads,
                // each raising a progress event.
                var buffer = new byte[81920];
                int read;
                while ((read = await content.ReadAsync(buffer, cancellationToken)) > 0)
                {
                    encrypted.Write(buffer, 0, read);
                    // Each update is a new record, so an earlier copy a subscriber holds never
                    // changes; progress keeps the latest for the final event.
                    TransferProgressChanged?.Invoke(progress = progress with { BytesReceived = encrypted.Length });
                }
            }

            // A wrong key or altered data throws here: nothing is written, no acknowledgement is
            // sent and the delivery stays queued.
            var plain = IntakeReceiverCrypto.Decrypt(encrypted.ToArray(), delivery.EncryptionMetadata, delivery.WrapMetadata, delivery.WrappedFileKey, keyPair);
            // Only after decryption succeeds, so a failed delivery creates no folder.
            Directory.CreateDirectory(settings.DownloadDirectory);
            // Path.GetFileName drops any directory part of the sender's name, so ../x.txt is saved
            // as x.txt in the download folder.
            var path = FreePath(settings.DownloadDirectory, Path.GetFileName(delivery.FileName));
            await File.WriteAllBytesAsync(path, plain, CancellationToken.None);
            // Acknowledged only once saved, so Filevia drops it from the queue.
            (await SendAsync(HttpMethod.Delete, settings, $"deliveries/{delivery.Id}", CancellationToken.None)).Dispose();
            DownloadSaved?.Invoke(path);
            TransferProgressChanged?.Invoke(progress with { IsCompleted = true });
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
        {
            // A failed delivery is not tried again while the receiver runs.
            _failedDeliveries.Add(delivery.Id);
            // On a stop the when filter skips this block, so nothing is marked failed and the
            // exception ends the loop.
            TransferProgressChanged?.Invoke(progress with { IsCanceled = true });
            DiagnosticMessage?.Invoke(delivery.FileName + ": " + ex.Message);
        }
    }

    /// <summary>
    /// An existing file is kept: the new one becomes "name (1).ext", "name (2).ext" and so on.
    /// </summary>
    private static string FreePath(string directory, string fileName)
    {
        var path = Path.Combine(directory, fileName);
        // Each try builds on the original name: report.txt, report (1).txt, report (2).txt;
        // archive.tar.gz gives archive.tar (1).gz and notes gives notes (1).
        for (var i = 1; File.Exists(path); i++)
        {
            path = Path.Combine(directory, $"{Path.GetFileNameWithoutExtension(fileName)} ({i}){Path.GetExtension(fileName)}");
        }

        return path;
    }

    private async Task<List<IntakeDelivery>> GetDeliveriesAsync(ReceiverAppSettings settings, CancellationToken cancellationToken)
    {
        using var response = await SendAsync(HttpMethod.Get, settings, "deliveries", cancellationToken);
        return await response.Content.ReadFromJsonAsync<List<IntakeDelivery>>(cancellationToken) ?? [];
    }

    private async Task<HttpResponseMessage> SendAsync(HttpMethod method, ReceiverAppSettings settings, string path, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(method, new Uri(api.BaseAddress, $"intake-receivers/{settings.IntakeReceiverId}/{path}"));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", settings.IntakeReceiverDeviceToken);
        // ResponseHeadersRead leaves the body unread, which lets ReceiveAsync stream it; the
        // caller disposes the returned response.
        var response = await httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        await EnsureSuccessAsync(response);
        return response;
    }

    /// <summary>
    /// A refusal throws with the reason from Filevia's {"error": ...} body, else its status.
    /// </summary>
    private static async Task EnsureSuccessAsync(HttpResponseMessage response)
    {
        if (response.IsSuccessStatusCode)
        {
            return;
        }

        using (response)
        {
            var body = await response.Content.ReadAsStringAsync();
            // Only a body starting with '{' is parsed: a 400 with {"error":"No such delivery."}
            // throws that text, a 502 HTML page throws "Filevia answered 502 Bad Gateway.", and
            // invalid JSON after '{' throws JsonException.
            var reason = body.StartsWith('{') ? JsonSerializer.Deserialize<FileviaError>(body, JsonSerializerOptions.Web)?.Error : null;
            throw new HttpRequestException(reason ?? $"Filevia answered {(int)response.StatusCode} {response.ReasonPhrase}.", null, response.StatusCode);
        }
    }

    private sealed record FileviaError(string? Error);

    private sealed record IntakeDelivery(string Id, string FileName, long Size, string EncryptionMetadata, string WrapMetadata, string WrappedFileKey);
}
