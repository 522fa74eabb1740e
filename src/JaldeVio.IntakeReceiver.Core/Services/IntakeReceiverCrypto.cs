/*
 * Creates the receiver's P-256 key pair and decrypts files sealed for it. Decrypt reads the
 * encryption and wrap metadata JSON, runs ECDH between the stored private key and the sender's
 * ephemeral public key, and derives a key-encryption key from the shared secret with HKDF-SHA256.
 * It then unwraps the file key with AES key wrap and opens the AES-256-GCM payload, whose last 16
 * bytes are the tag.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using JaldeVio.IntakeReceiver.Core.Models;

namespace JaldeVio.IntakeReceiver.Core.Services;

public static class IntakeReceiverCrypto
{
    private static readonly byte[] AesKeyWrapDefaultIv = [0xa6, 0xa6, 0xa6, 0xa6, 0xa6, 0xa6, 0xa6, 0xa6];

    public static IntakeReceiverKeyPair CreateKeyPair()
    {
        using var ecdh = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        var parameters = ecdh.ExportParameters(true);
        var x = Base64UrlEncode(parameters.Q.X ?? throw new InvalidOperationException("ECDH key is missing X."));
        var y = Base64UrlEncode(parameters.Q.Y ?? throw new InvalidOperationException("ECDH key is missing Y."));
        var d = Base64UrlEncode(parameters.D ?? throw new InvalidOperationException("ECDH key is missing D."));
        // The fingerprint hashes this exact text, so any change to CanonicalPublicJwk's layout
        // gives existing keys a different fingerprint.
        var publicJwk = CanonicalPublicJwk(x, y);
        return new IntakeReceiverKeyPair
        {
            PublicKeyJwk = publicJwk,
            KeyFingerprint = Base64UrlEncode(SHA256.HashData(Encoding.UTF8.GetBytes(publicJwk))),
            X = x,
            Y = y,
            D = d
        };
    }

    public static byte[] Decrypt(byte[] encryptedBytes, string encryptionMetadataText, string wrapMetadataText, string wrappedFileKey, IntakeReceiverKeyPair keyPair)
    {
        var metadata = JsonSerializer.Deserialize<IntakeEncryptionMetadata>(encryptionMetadataText, JsonOptions())
            ?? throw new InvalidOperationException("Filevia encryption metadata is invalid.");
        var wrap = JsonSerializer.Deserialize<IntakeWrapMetadata>(wrapMetadataText, JsonOptions())
            ?? throw new InvalidOperationException("Filevia wrap metadata is invalid.");
        // The format is checked before any key work, so an unknown version or algorithm fails with
        // InvalidDataException rather than a cryptographic error.
        if (metadata.Version != 1 || metadata.Algorithm != "AES-256-GCM")
        {
            throw new InvalidDataException("This encryption format is not supported. Update the receiver before downloading.");
        }

        var kek = DeriveWrappingKey(keyPair, wrap);
        var fileKey = UnwrapAesKey(kek, Convert.FromBase64String(wrappedFileKey));
        var iv = Convert.FromBase64String(metadata.Iv);
        const int tagLength = 16;
        if (encryptedBytes.Length < tagLength)
        {
            throw new InvalidOperationException("Encrypted Filevia file is too small.");
        }
        // The ciphertext is followed by the tag. For a 100-byte input, bytes 0–83 are ciphertext
        // and 84–99 the tag, giving 84 bytes of plaintext; a 16-byte input yields an empty array.
        var plainLength = encryptedBytes.Length - tagLength;
        var cipherText = encryptedBytes.AsSpan(0, plainLength);
        var tag = encryptedBytes.AsSpan(plainLength, tagLength);
        var output = new byte[plainLength];
        using var aesGcm = new AesGcm(fileKey, tagLength);
        // AesGcm.Decrypt throws a CryptographicException when the tag does not match the key, IV
        // and data, so output is only returned after that check.
        aesGcm.Decrypt(iv, cipherText, tag, output);
        return output;
    }

    /// <summary>
    /// Rebuilds the stored private key from its base64url parts and the sender's key from the
    /// ephemeral JWK's x and y. It takes the raw ECDH secret and expands it to 32 bytes using the
    /// metadata's salt and info.
    /// </summary>
    private static byte[] DeriveWrappingKey(IntakeReceiverKeyPair keyPair, IntakeWrapMetadata wrapMetadata)
    {
        var d = Base64UrlDecode(keyPair.D);
        var privateParams = new ECParameters
        {
            Curve = ECCurve.NamedCurves.nistP256,
            Q = new ECPoint { X = Base64UrlDecode(keyPair.X), Y = Base64UrlDecode(keyPair.Y) },
            D = d
        };
        var ephemeral = JsonSerializer.Deserialize<IntakePublicJwk>(wrapMetadata.EphemeralPublicKeyJwk, JsonOptions())
            ?? throw new InvalidOperationException("Filevia ephemeral public key is invalid.");
        var publicParams = new ECParameters
        {
            Curve = ECCurve.NamedCurves.nistP256,
            Q = new ECPoint { X = Base64UrlDecode(ephemeral.X), Y = Base64UrlDecode(ephemeral.Y) }
        };
        using var privateEcdh = ECDiffieHellman.Create(privateParams);
        using var publicEcdh = ECDiffieHellman.Create(publicParams);
        var secret = privateEcdh.DeriveRawSecretAgreement(publicEcdh.PublicKey);
        // Salt is standard Base64 while the key coordinates are base64url; Info is used as its
        // UTF-8 bytes.
        return HkdfSha256(secret, Convert.FromBase64String(wrapMetadata.Salt), Encoding.UTF8.GetBytes(wrapMetadata.Info), 32);
    }

    /// <summary>
    /// Reverses AES key wrap. The input is an 8-byte integrity block A followed by n 8-byte blocks,
    /// so a 40-byte wrapped key gives n = 4 and a 32-byte file key.
    /// </summary>
    private static byte[] UnwrapAesKey(byte[] kek, byte[] wrappedKey)
    {
        if (wrappedKey.Length < 24 || wrappedKey.Length % 8 != 0)
        {
            throw new InvalidOperationException("Wrapped Filevia file key is invalid.");
        }
        var n = wrappedKey.Length / 8 - 1;
        var a = wrappedKey.AsSpan(0, 8).ToArray();
        var r = new byte[n][];
        for (var i = 0; i < n; i++)
        {
            r[i] = wrappedKey.AsSpan(8 + (i * 8), 8).ToArray();
        }

        using var aes = Aes.Create();
        aes.Key = kek;
        aes.Mode = CipherMode.ECB;
        aes.Padding = PaddingMode.None;
        using var decryptor = aes.CreateDecryptor();
        var b = new byte[16];
        // Six passes run backwards over the blocks. With n = 4 the step counter t goes 24, 23, and
        // so on down to 1, undoing the wrap steps in reverse order.
        for (var j = 5; j >= 0; j--)
        {
            for (var i = n; i >= 1; i--)
            {
                var t = (ulong)(j * n + i);
                var atXor = a.ToArray();
                XorBigEndianUInt64(atXor, t);
                Buffer.BlockCopy(atXor, 0, b, 0, 8);
                Buffer.BlockCopy(r[i - 1], 0, b, 8, 8);
                // Each step ECB-decrypts one 16-byte block made of (A xor t) followed by R[i], and
                // its two halves become the new A and R[i].
                var decrypted = decryptor.TransformFinalBlock(b, 0, b.Length);
                Buffer.BlockCopy(decrypted, 0, a, 0, 8);
                Buffer.BlockCopy(decrypted, 8, r[i - 1], 0, 8);
            }
        }

        // A wrong key-encryption key or an altered wrapped key leaves A different from the
        // expected bytes, so unwrapping stops here.
        if (!CryptographicOperations.FixedTimeEquals(a, AesKeyWrapDefaultIv))
        {
            throw new CryptographicException("Wrapped Filevia file key integrity check failed.");
        }
        var output = new byte[n * 8];
        for (var i = 0; i < n; i++)
        {
            Buffer.BlockCopy(r[i], 0, output, i * 8, 8);
        }
        return output;
    }

    /// <summary>
    /// Extracts a pseudorandom key as HMAC(salt, ikm), then expands it with blocks T(k) = HMAC(prk,
    /// T(k-1) | info | k) until length bytes are filled. For the 32 bytes used here, one block with
    /// counter 1 suffices.
    /// </summary>
    private static byte[] HkdfSha256(byte[] ikm, byte[] salt, byte[] info, int length)
    {
        using var extractHmac = new HMACSHA256(salt);
        var prk = extractHmac.ComputeHash(ikm);
        var output = new byte[length];
        var previous = Array.Empty<byte>();
        var written = 0;
        var counter = 1;
        while (written < length)
        {
            using var expandHmac = new HMACSHA256(prk);
            var input = new byte[previous.Length + info.Length + 1];
            Buffer.BlockCopy(previous, 0, input, 0, previous.Length);
            Buffer.BlockCopy(info, 0, input, previous.Length, info.Length);
            input[^1] = (byte)counter;
            previous = expandHmac.ComputeHash(input);
            var take = Math.Min(previous.Length, length - written);
            Buffer.BlockCopy(previous, 0, output, written, take);
            written += take;
            counter++;
        }
        return output;
    }

    /// <summary>
    /// XORs value, written as 8 big-endian bytes, into the first 8 bytes of buffer; with t = 1 only
    /// byte 7 changes.
    /// </summary>
    private static void XorBigEndianUInt64(byte[] buffer, ulong value)
    {
        Span<byte> bytes = stackalloc byte[8];
        BinaryPrimitives.WriteUInt64BigEndian(bytes, value);
        for (var i = 0; i < 8; i++)
        {
            buffer[i] ^= bytes[i];
        }
    }

    private static string CanonicalPublicJwk(string x, string y) => $$"""{"crv":"P-256","ext":true,"key_ops":[],"kty":"EC","x":"{{x}}","y":"{{y}}"}""";

    private static string Base64UrlEncode(byte[] value) => Convert.ToBase64String(value).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>
    /// Restores '+', '/' and the padding trimmed by Base64UrlEncode. A 43-character P-256
    /// coordinate gets one '=', and a 44-character string gets none.
    /// </summary>
    private static byte[] Base64UrlDecode(string value)
    {
        var padded = value.Replace('-', '+').Replace('_', '/');
        padded = padded.PadRight(padded.Length + ((4 - (padded.Length % 4)) % 4), '=');
        return Convert.FromBase64String(padded);
    }

    /// <summary>
    /// Web defaults with case-insensitive names let lower-case JSON fields bind to these
    /// properties. A new options object is built on each call.
    /// </summary>
    private static JsonSerializerOptions JsonOptions() => new(JsonSerializerDefaults.Web)
    {
        PropertyNameCaseInsensitive = true
    };

    private sealed class IntakeEncryptionMetadata
    {
        public int Version { get; set; }
        public string Algorithm { get; set; } = string.Empty;
        public string Iv { get; set; } = string.Empty;
    }

    /// <summary>
    /// EphemeralPublicKeyJwk holds JSON text of its own, which DeriveWrappingKey deserializes a
    /// second time into IntakePublicJwk.
    /// </summary>
    private sealed class IntakeWrapMetadata
    {
        public string EphemeralPublicKeyJwk { get; set; } = string.Empty;
        public string Salt { get; set; } = string.Empty;
        public string Info { get; set; } = string.Empty;
    }

    private sealed class IntakePublicJwk
    {
        public string X { get; set; } = string.Empty;
        public string Y { get; set; } = string.Empty;
    }
}
