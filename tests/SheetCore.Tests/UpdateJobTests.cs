using SheetCore.App.Services;
using SheetCore.Core.Updates;
using SheetCore.Stubs;
using Xunit;

namespace SheetCore.Tests;

public class UpdateJobTests
{
    [Fact]
    public async Task Download_WithWrongSha256_IsRefusedAndLeavesNoFile()
    {
        var dir = Directory.CreateTempSubdirectory("sheetcore-cache-").FullName;
        Platform.Current = new CachePlatform(dir);
        var package = Path.Combine(dir, "sheetcore_1.1.0_amd64.deb");
        File.WriteAllBytes(package, new byte[50_000]);
        using var server = new UpdateServerHost();
        var baseUrl = server.Start(package, "1.1.0");
        var offer = new UpdateOffer("1.1.0", "abc1234", "1.1.0", 50_000,
            baseUrl + "sheetcore_1.1.0_amd64.deb", new string('0', 64));

        await Assert.ThrowsAsync<InvalidDataException>(
            () => UpdateService.DownloadAsync(offer, null, TestContext.Current.CancellationToken));
        Assert.Empty(Directory.GetFiles(Path.Combine(dir, "updates")));
    }

    private sealed class CachePlatform(string cache) : DesktopPlatform
    {
        public override string CacheDirectory => cache;
    }
}
