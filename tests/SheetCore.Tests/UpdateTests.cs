/*
 * Tests the update-check logic without any UI: splitting the informational version, deciding
 * whether a manifest entry is newer, and verifying the signed manifest envelope. The server-backed
 * tests fetch latest.json from a local UpdateServerHost. One evaluates the manifest and downloads
 * from the offer. The other alters the manifest and replays it through FixedResponse, so the
 * signature check sees changed content under the original signature.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SheetCore.Core.Updates;
using SheetCore.Stubs;
using Xunit;

namespace SheetCore.Tests;

public class UpdateTests
{
    /// <summary>
    /// Text after '+' is the commit hash, and without a '+' the hash is empty.
    /// </summary>
    [Theory]
    [InlineData("1.4.0+abcdef123", "1.4.0", "abcdef123")]
    [InlineData("1.4.0", "1.4.0", "")]
    public void SplitInformational_SeparatesReleaseAndHash(string informational, string release, string hash)
        => Assert.Equal((release, hash), UpdateCheck.SplitInformational(informational));

    /// <summary>
    /// Against the installed 1.0.0, only 1.1.0 is newer. The equal 1.0.0, the shorter "1.0" and the
    /// older 0.9.5 give no offer.
    /// </summary>
    [Theory]
    [InlineData("1.1.0", true)]
    [InlineData("1.0.0", false)]
    [InlineData("1.0", false)]
    [InlineData("0.9.5", false)]
    public void Evaluate_OffersOnlyANewerVersion(string manifestVersion, bool offered)
    {
        // In the $$ raw string, {{...}} interpolates and single braces stay literal JSON.
        var manifest = JsonDocument.Parse($$"""
            {"SheetCore-Linux": {"version": "{{manifestVersion}}", "commit": "abc1234", "label": "{{manifestVersion}} Test",
              "files": {"deb": {"url": "http://127.0.0.1/download/sheetcore.deb", "size": 42, "sha256": "00ff"} } } }
            """).RootElement;

        // The offer's size, URL and hash come from files.deb under the SheetCore-Linux key, and
        // the label comes from the entry itself.
        var offer = UpdateCheck.Evaluate(manifest, "1.0.0+d94f8017db99a1d6", "SheetCore-Linux", "deb");

        if (offered)
            Assert.Equal(new UpdateOffer(manifestVersion, "abc1234", manifestVersion + " Test", 42,
                "http://127.0.0.1/download/sheetcore.deb", "00ff"), offer);
        else
            Assert.Null(offer);
    }

    [Fact]
    public async Task StandInManifest_VerifiesAndOffersThePackage()
    {
        var package = WritePackage();
        using var server = new UpdateServerHost();
        var baseUrl = server.Start(package, "1.1.0");
        using var http = new HttpClient();

        // The manifest comes back only after its signature checks out, and Evaluate then reads it
        // like the parsed JSON above.
        var manifest = await ManifestSignature.FetchVerifiedAsync(http, baseUrl + "latest.json", TestContext.Current.CancellationToken);
        var offer = UpdateCheck.Evaluate(manifest, "1.0.0+abcdef1", "SheetCore-Linux", "deb");

        Assert.NotNull(offer);
        Assert.Equal(new FileInfo(package).Length, offer.Size);
        // Convert.ToHexString gives uppercase hex, hence ignoreCase.
        Assert.Equal(Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(package))), offer.Sha256, ignoreCase: true);
        Assert.Equal(File.ReadAllBytes(package), await http.GetByteArrayAsync(offer.DownloadUrl, TestContext.Current.CancellationToken));
    }

    [Fact]
    public async Task TamperedManifest_IsRefused()
    {
        var ct = TestContext.Current.CancellationToken;
        using var server = new UpdateServerHost();
        var baseUrl = server.Start(WritePackage(), "1.1.0");
        using var real = new HttpClient();
        var envelope = JsonDocument.Parse(await real.GetByteArrayAsync(baseUrl + "latest.json", ct)).RootElement;
        // Same signature, but the manifest now announces another version.
        var manifest = Encoding.UTF8.GetString(Convert.FromBase64String(envelope.GetProperty("manifest").GetString()!))
            .Replace("\"1.1.0\"", "\"9.9.0\"");
        // The new envelope pairs the original signature with the changed manifest. Replace only
        // alters a quoted "1.1.0", so the served manifest must contain that exact text for
        // anything to change.
        var tampered = JsonSerializer.SerializeToUtf8Bytes(new
        {
            manifest = Convert.ToBase64String(Encoding.UTF8.GetBytes(manifest)),
            signature = envelope.GetProperty("signature").GetString(),
        });
        // FixedResponse returns the altered envelope for any URL, so the real server is bypassed
        // for this fetch.
        using var http = new HttpClient(new FixedResponse(tampered));

        await Assert.ThrowsAsync<InvalidDataException>(
            () => ManifestSignature.FetchVerifiedAsync(http, baseUrl + "latest.json", ct));
    }

    private static string WritePackage()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("sheetcore-update-").FullName, "sheetcore_1.1.0_amd64.deb");
        File.WriteAllBytes(path, RandomNumberGenerator.GetBytes(200_000));
        return path;
    }

    /// <summary>Answers every request with the given body.</summary>
    private sealed class FixedResponse(byte[] body) : HttpMessageHandler
    {
        /// <summary>
        /// Ignores the request and token, and each call wraps the same byte array in a new 200
        /// response.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
            => Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(body) });
    }
}
