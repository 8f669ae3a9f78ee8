/*
 * Covers the name-based helpers: splitting a file name into artist and title, and spotting messy
 * names. It also covers filling rename templates, keeping a path under a length limit, and
 * comparing a file's folder with an organization template. TryBuildAvailableRepairFileName also
 * looks in the target folder and numbers the name when it is already taken, while
 * TryBuildRepairFileName works from the record alone. The last test checks that LanguageCatalog
 * falls back to the key itself.
 */
using MusicCleaner.Core.Models;
using MusicCleaner.Core.Parsing;
using MusicCleaner.Localization;

namespace MusicCleaner.Tests.Core;

public class FileNameHeuristicsTests
{
    private static MusicFileRecord Tagged(string filePath, string? artist = "Adele", string? title = "Hello", string? album = "25") => new()
    {
        FilePath = filePath,
        FileName = Path.GetFileName(filePath),
        Artist = artist,
        Title = title,
        Album = album
    };

    [Theory]
    [InlineData("01 - Adele - Hello", "Adele", "Hello")]
    [InlineData("[www.site.com] Adele-Hello (Official Video)", "Adele", "Hello")]
    [InlineData("Artist - Song - Remix", "Artist", "Song - Remix")]
    [InlineData("Hello", null, "Hello")]
    public void ParseArtistAndTitle_StripsNoiseAndTrackNumbers_AndSplitsOnTheFirstDash(string name, string? artist, string? title)
    {
        Assert.Equal((artist, title), FileNameHeuristics.ParseArtistAndTitle(name));
    }

    [Theory]
    [InlineData("01 - 02", true)]
    [InlineData("free mp3 download hello", true)]
    [InlineData("Adele - Hello", false)]
    public void LooksLikeMessyFileName_SpotsNumberOnlyAndAdvertisingNames(string name, bool messy)
    {
        Assert.Equal(messy, FileNameHeuristics.LooksLikeMessyFileName(name));
    }

    [Fact]
    public void TryBuildAvailableRepairFileName_FillsTheTemplate_AndAvoidsATakenName()
    {
        var folder = TestEnvironment.CreateTempDirectory();
        var record = Tagged(Path.Combine(folder, "track01.mp3"));

        Assert.True(FileNameHeuristics.TryBuildAvailableRepairFileName(record, "{artist} - {title}", folder, out var fileName, out _));
        Assert.Equal("Adele - Hello.mp3", fileName);

        File.WriteAllText(Path.Combine(folder, "Adele - Hello.mp3"), "taken");
        Assert.True(FileNameHeuristics.TryBuildAvailableRepairFileName(record, "{artist} - {title}", folder, out fileName, out _));
        // Once the plain name exists in the folder, the next free name gets " (2)" before the
        // extension.
        Assert.Equal("Adele - Hello (2).mp3", fileName);
    }

    [Fact]
    public void TryBuildRepairFileName_RefusesUnknownTokensAndMissingValues()
    {
        // A token the builder does not know makes the whole build fail rather than leaving braces
        // in the name.
        Assert.False(FileNameHeuristics.TryBuildRepairFileName(Tagged("/m/x.mp3"), "{artist} - {nonsense}", out _));
        // A rename never writes the "Unknown Artist" fallback.
        Assert.False(FileNameHeuristics.TryBuildRepairFileName(Tagged("/m/x.mp3", artist: null), "{artist} - {title}", out _));
    }

    [Fact]
    public void TryBuildRepairFileName_DropsAnOptionalGroupWithoutItsTag_AndUsesATokenFallback()
    {
        var record = Tagged("/m/x.mp3", album: null);

        // Square brackets mark an optional group, so with no album the whole "[{album} - ]" part
        // vanishes. In "{year|Undated}", the text after the bar is used when the year is empty.
        Assert.True(FileNameHeuristics.TryBuildRepairFileName(record, "[{album} - ]{title}", out var fileName));
        Assert.Equal("Hello.mp3", fileName);
        Assert.True(FileNameHeuristics.TryBuildRepairFileName(record, "{year|Undated} - {title}", out fileName));
        Assert.Equal("Undated - Hello.mp3", fileName);
    }

    [Fact]
    public void TryConstrainFileNameForPath_ShortensNamesPastThePathLimit()
    {
        // The folder is never created here, so the limit is checked on the path string alone.
        var folder = Path.Combine(Path.GetTempPath(), "music");
        var longName = new string('a', 300) + ".mp3";

        // A 304-character name cannot fit, so it is cut down with ".mp3" kept, and shortened
        // reports the cut.
        Assert.True(FileNameHeuristics.TryConstrainFileNameForPath(folder, longName, out var fileName, out var shortened));

        Assert.True(shortened);
        Assert.EndsWith(".mp3", fileName);
        Assert.True(Path.Combine(folder, fileName).Length <= FileNameHeuristics.WindowsSafePathLength);
    }

    [Fact]
    public void LooksLikeMisorganizedPath_ComparesTheFolderWithTheArtistAlbumLayout()
    {
        var root = Path.Combine(Path.GetTempPath(), "library");
        var settings = new FolderOrganizationSettings { Template = "{artist}/{album}", TargetRootFolderPath = root };

        Assert.False(FileNameHeuristics.LooksLikeMisorganizedPath(Tagged(Path.Combine(root, "Adele", "25", "a.mp3")), settings));
        // "Downloads" is not the root/artist/album folder the template builds from the tags, so
        // the file is flagged.
        Assert.True(FileNameHeuristics.LooksLikeMisorganizedPath(Tagged(Path.Combine(root, "Downloads", "a.mp3")), settings));
        // A template that cannot be filled with real values never flags the file.
        Assert.False(FileNameHeuristics.LooksLikeMisorganizedPath(Tagged(Path.Combine(root, "Downloads", "a.mp3"), album: null), settings));
    }

    [Fact]
    public void LanguageCatalog_ReturnsTheKeyForATextNoCatalogHolds()
    {
        Assert.Equal("no.such.key", LanguageCatalog.Get("no.such.key"));
    }
}
