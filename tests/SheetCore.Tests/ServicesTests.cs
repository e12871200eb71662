/*
 * Tests services without a window: the license state and a refused activation, key normalisation,
 * the recent-file list and its saved copy, and an external location whose write-back is refused.
 */
using SheetCore.App.Services;
using SheetCore.Stubs;
using Xunit;

namespace SheetCore.Tests;

public class ServicesTests
{
    [Fact]
    public async Task License_WithoutActivation_IsInvalid_AndTheServerRefusesActivation()
    {
        // Without an activation the current license is invalid and carries a non-empty error text.
        Assert.False(License.Current().Valid);
        Assert.False(string.IsNullOrEmpty(License.Current().Error));

        var ex = await Assert.ThrowsAsync<InvalidOperationException>(
            () => License.ActivateAsync("abcde-fghij-klmno-pqrst-uvwxy", "1.0.0"));
        // The thrown message is the server's Refusal text, and the failed activation leaves the
        // license invalid.
        Assert.Equal(LicenseServerStandIn.Refusal, ex.Message);
        Assert.False(License.Current().Valid);
    }

    /// <summary>
    /// Spaces and hyphens both separate groups and letters are uppercased, giving five hyphenated
    /// groups of five; 24 characters or a non-ASCII letter give an empty string.
    /// </summary>
    [Theory]
    [InlineData(" abcde fghij-klmno-PQRST-uvwxy ", "ABCDE-FGHIJ-KLMNO-PQRST-UVWXY")]
    [InlineData("ABCDE-FGHIJ-KLMNO-PQRST-UVWX", "")]
    [InlineData("ÄBCDE-FGHIJ-KLMNO-PQRST-UVWXY", "")]
    public void NormalizeKey_GroupsTwentyFiveAsciiCharacters(string text, string expected) =>
        Assert.Equal(expected, License.NormalizeKey(text));

    [Fact]
    public void AddRecent_MovesReopenedFileToFront_CapsAt12_AndSurvivesReload()
    {
        var old = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        // XDG_CONFIG_HOME points to a new temporary folder, so Load reads back only what this test
        // saved; the finally restores the old value.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("sheetcore-config-").FullName);
        try
        {
            var settings = new AppSettings();
            // With a cap of 12 the thirteenth add drops 0, re-adding 5 moves it to the front
            // without a duplicate, and the remote entry then goes first and pushes out 1.
            for (int i = 0; i < 13; i++) settings.AddRecent(new RecentFile($"{i}.xlsx", $"/tmp/{i}.xlsx", null));
            settings.AddRecent(new RecentFile("5.xlsx", "/tmp/5.xlsx", null));
            settings.AddRecent(new RecentFile("Remote.xlsx", null, "bookmark-1", "content://remote"));

            var loaded = AppSettings.Load();
            Assert.Equal(12, loaded.Recent.Count);
            Assert.Equal(new RecentFile("Remote.xlsx", null, "bookmark-1", "content://remote"), loaded.Recent[0]);
            Assert.Equal("/tmp/5.xlsx", loaded.Recent[1].Path);
            Assert.Single(loaded.Recent, r => r.Path == "/tmp/5.xlsx");
            Assert.DoesNotContain(loaded.Recent, r => r.Path is "/tmp/0.xlsx" or "/tmp/1.xlsx");
        }
        finally { Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", old); }
    }

    [Fact]
    public async Task ExternalLocation_RefusedWriteBack_ThrowsAndStopsWriting()
    {
        // The write-back delegate always answers false, which makes the commit fail.
        var location = new ExternalLocation("Mappe.xlsx", "Vise Yard", _ => Task.FromResult(false));

        await Assert.ThrowsAsync<IOException>(() => location.CommitAsync("/tmp/working.xlsx"));
        // After the refusal the location no longer allows writing and gives no recent-file entry.
        Assert.False(location.CanWrite);
        Assert.Null(await location.ToRecentAsync());
    }
}
