using MusicCleaner.Core.Models;

namespace MusicCleaner.Tests.App;

/// <summary>
/// Checks that ScanWorkflowSettingsFactory.BuildScanOptions copies each ImportCheckSettings flag
/// onto the scan option of the same name and passes the templates and folder settings through. It
/// also checks that the scan mode and count arguments do not change the result.
/// </summary>
public class ScanWorkflowSettingsFactoryTests
{
    /// <summary>
    /// Built by reflection, so every property of ImportCheckSettings becomes its own case.
    /// MusicLibraryScanOptions needs a bool property with the same name, or the lookup at 696
    /// returns null and the test throws.
    /// </summary>
    public static TheoryData<string> ImportChecks => new(
        typeof(ImportCheckSettings).GetProperties().Select(property => property.Name));

    [Theory]
    [MemberData(nameof(ImportChecks))]
    public void Each_import_check_switches_only_its_own_scan_option(string checkName)
    {
        var checks = new ImportCheckSettings();
        // A fresh ImportCheckSettings has every check on, as the loop below expects, so turning
        // one off should clear exactly one option.
        typeof(ImportCheckSettings).GetProperty(checkName)!.SetValue(checks, false);
        var folders = new FolderOrganizationSettings { Template = "{artist}" };

        var options = ScanWorkflowSettingsFactory.BuildScanOptions("FolderImport", 3, checks, folders, "{title}");

        foreach (var property in typeof(ImportCheckSettings).GetProperties())
        {
            var optionValue = (bool)typeof(MusicLibraryScanOptions).GetProperty(property.Name)!.GetValue(options)!;
            Assert.Equal(property.Name != checkName, optionValue);
        }

        Assert.Equal("{title}", options.FileNameTemplate);
        Assert.Same(folders, options.FolderOrganizationSettings);
    }

    [Fact]
    public void Options_do_not_depend_on_the_scan_mode_so_remembered_scans_stay_reusable()
    {
        var checks = new ImportCheckSettings { CheckCoverArt = false };

        // The two calls differ only in the mode name and the number (120 against 7). The coverage
        // and replay-gain options must come out the same, with CoverArt off and replay gain on.
        var imported = ScanWorkflowSettingsFactory.BuildScanOptions("FolderImport", 120, checks, FolderOrganizationSettings.Default, "{title}");
        var restored = ScanWorkflowSettingsFactory.BuildScanOptions("RestoredLibrary", 7, checks, FolderOrganizationSettings.Default, "{title}");

        Assert.False(imported.IncludeCoverDimensions);
        Assert.True(imported.IncludeReplayGainData);
        Assert.Equal(imported.IncludeCoverDimensions, restored.IncludeCoverDimensions);
        Assert.Equal(imported.IncludeReplayGainData, restored.IncludeReplayGainData);
    }
}
