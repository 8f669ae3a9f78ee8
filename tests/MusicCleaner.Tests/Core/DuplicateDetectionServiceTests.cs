/*
 * Checks that duplicate grouping matches songs on title and artist regardless of case and puts
 * byte-identical files in an Exact group. It also checks that a repeated path is listed once and
 * that different versions and untitled files stay apart. The Song helper derives file size from
 * bitrate and length, so the higher-bitrate copy is also the larger one.
 */
using MusicCleaner.Core.Models;
using MusicCleaner.Core.Services;

namespace MusicCleaner.Tests.Core;

public class DuplicateDetectionServiceTests
{
    /// <summary>
    /// FileSizeBytes is kbps × 1000 × whole seconds / 8; for 128 kbps and 295 s that gives 128000 ×
    /// 295 / 8 = 4,720,000 bytes, and 295.5 s is truncated to 295 first.
    /// </summary>
    private static MusicFileRecord Song(string path, string? title, string? artist, int bitrate, double seconds, string? hash = null) => new()
    {
        FilePath = path,
        FileName = Path.GetFileName(path),
        Title = title,
        Artist = artist,
        AudioBitrateKbps = bitrate,
        Duration = TimeSpan.FromSeconds(seconds),
        FileSizeBytes = bitrate * 1000L * (long)seconds / 8,
        ContentHashSha256 = hash
    };

    [Fact]
    public void FindDuplicateGroups_GroupsTheSameSong_AndRecommendsKeepingTheBetterCopy()
    {
        var low = Song("/music/a/Hello.mp3", "Hello", "Adele", 128, 295);
        var high = Song("/music/b/Hello.mp3", "hello", "ADELE", 320, 295.5);
        var other = Song("/music/c/Skyfall.mp3", "Skyfall", "Adele", 320, 286);

        var groups = DuplicateDetectionService.FindDuplicateGroups([low, high, other]);

        var group = Assert.Single(groups);
        Assert.Equal(2, group.Items.Count);
        // The 320 kbps copy is recommended over the 128 kbps one, and the half-second difference
        // in length does not stop the match.
        Assert.Same(high, group.Items.Single(item => item.IsRecommendedKeep).Record);
    }

    [Fact]
    public void FindDuplicateGroups_PutsIdenticalContentInAnExactGroupFirst_AndListsAFileOnlyOnce()
    {
        var first = Song("/music/a/x.mp3", "Song", "Band", 256, 200, hash: "ABC");
        var copy = Song("/music/b/y.mp3", "Song", "Band", 256, 200, hash: "ABC");
        var sameFileTwice = Song("/music/a/x.mp3", "Song", "Band", 256, 200, hash: "ABC");

        var groups = DuplicateDetectionService.FindDuplicateGroups([first, copy, sameFileTwice]);

        var group = Assert.Single(groups);
        Assert.Equal(DuplicateMatchConfidence.Exact, group.Confidence);
        // Three records give only two items, because the third has the same path as the first.
        Assert.Equal(2, group.Items.Count);
    }

    [Fact]
    public void FindDuplicateGroups_KeepsVersionsAndUntitledFilesApart()
    {
        var studio = Song("/music/a/Hello.mp3", "Hello", "Adele", 320, 295);
        var live = Song("/music/b/Hello (Live).mp3", "Hello (Live)", "Adele", 320, 320);
        var untitled = Song("/music/c/1.mp3", null, "Adele", 320, 295);
        var untitledToo = Song("/music/c/2.mp3", null, "Adele", 320, 295);

        // Untitled records have no title to match on, so two with the same artist and length form
        // no group, and the "(Live)" title keeps that track apart.
        Assert.Empty(DuplicateDetectionService.FindDuplicateGroups([studio, live, untitled, untitledToo]));
    }
}
