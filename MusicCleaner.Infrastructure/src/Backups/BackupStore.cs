using System.Text.Json;

namespace MusicCleaner.Infrastructure.Backups;

/// <summary>
/// Keeps one folder per backup session under the local application data folder: the copied files
/// in "files" and the manifest beside them.
/// </summary>
internal sealed class BackupStore
{
    private const string ManifestFileName = "manifest.json";

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    private readonly string _rootDirectory;

    public BackupStore()
        : this(Path.Combine(
              Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
              "MusicCleaner",
              "Backups"))
    {
    }

    public BackupStore(string rootDirectory)
    {
        _rootDirectory = rootDirectory;
    }

    /// <summary>
    /// Creates the session folder together with its "files" subfolder, which the callers copy
    /// into without creating it.
    /// </summary>
    public string CreateSessionDirectory(string sessionId)
    {
        var sessionDirectory = Path.Combine(_rootDirectory, sessionId);
        Directory.CreateDirectory(Path.Combine(sessionDirectory, "files"));
        return sessionDirectory;
    }

    public async Task SaveManifestAsync(string sessionDirectory, BackupManifest manifest, CancellationToken cancellationToken)
    {
        await using var stream = File.Create(Path.Combine(sessionDirectory, ManifestFileName));
        await JsonSerializer.SerializeAsync(stream, manifest, JsonOptions, cancellationToken);
    }

    /// <summary>
    /// The newest session is the one created last, by the time its manifest records; file times
    /// and the second-resolution timestamp in the session ids cannot order two runs made within
    /// moments of each other. Sessions that backed nothing up have no manifest and are passed over.
    /// </summary>
    public async Task<BackupManifest?> LoadLatestManifestAsync(CancellationToken cancellationToken)
    {
        if (!Directory.Exists(_rootDirectory))
        {
            return null;
        }

        BackupManifest? latest = null;
        foreach (var manifestPath in Directory.EnumerateDirectories(_rootDirectory)
                     .Select(directory => Path.Combine(directory, ManifestFileName))
                     .Where(File.Exists))
        {
            await using var stream = File.OpenRead(manifestPath);
            var manifest = await JsonSerializer.DeserializeAsync<BackupManifest>(stream, cancellationToken: cancellationToken);
            if (manifest is not null && (latest is null || manifest.CreatedAtUtc > latest.CreatedAtUtc))
            {
                latest = manifest;
            }
        }

        return latest;
    }
}
