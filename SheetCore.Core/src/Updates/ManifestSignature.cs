using System.Security.Cryptography;
using System.Text.Json;

namespace SheetCore.Core.Updates;

/// <summary>Fetches latest.json and checks its ECDSA P-256/SHA-256 signature.</summary>
/// <remarks>latest.json is <c>{"manifest": "&lt;base64 of the manifest JSON&gt;", "signature":
/// "&lt;base64 of the IEEE P1363 signature over those bytes&gt;"}</c>.</remarks>
public static class ManifestSignature
{
    // Public half of the key the local update server stand-in (stubs/UpdateServer) signs with;
    // the real update server's public key goes here for a release.
    private const string PublicKey = """
        -----BEGIN PUBLIC KEY-----
        MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEo7r1/G7Kz65GRkCO/Q5hlJjIsN4p
        1fm2Qy8IZbF+UncBhUQ9nDA5VwcNGQO0Ct2BYiLoyUNj9NEKSRqmUMNmoQ==
        -----END PUBLIC KEY-----
        """;

    /// <summary>The manifest's root element, only when the signature verifies; otherwise
    /// <see cref="InvalidDataException"/>.</summary>
    public static async Task<JsonElement> FetchVerifiedAsync(HttpClient http, string url, CancellationToken ct)
    {
        using var envelope = JsonDocument.Parse(await http.GetByteArrayAsync(url, ct));
        var manifest = Convert.FromBase64String(envelope.RootElement.GetProperty("manifest").GetString()!);
        var signature = Convert.FromBase64String(envelope.RootElement.GetProperty("signature").GetString()!);

        using var key = ECDsa.Create();
        key.ImportFromPem(PublicKey);
        if (!key.VerifyData(manifest, signature, HashAlgorithmName.SHA256))
            throw new InvalidDataException("Die Update-Information ist nicht gültig signiert und wird nicht verwendet.");

        using var doc = JsonDocument.Parse(manifest);
        return doc.RootElement.Clone();
    }
}
