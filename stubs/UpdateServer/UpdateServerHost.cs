// Stand-in for SheetCore's update server: an HTTP server on 127.0.0.1 that serves
// /download/latest.json (the manifest, signed with the key whose public half ManifestSignature
// holds) and /download/<package file name>. Used by Program.cs and in-process by the tests.
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SheetCore.Stubs;

/// <summary>Local update server stand-in; Dispose stops it.</summary>
public sealed class UpdateServerHost : IDisposable
{
    // Private signing key of the stand-in (P-256). Only this stand-in holds it.
    private const string PrivateKey = """
        -----BEGIN PRIVATE KEY-----
        MIGHAgEAMBMGByqGSM49AgEGCCqGSM49AwEHBG0wawIBAQQgEkKrSzz5M9lM0D+L
        jv2u4ZoyyBhK0iNJgPB9DCRG5AyhRANCAASjuvX8bsrPrkZGQI79DmGUmMiw3inV
        +bZDLwhlsX5SdwGFRD2cMDlXBw0ZA7QK3YFiIujJQ2P00QpJGqZQw2ah
        -----END PRIVATE KEY-----
        """;

    private readonly HttpListener _listener = new();
    private byte[] _latest = [];
    private string _packagePath = "";
    private string _packageName = "";

    /// <summary>Starts serving <paramref name="packagePath"/> as <paramref name="version"/> on
    /// 127.0.0.1 (port 0 picks a free one) and returns the base URL, e.g.
    /// "http://127.0.0.1:5080/download/", that DownloadPage is set to.</summary>
    public string Start(string packagePath, string version, int port = 0, string? label = null, string? commit = null)
    {
        _packagePath = Path.GetFullPath(packagePath);
        _packageName = Path.GetFileName(_packagePath);
        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        var baseUrl = $"http://127.0.0.1:{port}/download/";

        byte[] sha;
        using (var file = File.OpenRead(_packagePath)) sha = SHA256.HashData(file);
        var manifest = JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, object>
        {
            ["SheetCore-Linux"] = new
            {
                version,
                commit = commit ?? "0000000",
                label = label ?? version,
                files = new Dictionary<string, object>
                {
                    ["deb"] = new
                    {
                        url = baseUrl + Uri.EscapeDataString(_packageName),
                        size = new FileInfo(_packagePath).Length,
                        sha256 = Convert.ToHexString(sha).ToLowerInvariant(),
                    },
                },
            },
        });
        using var key = ECDsa.Create();
        key.ImportFromPem(PrivateKey);
        _latest = JsonSerializer.SerializeToUtf8Bytes(new
        {
            manifest = Convert.ToBase64String(manifest),
            signature = Convert.ToBase64String(key.SignData(manifest, HashAlgorithmName.SHA256)),
        });

        _listener.Prefixes.Add(baseUrl);
        _listener.Start();
        _ = Task.Run(ServeAsync);
        return baseUrl;
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); }
            catch (Exception e) when (e is HttpListenerException or ObjectDisposedException) { return; }
            _ = Task.Run(() => HandleAsync(ctx));
        }
    }

    private async Task HandleAsync(HttpListenerContext ctx)
    {
        var response = ctx.Response;
        try
        {
            var path = Uri.UnescapeDataString(ctx.Request.Url!.AbsolutePath);
            if (path == "/download/latest.json")
            {
                response.ContentType = "application/json";
                response.ContentLength64 = _latest.Length;
                await response.OutputStream.WriteAsync(_latest);
            }
            else if (path == "/download/" + _packageName)
            {
                await using var file = File.OpenRead(_packagePath);
                response.ContentType = "application/octet-stream";
                response.ContentLength64 = file.Length;
                await file.CopyToAsync(response.OutputStream);
            }
            else
            {
                response.StatusCode = 404;
                var body = Encoding.UTF8.GetBytes("nicht gefunden");
                response.ContentLength64 = body.Length;
                await response.OutputStream.WriteAsync(body);
            }
            response.Close();
        }
        catch (Exception e) when (e is HttpListenerException or IOException or ObjectDisposedException)
        {
            response.Abort();   // client went away or the server is stopping
        }
    }

    public void Dispose() => _listener.Close();
}
