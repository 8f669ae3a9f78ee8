using System.IO;
using System.Text.Json;
using MusicCleaner.Core.Models;

namespace MusicCleaner;

/// <summary>
/// Keeps the workflow settings chosen in the settings window and the library column layout in one
/// JSON file, so they survive a restart. Each Save rewrites only its own section; every file error
/// is swallowed, and a Load of a section never saved returns null (or the defaults for columns).
/// </summary>
internal sealed class ScanWorkflowSettingsStore
{
    /// <summary>
    /// The same options are used for reading and writing; indenting only keeps the file readable.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    /// <summary>
    /// Serialises read-modify-write within this instance only; another store on the same path takes
    /// a separate lock.
    /// </summary>
    private readonly object _syncRoot = new();
    private readonly string _filePath;

    public ScanWorkflowSettingsStore()
        : this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MusicCleaner", "scan-workflow-settings.json"))
    {
    }

    internal ScanWorkflowSettingsStore(string filePath) => _filePath = filePath;

    public string? LoadRenameTemplate() => Read().RenameTemplate;

    public void SaveRenameTemplate(string template) => Update(settings => settings.RenameTemplate = template);

    public FolderOrganizationSettings? LoadFolderOrganizationSettings() => Read().FolderOrganization;

    public void SaveFolderOrganizationSettings(FolderOrganizationSettings settings)
        => Update(saved => saved.FolderOrganization = ScanWorkflowSettingsFactory.CloneFolderOrganizationSettings(settings));

    public ImportCheckSettings? LoadImportCheckSettings() => Read().ImportChecks;

    public void SaveImportCheckSettings(ImportCheckSettings settings)
        => Update(saved => saved.ImportChecks = ScanWorkflowSettingsFactory.CloneImportCheckSettings(settings));

    /// <summary>
    /// Stored by name so the file stays readable; an unknown name loads as null.
    /// </summary>
    public CoverArtWriteMode? LoadCoverArtWriteMode()
        => Enum.TryParse(Read().CoverArtWriteMode, out CoverArtWriteMode mode) && Enum.IsDefined(mode) ? mode : null;

    public void SaveCoverArtWriteMode(CoverArtWriteMode mode) => Update(settings => settings.CoverArtWriteMode = mode.ToString());

    public int? LoadTrackNumberWidth() => Read().TrackNumberWidth;

    public void SaveTrackNumberWidth(int width) => Update(settings => settings.TrackNumberWidth = width);

    /// <summary>
    /// Never null: a missing section gives a fresh default settings object.
    /// </summary>
    public LibraryColumnVisibilitySettings LoadLibraryColumnVisibility() => Read().LibraryColumns ?? new LibraryColumnVisibilitySettings();

    public void SaveLibraryColumnVisibility(LibraryColumnVisibilitySettings settings) => Update(saved => saved.LibraryColumns = settings);

    private SavedSettings Read()
    {
        lock (_syncRoot)
        {
            try
            {
                // A JSON "null" and a file that fails to parse both read as empty settings, so the
                // next Update writes only the changed section.
                return File.Exists(_filePath)
                    ? JsonSerializer.Deserialize<SavedSettings>(File.ReadAllText(_filePath), JsonOptions) ?? new SavedSettings()
                    : new SavedSettings();
            }
            catch
            {
                return new SavedSettings();
            }
        }
    }

    private void Update(Action<SavedSettings> change)
    {
        lock (_syncRoot)
        {
            try
            {
                // Read takes the same lock again; Monitor locks are reentrant, so this does not
                // deadlock.
                var settings = Read();
                change(settings);
                // The settings folder may not exist before the first save; CreateDirectory does
                // nothing when it does.
                Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
                File.WriteAllText(_filePath, JsonSerializer.Serialize(settings, JsonOptions));
            }
            catch
            {
            }
        }
    }

    private sealed class SavedSettings
    {
        public string? RenameTemplate { get; set; }

        public FolderOrganizationSettings? FolderOrganization { get; set; }

        public ImportCheckSettings? ImportChecks { get; set; }

        public string? CoverArtWriteMode { get; set; }

        public int? TrackNumberWidth { get; set; }

        public LibraryColumnVisibilitySettings? LibraryColumns { get; set; }
    }
}
