/*
 * Runs NormalizeVolume on a scanned tone file and on a text file named junk.mp3 in one call. The
 * real file must get ReplayGain track tags written, with a negative gain and a peak in range. The
 * junk file must not succeed, and it must not prevent the real file from being repaired.
 */
using MusicCleaner.Core.Models;
using MusicCleaner.Core.Services;
using MusicCleaner.Infrastructure.Backups;
using MusicCleaner.Infrastructure.Repairs;
using MusicCleaner.Infrastructure.Scanning;

namespace MusicCleaner.Tests.Infrastructure;

public class VolumeRepairTests
{
    [Fact]
    public async Task NormalizeVolume_WritesReplayGainTrackTags_AndFailsAFileThatIsNotAudio()
    {
        var root = TestEnvironment.CreateTempDirectory();
        var path = TestAudio.WriteTone(Path.Combine(root, "loud.mp3"), 0.9, 1);
        var record = Assert.Single((await new MusicLibraryScanner().ScanAsync(path, MusicLibraryScanOptions.Default)).Files);
        var junkPath = Path.Combine(root, "junk.mp3");
        await File.WriteAllTextAsync(junkPath, "not audio");
        // Built by hand, since a scan gives no record for an unreadable file; PopulateIssues fills
        // its issue list as a scan would.
        var junk = new MusicFileRecord { FilePath = junkPath, FileName = "junk.mp3" };
        MusicLibraryAnalyzer.PopulateIssues(junk);
        var service = new MusicRepairService(new BackupStore(Path.Combine(root, "backups")));

        var result = await service.ExecuteAsync(RepairActionType.NormalizeVolume, [record, junk], FolderOrganizationSettings.Default);

        Assert.Equal(RepairExecutionStatus.Succeeded, Assert.Single(result.Items, item => item.FilePath == path).Status);
        // NotEqual rather than a fixed status, so either Failed or Skipped passes for the junk
        // file.
        Assert.NotEqual(RepairExecutionStatus.Succeeded, Assert.Single(result.Items, item => item.FilePath == junkPath).Status);
        using var file = TagLib.File.Create(path);
        // The loud tone needs attenuation, so the written track gain is below zero.
        Assert.True(file.Tag.ReplayGainTrackGain < 0, $"gain {file.Tag.ReplayGainTrackGain}");
        Assert.InRange(file.Tag.ReplayGainTrackPeak, 0.8, 1.0);
    }
}
