// Stand-in for Filevia's intake service, which can't be had here: a small in-memory server on
// loopback that pairs receivers with one-time invitation tokens, queues deliveries per receiver
// and drops them on acknowledgement. POST intake-receivers/{receiverId}/send stands in for the
// sender's browser: it encrypts a plain file for the receiver's registered public key.
// Start: dotnet run --project stubs/FileviaStandIn -- --urls http://127.0.0.1:5080 --tokens T1,T2
using System.Buffers.Binary;
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FileviaStandIn;

public static class FileviaServer
{
    public static void Main(string[] args) => Build(args).Run();

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.Limits.MaxRequestBodySize = null);
        var app = builder.Build();
        var tokens = new ConcurrentDictionary<string, bool>(
            (builder.Configuration["tokens"] ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(t => KeyValuePair.Create(t, true)));
        var receivers = new ConcurrentDictionary<string, Receiver>();
        IResult Refuse(int status, string error) => Results.Json(new { error }, statusCode: status);

        app.MapPost("/intake-receivers/pair", (PairRequest request) =>
        {
            if (!tokens.TryRemove(request.PairingToken ?? string.Empty, out _))
            {
                return Refuse(400, "This invitation token is unknown or has already been used.");
            }

            var receiver = new Receiver(Guid.NewGuid().ToString("N"), Convert.ToHexString(RandomNumberGenerator.GetBytes(32)), request.DisplayName, request.PublicKeyJwk);
            receivers[receiver.Id] = receiver;
            Console.WriteLine($"Paired receiver \"{receiver.DisplayName}\": receiverId {receiver.Id}");
            return Results.Ok(new { receiverId = receiver.Id, deviceToken = receiver.DeviceToken, displayName = receiver.DisplayName, keyFingerprint = request.KeyFingerprint });
        });

        // Device calls carry the device token that pairing handed out.
        app.MapGet("/intake-receivers/{receiverId}/deliveries", (HttpContext context, string receiverId) =>
            Authorized(context, receiverId) is { } receiver ? Results.Ok(receiver.Snapshot()) : Refuse(401, "Unknown receiver or device token."));

        app.MapGet("/intake-receivers/{receiverId}/deliveries/{id}/content", (HttpContext context, string receiverId, string id) =>
            Authorized(context, receiverId) is not { } receiver ? Refuse(401, "Unknown receiver or device token.")
            : receiver.Find(id) is { } delivery ? Results.Bytes(delivery.Content, "application/octet-stream")
            : Refuse(404, "No such delivery."));

        app.MapDelete("/intake-receivers/{receiverId}/deliveries/{id}", (HttpContext context, string receiverId, string id) =>
            Authorized(context, receiverId) is not { } receiver ? Refuse(401, "Unknown receiver or device token.")
            : receiver.Remove(id) ? Results.NoContent()
            : Refuse(404, "No such delivery."));

        app.MapPost("/intake-receivers/{receiverId}/send", async (HttpRequest request, string receiverId, string fileName) =>
        {
            if (!receivers.TryGetValue(receiverId, out var receiver))
            {
                return Refuse(404, "No such receiver.");
            }

            using var body = new MemoryStream();
            await request.Body.CopyToAsync(body);
            var delivery = Encrypt(fileName, body.ToArray(), receiver.PublicKeyJwk);
            receiver.Add(delivery);
            return Results.Ok(new { delivery.Id, delivery.FileName, delivery.Size });
        });

        Receiver? Authorized(HttpContext context, string receiverId) =>
            receivers.TryGetValue(receiverId, out var receiver) && context.Request.Headers.Authorization == "Bearer " + receiver.DeviceToken ? receiver : null;

        return app;
    }

    /// <summary>
    /// What the sender does: a fresh P-256 ephemeral key, the raw ECDH X coordinate through
    /// HKDF-SHA256, a random file key wrapped per RFC 3394 and AES-256-GCM with the tag after the
    /// ciphertext.
    /// </summary>
    public static Delivery Encrypt(string fileName, byte[] plain, string publicKeyJwk)
    {
        var jwk = JsonDocument.Parse(publicKeyJwk).RootElement;
        using var receiverKey = ECDiffieHellman.Create(new ECParameters
        {
            Curve = ECCurve.NamedCurves.nistP256,
            Q = new ECPoint { X = Base64Url.DecodeFromChars(jwk.GetProperty("x").GetString()), Y = Base64Url.DecodeFromChars(jwk.GetProperty("y").GetString()) }
        });
        using var ephemeral = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        var salt = RandomNumberGenerator.GetBytes(32);
        const string info = "filevia-intake-file-key";
        var wrappingKey = HKDF.DeriveKey(HashAlgorithmName.SHA256, ephemeral.DeriveRawSecretAgreement(receiverKey.PublicKey), 32, salt, Encoding.UTF8.GetBytes(info));
        var fileKey = RandomNumberGenerator.GetBytes(32);
        var iv = RandomNumberGenerator.GetBytes(12);
        var content = new byte[plain.Length + 16];
        using (var aesGcm = new AesGcm(fileKey, 16))
        {
            aesGcm.Encrypt(iv, plain, content.AsSpan(0, plain.Length), content.AsSpan(plain.Length));
        }

        var q = ephemeral.ExportParameters(false).Q;
        var ephemeralJwk = JsonSerializer.Serialize(new { crv = "P-256", kty = "EC", x = Base64Url.EncodeToString(q.X), y = Base64Url.EncodeToString(q.Y) });
        return new Delivery(Guid.NewGuid().ToString("N"), fileName, content.Length,
            JsonSerializer.Serialize(new { version = 1, algorithm = "AES-256-GCM", iv = Convert.ToBase64String(iv) }),
            JsonSerializer.Serialize(new { ephemeralPublicKeyJwk = ephemeralJwk, salt = Convert.ToBase64String(salt), info }),
            Convert.ToBase64String(WrapKey(wrappingKey, fileKey)),
            content);
    }

    /// <summary>
    /// RFC 3394 key wrap with the default check value A6A6A6A6A6A6A6A6.
    /// </summary>
    private static byte[] WrapKey(byte[] wrappingKey, byte[] key)
    {
        using var aes = Aes.Create();
        aes.Key = wrappingKey;
        var n = key.Length / 8;
        var a = 0xA6A6A6A6A6A6A6A6UL;
        var r = (byte[])key.Clone();
        var block = new byte[16];
        for (var j = 0; j < 6; j++)
        {
            for (var i = 0; i < n; i++)
            {
                BinaryPrimitives.WriteUInt64BigEndian(block, a);
                r.AsSpan(i * 8, 8).CopyTo(block.AsSpan(8));
                var encrypted = aes.EncryptEcb(block, PaddingMode.None);
                a = BinaryPrimitives.ReadUInt64BigEndian(encrypted) ^ (ulong)(n * j + i + 1);
                encrypted.AsSpan(8).CopyTo(r.AsSpan(i * 8));
            }
        }

        var output = new byte[8 + r.Length];
        BinaryPrimitives.WriteUInt64BigEndian(output, a);
        r.CopyTo(output, 8);
        return output;
    }

    public sealed record PairRequest(string? PairingToken, string DisplayName, string PublicKeyJwk, string KeyFingerprint);

    public sealed record Delivery(string Id, string FileName, long Size, string EncryptionMetadata, string WrapMetadata, string WrappedFileKey, [property: JsonIgnore] byte[] Content);

    private sealed record Receiver(string Id, string DeviceToken, string DisplayName, string PublicKeyJwk)
    {
        private readonly List<Delivery> _deliveries = [];

        public void Add(Delivery delivery)
        {
            lock (_deliveries) _deliveries.Add(delivery);
        }

        public Delivery[] Snapshot()
        {
            lock (_deliveries) return [.. _deliveries];
        }

        public Delivery? Find(string id)
        {
            lock (_deliveries) return _deliveries.Find(d => d.Id == id);
        }

        public bool Remove(string id)
        {
            lock (_deliveries) return _deliveries.RemoveAll(d => d.Id == id) > 0;
        }
    }
}
