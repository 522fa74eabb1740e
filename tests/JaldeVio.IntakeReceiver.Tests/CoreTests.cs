/*
 * Three tests that need no network: a decryption round trip with FileviaServer.Encrypt acting as
 * sender, the settings store against a new profile folder, and the update check against a handler
 * that answers every request with one fixed manifest.
 */
using System.Buffers.Text;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using FileviaStandIn;
using JaldeVio.IntakeReceiver.Core.Models;
using JaldeVio.IntakeReceiver.Core.Services;
using Xunit;

namespace JaldeVio.IntakeReceiver.Tests;

public class CoreTests
{
    [Fact]
    public void DecryptReadsTheSendersFileAndRefusesAlteredDataOtherFormatsAndOtherKeys()
    {
        var keyPair = IntakeReceiverCrypto.CreateKeyPair();
        // The fingerprint is the base64url SHA-256 of the exact JWK text, so any change to how the
        // JWK is written changes it.
        Assert.Equal(Base64Url.EncodeToString(SHA256.HashData(Encoding.UTF8.GetBytes(keyPair.PublicKeyJwk))), keyPair.KeyFingerprint);
        var plain = RandomNumberGenerator.GetBytes(1000);
        var delivery = FileviaServer.Encrypt("a.bin", plain, keyPair.PublicKeyJwk);
        byte[] Decrypt(byte[] content, string metadata, IntakeReceiverKeyPair key) =>
            IntakeReceiverCrypto.Decrypt(content, metadata, delivery.WrapMetadata, delivery.WrappedFileKey, key);

        Assert.Equal(plain, Decrypt(delivery.Content, delivery.EncryptionMetadata, keyPair));

        var altered = (byte[])delivery.Content.Clone();
        // Byte 10 lies inside the 1,000 ciphertext bytes that precede the 16-byte tag, so the GCM
        // tag check fails.
        altered[10] ^= 1;
        // ThrowsAny because a tag mismatch may come as a CryptographicException subclass.
        Assert.ThrowsAny<CryptographicException>(() => Decrypt(altered, delivery.EncryptionMetadata, keyPair));
        // The Replace only matches because System.Text.Json writes no spaces, giving "version":1
        // verbatim.
        Assert.Throws<InvalidDataException>(() => Decrypt(delivery.Content, delivery.EncryptionMetadata.Replace("\"version\":1", "\"version\":2"), keyPair));
        // Throws, unlike ThrowsAny above, needs exactly CryptographicException when another key
        // pair is used.
        Assert.Throws<CryptographicException>(() => Decrypt(delivery.Content, delivery.EncryptionMetadata, IntakeReceiverCrypto.CreateKeyPair()));
    }

    [Fact]
    public async Task SettingsStoreGivesDefaultsWithoutAFileAndReadsBackWhatItSaved()
    {
        var profile = TestSupport.NewProfile();
        var store = new JsonSettingsStore(new AppPaths(profile));

        var defaults = await store.LoadAsync();
        Assert.Null(defaults.IntakeReceiverId);
        // Path.Combine gives the platform's separator, matching how the default is built.
        Assert.EndsWith(Path.Combine("Downloads", "Filevia"), defaults.DownloadDirectory);

        // /data/in is only stored, never created.
        await store.SaveAsync(new ReceiverAppSettings { IntakeReceiverId = "r1", KeepWindowHidden = true, DownloadDirectory = "/data/in" });
        var loaded = await store.LoadAsync();
        Assert.True(File.Exists(Path.Combine(profile, "settings.json")));
        Assert.Equal(("r1", true, "/data/in"), (loaded.IntakeReceiverId, loaded.KeepWindowHidden, loaded.DownloadDirectory));
    }

    [Fact]
    public async Task UpdateCheckReturnsOnlyANewerVersionAndNothingWithoutAManifest()
    {
        using var http = new HttpClient(new ManifestHandler("""{"latestVersion":"2.1.0","setupUrl":"https://downloads.test/setup","isForceUpdate":true}"""));
        var manifest = new UpdateOptions { ManifestUrl = "https://downloads.test/windows.json" };

        // Version compares numerically: 2.1.0 beats 2.0.9 on the minor part.
        var update = await new UpdateService(http, manifest).CheckAsync("2.0.9");
        Assert.Equal(("2.1.0", "https://downloads.test/setup", true), (update?.LatestVersion, update?.SetupUrl, update?.IsForceUpdate));
        // An equal version is not an update.
        Assert.Null(await new UpdateService(http, manifest).CheckAsync("2.1.0"));
        Assert.Null(await new UpdateService(http, new UpdateOptions()).CheckAsync("1.0.0"));
    }

    internal sealed class ManifestHandler(string json) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(json, Encoding.UTF8, "application/json") });
    }
}
