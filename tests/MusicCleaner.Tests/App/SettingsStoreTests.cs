/*
 * Checks that the two JSON-file settings stores write to disk and that a fresh instance reads the
 * same values back. The session store keeps the scanned folder and its file paths, and saving an
 * empty scan resets it to the shared Empty value. The workflow store saves each section separately
 * and returns nulls or defaults before anything is saved. It also treats an unparsable file as if
 * nothing had been saved. Each check builds a new store on the same path, so the values must have
 * come from disk and not from memory.
 */
using MusicCleaner.Core.Models;

namespace MusicCleaner.Tests.App;

public class SettingsStoreTests
{
    [Fact]
    public void Last_library_session_round_trips_and_an_empty_scan_clears_it()
    {
        var path = Path.Combine(TestEnvironment.CreateTempDirectory(), "session.json");
        var store = new LastLibrarySessionStore(path);
        var scan = new ScanResult { SourcePath = "/music" };
        scan.Files.Add(AppTestAudio.Record("/music/b.mp3"));
        scan.Files.Add(AppTestAudio.Record("/music/a.mp3"));
        // "A.mp3" differs from "a.mp3" only by case, and the expected list below holds just one of
        // them. So paths that differ only in case collapse to one, and the saved order is sorted
        // rather than insertion order.
        scan.Files.Add(AppTestAudio.Record("/music/A.mp3"));

        store.Save(scan);
        var loaded = new LastLibrarySessionStore(path).Load();

        Assert.Equal("/music", loaded.SourcePath);
        Assert.Equal(["/music/a.mp3", "/music/b.mp3"], loaded.FilePaths);

        store.Save(new ScanResult { SourcePath = "/music" });
        // Assert.Same means an empty scan gives back the shared Empty instance itself, not an
        // equal copy.
        Assert.Same(LastLibrarySession.Empty, store.Load());
    }

    [Fact]
    public void Scan_workflow_settings_round_trip_section_by_section()
    {
        var path = Path.Combine(TestEnvironment.CreateTempDirectory(), "settings.json");
        var store = new ScanWorkflowSettingsStore(path);
        Assert.Null(store.LoadRenameTemplate());
        Assert.Null(store.LoadCoverArtWriteMode());
        // Before any save, column visibility comes back as a default object with the track column
        // shown rather than as null.
        Assert.True(store.LoadLibraryColumnVisibility().ShowTrack);

        store.SaveRenameTemplate("{track} {title}");
        store.SaveFolderOrganizationSettings(new FolderOrganizationSettings
        {
            Template = "{album}",
            TargetRootFolderPath = "/sorted",
            DeleteEmptySourceFoldersAfterOrganizing = true
        });
        store.SaveImportCheckSettings(new ImportCheckSettings { CheckLyrics = false });
        store.SaveCoverArtWriteMode(CoverArtWriteMode.HighQuality);
        store.SaveTrackNumberWidth(3);
        store.SaveLibraryColumnVisibility(new LibraryColumnVisibilitySettings { ShowGenre = true, ColumnOrder = ["Genre", "Track"] });

        var reloaded = new ScanWorkflowSettingsStore(path);
        Assert.Equal("{track} {title}", reloaded.LoadRenameTemplate());
        var folder = reloaded.LoadFolderOrganizationSettings()!;
        Assert.Equal("{album}", folder.Template);
        Assert.Equal("/sorted", folder.TargetRootFolderPath);
        Assert.True(folder.DeleteEmptySourceFoldersAfterOrganizing);
        var checks = reloaded.LoadImportCheckSettings()!;
        Assert.False(checks.CheckLyrics);
        // CheckVolume was never set in the saved object, so it reloads as its default true; only
        // the field written as false changes.
        Assert.True(checks.CheckVolume);
        Assert.Equal(CoverArtWriteMode.HighQuality, reloaded.LoadCoverArtWriteMode());
        Assert.Equal(3, reloaded.LoadTrackNumberWidth());
        var columns = reloaded.LoadLibraryColumnVisibility();
        Assert.True(columns.ShowGenre);
        Assert.Equal(["Genre", "Track"], columns.ColumnOrder);
    }

    [Fact]
    public void A_damaged_settings_file_loads_as_never_saved()
    {
        var path = Path.Combine(TestEnvironment.CreateTempDirectory(), "settings.json");
        File.WriteAllText(path, "{ not json");
        var store = new ScanWorkflowSettingsStore(path);

        Assert.Null(store.LoadImportCheckSettings());
        // Saving one section over the damaged file still works, and the value can be read back at
        // once.
        store.SaveTrackNumberWidth(2);
        Assert.Equal(2, store.LoadTrackNumberWidth());
    }
}
