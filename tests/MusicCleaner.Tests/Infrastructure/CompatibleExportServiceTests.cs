/*
 * Runs real conversions with CompatibleExportService on short tagged FLAC tones made by
 * WriteTwoTracksAsync. The MP3 profile writes one file per source named after it and reports a
 * non-audio source as a failed item with no output file. It makes no cue sheet. The AIFF export is
 * checked for both title and artist tags. The CD-ready profile instead writes numbered WAV files
 * at 44.1 kHz, stereo, 16-bit, plus a cue sheet and readme listed as sidecars.
 */
using MusicCleaner.Core.Models;
using MusicCleaner.Infrastructure.Exports;

namespace MusicCleaner.Tests.Infrastructure;

public class CompatibleExportServiceTests
{
    [Fact]
    public async Task ExportAsync_WritesMp3CopiesAndFailsTheSourceThatIsNotAudio()
    {
        var folder = TestEnvironment.CreateTempDirectory();
        var records = await WriteTwoTracksAsync(folder);
        var junk = Path.Combine(folder, "junk.flac");
        await File.WriteAllTextAsync(junk, "not audio");
        // The junk file has a .flac name but text content, so it fails only when decoding is
        // tried.
        records.Add(new MusicFileRecord { FilePath = junk, FileName = "junk.flac" });
        var output = Path.Combine(folder, "out");
        var profile = new CompatibleExportProfile("format-mp3", "MP3", string.Empty, CompatibleExportFormat.Mp3, 320, false);

        var result = await new CompatibleExportService().ExportAsync(new CompatibleExportRequest(records, profile, output));

        Assert.Equal(2, result.SuccessCount);
        Assert.True(File.Exists(Path.Combine(output, "first.mp3")));
        Assert.True(File.Exists(Path.Combine(output, "second.mp3")));
        var failed = Assert.Single(result.Items, item => !item.Success);
        Assert.Equal(junk, failed.SourcePath);
        // The failed item still reports an output path, and no file may be left at it.
        Assert.False(File.Exists(failed.OutputPath));
        Assert.Null(result.CueSheetPath);

        // AIFF is its own muxer branch: the artist must survive, not only the title.
        var aiff = new CompatibleExportProfile("format-aiff", "AIFF", string.Empty, CompatibleExportFormat.Aiff, null, false);
        // records[..1] exports only the first track, into a folder of its own.
        var aiffResult = await new CompatibleExportService().ExportAsync(new CompatibleExportRequest(records[..1], aiff, Path.Combine(folder, "aiff")));
        using var exported = TagLib.File.Create(aiffResult.Items[0].OutputPath);
        Assert.Equal(("First Song", "Band"), (exported.Tag.Title, exported.Tag.FirstPerformer));
    }

    [Fact]
    public async Task ExportAsync_CdReadyProfileWritesNumberedWavFilesWithACueSheetAndReadme()
    {
        var folder = TestEnvironment.CreateTempDirectory();
        var records = await WriteTwoTracksAsync(folder);
        var output = Path.Combine(folder, "cd");
        var profile = new CompatibleExportProfile(CompatibleExportProfile.CdReadyWavCueProfileId, "CD", string.Empty, CompatibleExportFormat.Wav, null, true);

        var result = await new CompatibleExportService().ExportAsync(new CompatibleExportRequest(records, profile, output));

        Assert.Equal(0, result.FailureCount);
        Assert.Equal(CompatibleExportPackageKind.CdReadyWavCueFolder, result.PackageKind);
        // Names are a two-digit track number, artist and title, numbered in input order.
        Assert.Equal(["01 - Band - First Song.wav", "02 - Band - Second Song.wav"], result.Items.Select(item => item.OutputFileName));
        using (var wav = TagLib.File.Create(result.Items[0].OutputPath))
        {
            // 44100 Hz, two channels and 16 bits per sample is the CD audio format.
            Assert.Equal((44100, 2, 16), (wav.Properties.AudioSampleRate, wav.Properties.AudioChannels, wav.Properties.BitsPerSample));
        }

        var cueSheet = await File.ReadAllTextAsync(result.CueSheetPath!);
        Assert.Contains("FILE \"02 - Band - Second Song.wav\" WAVE", cueSheet);
        Assert.Contains("TRACK 02 AUDIO", cueSheet);
        Assert.True(File.Exists(result.ReadmePath));
        // SidecarPaths lists the cue sheet first, then the readme.
        Assert.Equal([result.CueSheetPath, result.ReadmePath], result.SidecarPaths);
    }

    private static async Task<List<MusicFileRecord>> WriteTwoTracksAsync(string folder)
    {
        var records = new List<MusicFileRecord>();
        foreach (var name in new[] { "first", "second" })
        {
            // Tags go into the file itself and into the record with matching values, so the export
            // tests can check the written tags.
            var path = TestAudio.WriteTone(Path.Combine(folder, name + ".flac"), 0.5, 0.5);
            // "first" becomes "First Song", and "second" becomes "Second Song".
            var title = char.ToUpperInvariant(name[0]) + name[1..] + " Song";
            using (var file = TagLib.File.Create(path))
            {
                file.Tag.Title = title;
                file.Tag.Performers = ["Band"];
                file.Save();
            }

            records.Add(new MusicFileRecord { FilePath = path, FileName = name + ".flac", Title = title, Artist = "Band" });
        }

        return records;
    }
}
