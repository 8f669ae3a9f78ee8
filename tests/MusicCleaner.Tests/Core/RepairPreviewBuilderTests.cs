/*
 * Checks that BuildPreview turns analyzed records into proposed repair items for each action type,
 * and only for records with the matching issue. The Analyzed helper runs PopulateIssues after the
 * optional setup, so the issues the preview selects on reflect the tags set there.
 */
using MusicCleaner.Core.Models;
using MusicCleaner.Core.Services;

namespace MusicCleaner.Tests.Core;

public class RepairPreviewBuilderTests
{
    private static MusicFileRecord Analyzed(string filePath, Action<MusicFileRecord>? setup = null)
    {
        var record = new MusicFileRecord { FilePath = filePath, FileName = Path.GetFileName(filePath) };
        setup?.Invoke(record);
        MusicLibraryAnalyzer.PopulateIssues(record);
        return record;
    }

    [Fact]
    public void FixId3Info_ProposesOnlyBlankFields_FromTheFileNameAndFolder()
    {
        // With no tags, artist and title come from the "Artist - Title" file name and the album
        // comes from the parent folder name.
        var record = Analyzed("/music/Greatest Hits/Queen - Bohemian Rhapsody.mp3");

        var preview = RepairPreviewBuilder.BuildPreview(RepairActionType.FixId3Info, [record]);

        // One "field: value" line each for artist, title and album.
        var item = Assert.Single(preview.Items);
        Assert.Equal(3, item.SuggestedValue.Split(Environment.NewLine).Length);
        // Only blank fields are proposed, so applying the item would overwrite nothing already
        // set.
        Assert.False(item.WillOverwrite);
    }

    [Fact]
    public void FixId3Info_IgnoresRecordsWithoutMissingSongInfo()
    {
        var record = Analyzed("/music/Queen/A Night at the Opera/Queen - Bohemian Rhapsody.mp3", r =>
        {
            r.Title = "Bohemian Rhapsody";
            r.Artist = "Queen";
            r.Album = "A Night at the Opera";
        });

        var preview = RepairPreviewBuilder.BuildPreview(RepairActionType.FixId3Info, [record]);

        // All three tags are set, so no MissingSongInfo issue exists and nothing is listed.
        Assert.Empty(preview.Items);
    }

    [Fact]
    public void RenameFiles_SuggestsTheTemplateName_AndSkipsFilesAlreadyNamedSo()
    {
        void Tags(MusicFileRecord r)
        {
            r.Title = "Hello";
            r.Artist = "Adele";
            r.Album = "25";
        }

        var messy = Analyzed("/music/Adele/25/track01.mp3", Tags);
        var tidy = Analyzed("/music/Adele/25/Adele - Hello.mp3", Tags);

        // tidy already has the name its tags would produce and drops out, leaving one item, for
        // messy.
        var preview = RepairPreviewBuilder.BuildPreview(RepairActionType.RenameFiles, [messy, tidy]);

        var item = Assert.Single(preview.Items);
        Assert.Equal(messy.FilePath, item.FilePath);
        Assert.Contains("Adele - Hello.mp3", item.SuggestedValue);
    }

    [Fact]
    public void UpgradeCoverArt_ListsMissingAndLowQualityCoversOnly()
    {
        void Tags(MusicFileRecord r)
        {
            r.Title = "Hello";
            r.Artist = "Adele";
            r.Album = "25";
        }

        var missing = Analyzed("/music/Adele/25/Adele - Hello.mp3", Tags);
        var small = Analyzed("/music/Adele/25/Adele - Hello (2).mp3", r =>
        {
            Tags(r);
            r.HasCoverArt = true;
            r.CoverWidth = 300;
            r.CoverHeight = 300;
        });
        var good = Analyzed("/music/Adele/25/Adele - Hello (3).mp3", r =>
        {
            Tags(r);
            r.HasCoverArt = true;
            r.CoverWidth = 1200;
            r.CoverHeight = 1200;
        });

        var preview = RepairPreviewBuilder.BuildPreview(RepairActionType.UpgradeCoverArt, [missing, small, good]);

        // The 300×300 cover is under the 500 limit and the 1200×1200 one is not, so only the
        // missing and small covers appear, in input order.
        Assert.Equal([missing.FilePath, small.FilePath], preview.Items.Select(item => item.FilePath));
    }
}
