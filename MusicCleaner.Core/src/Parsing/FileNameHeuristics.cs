/*
 * Cleans and parses music file and folder names, and renders naming templates into file names and
 * library folder paths. Templates use {token} and {token|fallback} placeholders plus [...]
 * optional groups: optional groups are expanded first, then each token is resolved from a
 * MusicFileRecord, with every value passed through CleanValue and CleanForPath. CanBuildTemplate
 * gates the Try* builders. Strict callers (repair names, folder paths) need a real value for every
 * remaining token, while lenient ones accept "Unknown Artist" style fallbacks. Generated names are
 * fitted under a fixed path length and, when the name is taken, given a " (n)" suffix. The
 * organization-root helpers strip trailing folders that already match the expected layout, so an
 * already organized file compares equal to its target.
 */
using System.Text.RegularExpressions;
using MusicCleaner.Core.Models;

namespace MusicCleaner.Core.Parsing;

public static class FileNameHeuristics
{
    /// <summary>
    /// Both platform separators plus literal backslash and slash, so splitting treats either style
    /// as a separator on any OS.
    /// </summary>
    private static readonly char[] PathSeparators =
    [
        Path.DirectorySeparatorChar,
        Path.AltDirectorySeparatorChar,
        '\\',
        '/'
    ];

    /// <summary>
    /// Matches a hyphen with any surrounding spaces; ParseArtistAndTitle limits the split to two
    /// parts.
    /// </summary>
    private static readonly Regex SeparatorRegex = new(@"\s*-\s*", RegexOptions.Compiled);
    /// <summary>
    /// Strips a leading track prefix followed by a dash, underscore or dot. The prefix is one to
    /// three digits, or a letter plus one or two digits such as "A1": "07. Song" becomes "Song".
    /// </summary>
    private static readonly Regex LeadingTrackNumberRegex = new(@"^\s*(?:\d{1,3}|[A-Z]\d{1,2})\s*[-_.]\s*", RegexOptions.Compiled | RegexOptions.IgnoreCase);
    /// <summary>
    /// Matches folder names numbered 1 to 99, with optional leading zeros and an optional disc,
    /// disk, cd, vol or volume prefix. "CD1", "Disc 02" and "01" match; "0" and "100" do not.
    /// </summary>
    private static readonly Regex DiscFolderRegex = new(@"^(?:(?:disc|disk|cd|vol(?:ume)?)\s*)?0*[1-9]\d?$", RegexOptions.Compiled | RegexOptions.IgnoreCase);
    /// <summary>
    /// Non-greedy, so "Song (Live) [HD]" loses each bracketed part separately rather than
    /// everything from the first opener to the last closer.
    /// </summary>
    private static readonly Regex NoiseRegex = new(@"(\[.*?\]|\(.*?\)|\{.*?\})", RegexOptions.Compiled);
    /// <summary>
    /// Content may not contain square brackets, so only innermost groups match;
    /// ExpandOptionalGroups loops to reach outer ones.
    /// </summary>
    private static readonly Regex OptionalGroupRegex = new(@"\[(?<content>[^\[\]]*)\]", RegexOptions.Compiled);
    /// <summary>
    /// Accepts "{name}" or "{name|fallback}"; fallback text may not contain braces.
    /// </summary>
    private static readonly Regex TokenRegex = new(@"\{(?<name>[a-z0-9_]+)(?:\|(?<fallback>[^{}]*))?\}", RegexOptions.Compiled | RegexOptions.IgnoreCase);
    /// <summary>
    /// The x option ignores pattern whitespace, so line breaks here are layout only and spaces must
    /// be written as \s. The first branch matches domain-like words ending in com, net, org, cc or
    /// cn; the second matches download and bitrate tags.
    /// </summary>
    private static readonly Regex DownloadAdRegex = new(@"(?ix)
        \b(?:www\.[\w.-]+|[\w.-]+\.(?:com|net|org|cc|cn))\b|
        \b(?:free\s*mp3|mp3\s*download|download\s*from|official\s*video|lyrics?\s*video|320\s*kbps|128\s*kbps)\b",
        RegexOptions.Compiled);

    /// <summary>
    /// Compared after trimming and lowercasing: " TRACK 01 " counts as a placeholder, "Track 02"
    /// does not.
    /// </summary>
    private static readonly string[] PlaceholderValues =
    [
        "unknown",
        "unknown artist",
        "unknown album",
        "track",
        "track01",
        "track 01"
    ];

    /// <summary>
    /// Process-wide width for the {track} token, read on every render. The default of 1 means no
    /// zero padding.
    /// </summary>
    public static int CurrentTrackNumberWidth { get; set; } = 1;
    /// <summary>
    /// Upper bound on directory plus file name length, enforced by TryConstrainFileNameForPath.
    /// </summary>
    public const int WindowsSafePathLength = 240;

    public const string DefaultFileNameTemplate = "{artist} - {title}";
    /// <summary>
    /// Written with a backslash; RenderPathTemplate converts every separator style to the platform
    /// one.
    /// </summary>
    public const string DefaultFolderTemplate = @"{artist}\{album}";

    public static bool IsMissingOrPlaceholder(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return true;
        }

        var normalized = value.Trim().ToLowerInvariant();
        return PlaceholderValues.Contains(normalized);
    }

    public static bool LooksLikeMessyFileName(string fileNameWithoutExtension)
    {
        if (string.IsNullOrWhiteSpace(fileNameWithoutExtension))
        {
            return true;
        }

        var value = fileNameWithoutExtension.Trim();
        // Names made only of digits, dashes, underscores and spaces, such as "01 - 02", are
        // treated as messy.
        if (Regex.IsMatch(value, @"^[\d\-_ ]+$"))
        {
            return true;
        }

        // Runs of two or more replacement characters, or three or more question marks, are treated
        // as garbled text.
        if (Regex.IsMatch(value, @"[�]{2,}|[?]{3,}"))
        {
            return true;
        }

        var lower = value.ToLowerInvariant();
        // The substring checks match these terms anywhere, even inside longer words.
        // DownloadAdRegex adds domain-like words and bitrate tags.
        return lower.Contains("download") ||
               lower.Contains("www.") ||
               lower.Contains("free mp3") ||
               lower.Contains("official video") ||
               DownloadAdRegex.IsMatch(value);
    }

    public static (string? Artist, string? Title) ParseArtistAndTitle(string fileNameWithoutExtension)
    {
        if (string.IsNullOrWhiteSpace(fileNameWithoutExtension))
        {
            return (null, null);
        }

        // Trace: "01 - Artist - Song [320]" loses "[320]", has its spaces collapsed and loses the
        // "01 - " prefix, leaving "Artist - Song". Removing noise first lets the anchored
        // track-number pattern see the real start after trimming.
        var cleaned = NoiseRegex.Replace(fileNameWithoutExtension, " ");
        cleaned = Regex.Replace(cleaned, @"\s{2,}", " ").Trim();
        cleaned = LeadingTrackNumberRegex.Replace(cleaned, string.Empty).Trim();

        // At most two parts, so "A - B - C" gives artist "A" and title "B - C".
        var parts = SeparatorRegex.Split(cleaned, 2);
        if (parts.Length == 2)
        {
            return (CleanValue(parts[0]), CleanValue(parts[1]));
        }

        // With no separator the whole cleaned name becomes the title and the artist stays null.
        return (null, CleanValue(cleaned));
    }

    public static string? GuessAlbumFromPath(string filePath)
    {
        // Only the immediate parent folder name is used; a path with no directory part returns
        // null.
        var parent = Path.GetDirectoryName(filePath);
        if (string.IsNullOrWhiteSpace(parent))
        {
            return null;
        }

        var folder = CleanValue(Path.GetFileName(parent));
        return folder;
    }

    public static string BuildStandardFileName(MusicFileRecord record)
    {
        // The template is not validated here, so unknown tokens render as empty text; the original
        // extension is kept.
        return BuildStandardFileName(record, DefaultFileNameTemplate);
    }

    public static string BuildStandardFileName(MusicFileRecord record, string template)
    {
        var extension = Path.GetExtension(record.FilePath);
        return $"{BuildFileNameWithoutExtension(record, template)}{extension}";
    }

    public static string BuildOrganizedPath(string libraryRoot, MusicFileRecord record)
    {
        // Keeps the record's current file name and places it under the default artist/album
        // layout.
        return BuildOrganizedPath(libraryRoot, record, DefaultFolderTemplate, record.FileName);
    }

    public static string BuildOrganizedPath(string libraryRoot, MusicFileRecord record, string folderTemplate, string fileName)
    {
        var directoryPath = BuildOrganizedDirectoryPath(libraryRoot, record, folderTemplate);
        return Path.Combine(directoryPath, fileName);
    }

    public static string BuildOrganizedDirectoryPath(string libraryRoot, MusicFileRecord record, string folderTemplate)
    {
        // BuildFolderPath never returns empty: an unusable template falls back to a single artist
        // folder.
        var albumFolderPath = BuildFolderPath(record, folderTemplate);
        return Path.Combine(libraryRoot, albumFolderPath);
    }

    public static bool LooksLikeMisorganizedPath(MusicFileRecord record)
    {
        return LooksLikeMisorganizedPath(record, FolderOrganizationSettings.Default);
    }

    public static bool LooksLikeMisorganizedPath(MusicFileRecord record, FolderOrganizationSettings settings)
    {
        var currentDirectory = Path.GetDirectoryName(record.FilePath);
        if (string.IsNullOrWhiteSpace(currentDirectory))
        {
            return false;
        }

        // A file whose template cannot be filled with real values is not reported as misorganized.
        if (!TryBuildFolderPath(record, settings.Template, out var expectedRelativePath))
        {
            return false;
        }

        // The root is found by stripping trailing folders that already match the expected layout,
        // so a file already in "root/Artist/Album" yields "root" again.
        var rootDirectory = GetOrganizationRootDirectory(
            record.FilePath,
            settings.TargetRootFolderPath,
            expectedRelativePath);
        var expectedDirectory = Path.GetFullPath(Path.Combine(rootDirectory, expectedRelativePath));
        // Example: "/music/Artist/Album/01.flac" with expected "Artist/Album" resolves root
        // "/music" and target "/music/Artist/Album", which is equal, so the result is false.
        // "/music/Downloads/01.flac" keeps root "/music/Downloads" and compares unequal. The
        // comparison ignores case.
        return !string.Equals(Path.GetFullPath(currentDirectory), expectedDirectory, StringComparison.OrdinalIgnoreCase);
    }

    public static string? CleanForPath(string? value)
    {
        // CleanValue runs first. Characters from the platform's invalid file name set then become
        // spaces, so "AC/DC" becomes "AC DC".
        var cleaned = CleanValue(value);
        if (string.IsNullOrWhiteSpace(cleaned))
        {
            return null;
        }

        foreach (var invalid in Path.GetInvalidFileNameChars())
        {
            cleaned = cleaned.Replace(invalid, ' ');
        }

        // Dots are trimmed from both ends after collapsing spaces. An empty result returns null so
        // callers can chain ?? fallbacks.
        cleaned = Regex.Replace(cleaned, @"\s{2,}", " ").Trim().Trim('.');
        return string.IsNullOrWhiteSpace(cleaned) ? null : cleaned;
    }

    public static IReadOnlyList<string> GetUnknownTemplateTokens(string? template)
    {
        if (string.IsNullOrWhiteSpace(template))
        {
            return [];
        }

        // With a null record, TryGetTokenValue gives an empty string for each known name and null
        // for any other, so support is tested without record data. The result is distinct and
        // sorted, both ignoring case.
        return TokenRegex.Matches(template)
            .Select(match => match.Groups["name"].Value)
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Where(name => !TryResolveToken(name, null, out _))
            .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    public static bool TemplateContainsSupportedToken(string? template)
    {
        if (string.IsNullOrWhiteSpace(template))
        {
            return false;
        }

        // Needs at least one recognized token, so plain text or only unknown tokens fails.
        foreach (Match tokenMatch in TokenRegex.Matches(template))
        {
            if (TryResolveToken(tokenMatch.Groups["name"].Value, null, out _))
            {
                return true;
            }
        }

        return false;
    }

    public static bool TryBuildStandardFileName(MusicFileRecord record, string? template, out string fileName)
    {
        fileName = string.Empty;
        // Lenient: the template must be valid, but missing tags may still render as "Unknown
        // Artist" or "Unknown Album".
        if (!CanBuildTemplate(template, requireMeaningfulValues: false, record))
        {
            return false;
        }

        var extension = Path.GetExtension(record.FilePath);
        var baseName = BuildFileNameWithoutExtension(record, template!);
        // BuildFileNameWithoutExtension can fall through to an empty file-name stem, so blank is
        // still possible.
        if (string.IsNullOrWhiteSpace(baseName))
        {
            return false;
        }

        fileName = $"{baseName}{extension}";
        return true;
    }

    public static bool TryBuildRepairFileName(MusicFileRecord record, string? template, out string fileName)
    {
        fileName = string.Empty;
        // Strict check first: every token left after optional groups must yield a real value or
        // its own |fallback. So "{artist} - {title}" fails for a record with no artist rather than
        // producing "Unknown Artist - ...".
        if (!CanBuildTemplate(template, requireMeaningfulValues: true, record))
        {
            return false;
        }

        return TryBuildStandardFileName(record, template, out fileName);
    }

    public static bool TryBuildRepairFileName(
        MusicFileRecord record,
        string? template,
        string? directoryPath,
        out string fileName,
        out bool wasShortened)
    {
        fileName = string.Empty;
        wasShortened = false;

        if (!TryBuildRepairFileName(record, template, out var unconstrainedFileName))
        {
            return false;
        }

        // Fits the template result under WindowsSafePathLength for the given directory.
        return TryConstrainFileNameForPath(directoryPath, unconstrainedFileName, out fileName, out wasShortened);
    }

    public static bool TryBuildAvailableRepairFileName(
        MusicFileRecord record,
        string? template,
        string? directoryPath,
        out string fileName,
        out bool wasShortened)
    {
        fileName = string.Empty;
        wasShortened = false;

        if (!TryBuildRepairFileName(record, template, out var unconstrainedFileName))
        {
            return false;
        }

        // Also steps around an existing file with a numbered suffix; the record's own path counts
        // as free.
        return TryBuildAvailableFileNameForPath(directoryPath, unconstrainedFileName, record.FilePath, out fileName, out wasShortened);
    }

    public static bool TryBuildAvailableFileNameForPath(
        string? directoryPath,
        string fileName,
        string currentFilePath,
        out string availableFileName,
        out bool wasShortened)
    {
        availableFileName = string.Empty;
        wasShortened = false;

        if (!TryConstrainFileNameForPath(directoryPath, fileName, out var candidateFileName, out var constrained))
        {
            return false;
        }

        // A name that is free, or already belongs to the current file, is used as is, so renaming
        // a file to its present name succeeds.
        if (IsPathAvailableForCurrentFile(directoryPath!, candidateFileName, currentFilePath))
        {
            availableFileName = candidateFileName;
            wasShortened = constrained;
            return true;
        }

        // Suffixed names are built from the unconstrained name and constrained again, since " (n)"
        // adds length.
        var baseName = Path.GetFileNameWithoutExtension(fileName);
        var extension = Path.GetExtension(fileName);

        // Tries " (2)" through " (999)": "Song.mp3" becomes "Song (2).mp3", then "Song (3).mp3".
        // When all are taken the method returns false.
        for (var duplicateNumber = 2; duplicateNumber < 1000; duplicateNumber++)
        {
            var duplicateFileName = $"{baseName} ({duplicateNumber}){extension}";
            if (!TryConstrainFileNameForPath(directoryPath, duplicateFileName, out var constrainedDuplicateFileName, out var duplicateNeededShortening))
            {
                return false;
            }

            if (IsPathAvailableForCurrentFile(directoryPath!, constrainedDuplicateFileName, currentFilePath))
            {
                availableFileName = constrainedDuplicateFileName;
                // Reports shortening if either the first candidate or the suffixed name was
                // truncated.
                wasShortened = constrained || duplicateNeededShortening;
                return true;
            }
        }

        return false;
    }

    public static bool TryBuildRepairTargetPath(
        MusicFileRecord record,
        string? template,
        string? directoryPath,
        out string targetPath,
        out bool wasShortened)
    {
        targetPath = string.Empty;
        wasShortened = false;

        if (!TryBuildRepairFileName(record, template, directoryPath, out var fileName, out wasShortened))
        {
            return false;
        }

        try
        {
            // GetFullPath can throw on an invalid directory; the catch resets both outputs and
            // returns false.
            targetPath = Path.Combine(GetNormalizedDirectoryPath(directoryPath!), fileName);
        }
        catch
        {
            targetPath = string.Empty;
            wasShortened = false;
            return false;
        }

        return true;
    }

    public static bool TryConstrainFileNameForPath(
        string? directoryPath,
        string? fileName,
        out string constrainedFileName,
        out bool wasShortened)
    {
        constrainedFileName = string.Empty;
        wasShortened = false;

        // Blank inputs and directory normalization errors give false rather than throwing.
        if (string.IsNullOrWhiteSpace(directoryPath) || string.IsNullOrWhiteSpace(fileName))
        {
            return false;
        }

        string normalizedDirectoryPath;
        try
        {
            normalizedDirectoryPath = GetNormalizedDirectoryPath(directoryPath);
        }
        catch
        {
            return false;
        }

        // GetFileName drops any directory part in the supplied name.
        var normalizedFileName = Path.GetFileName(fileName.Trim());
        if (string.IsNullOrWhiteSpace(normalizedFileName))
        {
            return false;
        }

        if (Path.Combine(normalizedDirectoryPath, normalizedFileName).Length <= WindowsSafePathLength)
        {
            constrainedFileName = normalizedFileName;
            return true;
        }

        var extension = Path.GetExtension(normalizedFileName);
        var fileNameWithoutExtension = Path.GetFileNameWithoutExtension(normalizedFileName);
        // Example: a 200-character directory and ".flac" give 240 - 200 - 1 = 39 for name plus
        // extension, and 34 for the stem. A 50-character stem becomes its first 31 characters plus
        // "...", making the path exactly 240. Both maxima are clamped to at least 1.
        var maxFileNameWithoutExtensionLength = Math.Max(1, WindowsSafePathLength - normalizedDirectoryPath.Length - 1);
        var maxFileNameLength = Math.Max(1, maxFileNameWithoutExtensionLength - extension.Length);
        constrainedFileName = TruncateForPathLimit(fileNameWithoutExtension, maxFileNameLength) + extension;
        wasShortened = !string.Equals(constrainedFileName, normalizedFileName, StringComparison.Ordinal);
        return true;
    }

    public static bool TryBuildExpectedFileName(MusicFileRecord record, string? template, out string fileName)
    {
        // Uses the same strict rules as repair names.
        return TryBuildRepairFileName(record, template, out fileName);
    }

    public static bool TryBuildFolderPath(MusicFileRecord record, string? template, out string folderPath)
    {
        folderPath = string.Empty;
        if (!CanBuildTemplate(template, requireMeaningfulValues: true, record))
        {
            return false;
        }

        // Every rendered segment can be dropped, so an empty path still fails.
        folderPath = RenderPathTemplate(record, template!);
        return !string.IsNullOrWhiteSpace(folderPath);
    }

    private static bool CanBuildTemplate(string? template, bool requireMeaningfulValues, MusicFileRecord? record)
    {
        if (string.IsNullOrWhiteSpace(template))
        {
            return false;
        }

        // Unknown tokens are rejected first, then templates with no known token. For strict
        // callers, the per-token value check comes last.
        if (GetUnknownTemplateTokens(template).Count > 0)
        {
            return false;
        }

        if (!TemplateContainsSupportedToken(template))
        {
            return false;
        }

        return !requireMeaningfulValues || HasRequiredTokenValues(record, template);
    }

    public static string BuildFolderPath(MusicFileRecord record, string? template)
    {
        // When the template fails, uses one folder named for the album artist, else the artist,
        // else "Unknown Artist".
        return TryBuildFolderPath(record, template, out var folderPath)
            ? folderPath
            : CleanForPath(record.AlbumArtist) ?? CleanForPath(record.Artist) ?? "Unknown Artist";
    }

    public static string GetOrganizationRootDirectory(string filePath, string? configuredRootFolderPath)
    {
        return GetOrganizationRootDirectory(filePath, configuredRootFolderPath, null);
    }

    public static string GetOrganizationRootDirectory(
        string filePath,
        string? configuredRootFolderPath,
        string? expectedRelativeFolderPath)
    {
        // A configured root takes priority over the file's directory. Either is made absolute,
        // then stripped of trailing layout folders.
        if (!string.IsNullOrWhiteSpace(configuredRootFolderPath))
        {
            return NormalizeOrganizationRootDirectory(
                Path.GetFullPath(configuredRootFolderPath.Trim()),
                expectedRelativeFolderPath);
        }

        var currentDirectory = Path.GetDirectoryName(filePath);
        var rootDirectory = string.IsNullOrWhiteSpace(currentDirectory)
            ? string.Empty
            : Path.GetFullPath(currentDirectory);
        return NormalizeOrganizationRootDirectory(rootDirectory, expectedRelativeFolderPath);
    }

    private static string NormalizeOrganizationRootDirectory(string rootDirectory, string? expectedRelativeFolderPath)
    {
        // Without a root or an expected layout there is nothing to strip.
        if (string.IsNullOrWhiteSpace(rootDirectory) || string.IsNullOrWhiteSpace(expectedRelativeFolderPath))
        {
            return rootDirectory;
        }

        var expectedSegments = expectedRelativeFolderPath
            .Split(PathSeparators, StringSplitOptions.RemoveEmptyEntries)
            .Where(segment => !string.IsNullOrWhiteSpace(segment))
            .ToArray();

        // A disc folder whose parent ends with the full expected layout is removed first, so
        // ".../Artist/Album/CD1" becomes ".../Artist/Album".
        if (TryRemoveTrailingDiscFolderSegment(rootDirectory, expectedSegments, out var parentDirectory))
        {
            rootDirectory = parentDirectory;
        }

        // Then repeatedly strips the longest leading part of the layout found at the end. With
        // [Artist, Album], both ".../Artist/Album" and ".../Artist" reduce to "...". The loop
        // stops when nothing matches or no parent is left.
        while (TryGetTrailingOrganizationSegmentCount(rootDirectory, expectedSegments, out var segmentCount) &&
               TryRemoveTrailingSegments(rootDirectory, segmentCount, out var trimmedDirectory))
        {
            rootDirectory = trimmedDirectory;
        }

        return rootDirectory;
    }

    public static string? TryBuildExpectedFolderSummary(MusicFileRecord record, string? template)
    {
        return TryBuildFolderPath(record, template, out var folderPath)
            ? folderPath
            : null;
    }

    private static string BuildFileNameWithoutExtension(MusicFileRecord record, string template)
    {
        // Optional groups are resolved before tokens, so a dropped group takes its literal text
        // with it.
        var expanded = ExpandOptionalGroups(template, record);
        var replaced = TokenRegex.Replace(expanded, match =>
        {
            return TryResolveToken(match, record, out var value) ? value ?? string.Empty : string.Empty;
        });

        replaced = Regex.Replace(replaced, @"\s{2,}", " ").Trim();
        // Trims separators left dangling by empty tokens: "Artist -" becomes "Artist".
        replaced = replaced.Trim(' ', '-', '_');
        // If nothing usable remains, falls back to the cleaned title, then the original file name
        // stem.
        return CleanForPath(replaced) ?? CleanForPath(record.Title) ?? Path.GetFileNameWithoutExtension(record.FileName);
    }

    private static string ExpandOptionalGroups(string template, MusicFileRecord? record)
    {
        var expanded = template;
        // Each pass replaces the innermost groups. Removing their brackets can expose an outer
        // group, so the loop runs until no bracket pair remains.
        while (OptionalGroupRegex.IsMatch(expanded))
        {
            expanded = OptionalGroupRegex.Replace(expanded, match =>
            {
                var content = match.Groups["content"].Value;
                // Example: "[{album} - ]{title}" with no album becomes "{title}"; with an album,
                // the group loses only its brackets.
                return OptionalGroupHasValue(content, record) ? ExpandOptionalGroups(content, record) : string.Empty;
            });
        }

        return expanded;
    }

    private static bool OptionalGroupHasValue(string content, MusicFileRecord? record)
    {
        var tokens = TokenRegex.Matches(content);
        if (tokens.Count == 0)
        {
            // A group of literal text only is kept when it is non-blank; "[]" and "[ ]" are
            // dropped.
            return !string.IsNullOrWhiteSpace(content);
        }

        foreach (Match token in tokens)
        {
            // One real value keeps the group; safe fallbacks such as "Unknown Album" do not count.
            if (TryResolveMeaningfulToken(token, record, out var value) && !string.IsNullOrWhiteSpace(value))
            {
                return true;
            }
        }

        return false;
    }

    private static bool HasRequiredTokenValues(MusicFileRecord? record, string template)
    {
        var expanded = ExpandOptionalGroups(template, record);
        foreach (Match token in TokenRegex.Matches(expanded))
        {
            // A known token with no value and no |fallback fails the whole template.
            if (!TryResolveMeaningfulToken(token, record, out var value) || string.IsNullOrWhiteSpace(value))
            {
                return false;
            }
        }

        return true;
    }

    private static bool TryResolveToken(string tokenName, MusicFileRecord? record, out string? value)
    {
        value = TryGetTokenValue(tokenName, record, allowSafeFallbacks: true, out var result) ? result : null;
        return value is not null;
    }

    private static bool TryResolveToken(Match tokenMatch, MusicFileRecord? record, out string? value)
    {
        // A known name whose value is null still succeeds here and renders as empty. Only
        // unsupported names return false, which the second call detects.
        if (!TryGetTokenValue(tokenMatch.Groups["name"].Value, record, allowSafeFallbacks: true, out value) &&
            !TryResolveToken(tokenMatch.Groups["name"].Value, null, out _))
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(value) && tokenMatch.Groups["fallback"].Success)
        {
            // The |fallback text replaces a blank value and is cleaned like any other value.
            value = CleanForPath(tokenMatch.Groups["fallback"].Value);
        }

        return true;
    }

    private static bool TryGetTokenValue(string tokenName, MusicFileRecord? record, bool allowSafeFallbacks, out string? value)
    {
        // Names are matched ignoring case. With allowSafeFallbacks, a missing artist or album
        // becomes "Unknown Artist" or "Unknown Album"; title always falls back to the file name
        // stem.
        value = tokenName.ToLowerInvariant() switch
        {
            "artist" => record is null ? string.Empty : CleanForPath(record.Artist) ?? (allowSafeFallbacks ? "Unknown Artist" : null),
            "albumartist" => record is null ? string.Empty : CleanForPath(record.AlbumArtist) ?? CleanForPath(record.Artist) ?? (allowSafeFallbacks ? "Unknown Artist" : null),
            "artist_or_albumartist" => record is null ? string.Empty : CleanForPath(record.Artist) ?? CleanForPath(record.AlbumArtist) ?? (allowSafeFallbacks ? "Unknown Artist" : null),
            "albumartist_or_artist" => record is null ? string.Empty : CleanForPath(record.AlbumArtist) ?? CleanForPath(record.Artist) ?? (allowSafeFallbacks ? "Unknown Artist" : null),
            "album" => record is null ? string.Empty : CleanForPath(record.Album) ?? (allowSafeFallbacks ? "Unknown Album" : null),
            "title" => record is null ? string.Empty : CleanForPath(record.Title) ?? CleanForPath(Path.GetFileNameWithoutExtension(record.FileName)),
            "filename" => record is null ? string.Empty : CleanForPath(Path.GetFileNameWithoutExtension(record.FileName)),
            "parentfolder" => record is null ? string.Empty : CleanForPath(Path.GetFileName(Path.GetDirectoryName(record.FilePath))),
            "track" => record is null ? string.Empty : FormatNumber(record.TrackNumber, CurrentTrackNumberWidth),
            "track2" => record is null ? string.Empty : FormatNumber(record.TrackNumber, 2),
            "track3" => record is null ? string.Empty : FormatNumber(record.TrackNumber, 3),
            "disc" => record is null ? string.Empty : FormatNumber(record.DiscNumber, 1),
            "disc2" => record is null ? string.Empty : FormatNumber(record.DiscNumber, 2),
            "year" => record is null ? string.Empty : record.Year?.ToString(System.Globalization.CultureInfo.InvariantCulture),
            "title_titlecase" => record is null ? string.Empty : ToTitleCase(CleanForPath(record.Title) ?? CleanForPath(Path.GetFileNameWithoutExtension(record.FileName))),
            "artist_titlecase" => record is null ? string.Empty : ToTitleCase(CleanForPath(record.Artist) ?? (allowSafeFallbacks ? "Unknown Artist" : null)),
            "albumartist_titlecase" => record is null ? string.Empty : ToTitleCase(CleanForPath(record.AlbumArtist) ?? CleanForPath(record.Artist) ?? (allowSafeFallbacks ? "Unknown Artist" : null)),
            "album_titlecase" => record is null ? string.Empty : ToTitleCase(CleanForPath(record.Album) ?? (allowSafeFallbacks ? "Unknown Album" : null)),
            _ => null
        };

        return value is not null;
    }

    private static bool TryResolveMeaningfulToken(Match tokenMatch, MusicFileRecord? record, out string? value)
    {
        if (!TryGetTokenValue(tokenMatch.Groups["name"].Value, record, allowSafeFallbacks: false, out value) &&
            !TryResolveToken(tokenMatch.Groups["name"].Value, null, out _))
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(value) && tokenMatch.Groups["fallback"].Success)
        {
            value = CleanForPath(tokenMatch.Groups["fallback"].Value);
        }

        // Unlike TryResolveToken, a known token with no value and no fallback reports false here.
        return value is not null;
    }

    private static string RenderPathTemplate(MusicFileRecord record, string template)
    {
        var expanded = ExpandOptionalGroups(template, record);
        var replaced = TokenRegex.Replace(expanded, match =>
        {
            return TryResolveToken(match, record, out var value) ? value ?? string.Empty : string.Empty;
        });

        replaced = Regex.Replace(replaced, @"\s{2,}", " ").Trim();
        replaced = replaced
            .Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar)
            .Replace('/', Path.DirectorySeparatorChar)
            .Replace('\\', Path.DirectorySeparatorChar);

        // CleanForPath already turned separators inside token values into spaces, so only
        // separators written in the template create folders. Empty segments vanish:
        // "{artist}\[{year}]\{album}" with no year gives two folders.
        var segments = replaced
            .Split(PathSeparators, StringSplitOptions.RemoveEmptyEntries)
            .Select(CleanForPath)
            .Where(segment => !string.IsNullOrWhiteSpace(segment))
            .ToArray();

        return string.Join(Path.DirectorySeparatorChar, segments!);
    }

    private static bool DirectoryEndsWithSegments(string directoryPath, IReadOnlyList<string> expectedSegments)
    {
        // Walks from the last expected segment back through parent folders, comparing names while
        // ignoring case. Running out of parents fails.
        var directory = new DirectoryInfo(directoryPath.TrimEnd(PathSeparators));
        for (var index = expectedSegments.Count - 1; index >= 0; index--)
        {
            if (directory is null || !string.Equals(directory.Name, expectedSegments[index], StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            directory = directory.Parent;
        }

        return true;
    }

    private static bool TryGetTrailingOrganizationSegmentCount(
        string directoryPath,
        IReadOnlyList<string> expectedSegments,
        out int segmentCount)
    {
        segmentCount = 0;
        // Longest prefix first: [Artist, Album] checks "Artist/Album" before "Artist". "Album"
        // alone is never tried.
        for (var candidateCount = expectedSegments.Count; candidateCount > 0; candidateCount--)
        {
            var candidateSegments = expectedSegments.Take(candidateCount).ToArray();
            if (DirectoryEndsWithSegments(directoryPath, candidateSegments))
            {
                segmentCount = candidateCount;
                return true;
            }
        }

        return false;
    }

    private static bool TryRemoveTrailingDiscFolderSegment(
        string directoryPath,
        IReadOnlyList<string> expectedSegments,
        out string parentDirectory)
    {
        parentDirectory = directoryPath;
        if (expectedSegments.Count == 0)
        {
            return false;
        }

        var directory = new DirectoryInfo(directoryPath.TrimEnd(PathSeparators));
        // Needs a parent, a disc-style folder name, and a parent ending with every expected
        // segment.
        if (directory.Parent is null ||
            !DiscFolderRegex.IsMatch(directory.Name) ||
            !DirectoryEndsWithSegments(directory.Parent.FullName, expectedSegments))
        {
            return false;
        }

        parentDirectory = directory.Parent.FullName;
        return true;
    }

    private static bool TryRemoveTrailingSegments(string directoryPath, int segmentCount, out string parentDirectory)
    {
        parentDirectory = directoryPath;
        var directory = new DirectoryInfo(directoryPath.TrimEnd(PathSeparators));
        // Returns false, leaving the output unchanged, if parents run out before the count is
        // removed.
        for (var index = 0; index < segmentCount; index++)
        {
            if (directory.Parent is null)
            {
                return false;
            }

            directory = directory.Parent;
        }

        parentDirectory = directory.FullName;
        return true;
    }

    private static string? FormatNumber(uint? value, int minDigits)
    {
        // Missing or zero numbers give null. Otherwise the number is zero-padded: track 7 at width
        // 2 uses format "00" and gives "07"; at width 3 it gives "007". Widths below 1 act as 1.
        return value is null or <= 0
            ? null
            : value.Value.ToString(new string('0', Math.Max(1, minDigits)));
    }

    private static string? CleanValue(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        // Ad text becomes a space so neighbouring words stay apart; "My_Song__" ends as "My Song".
        var cleaned = DownloadAdRegex.Replace(value, " ");
        cleaned = Regex.Replace(cleaned, @"[_]+", " ");
        cleaned = Regex.Replace(cleaned, @"\s{2,}", " ").Trim();
        cleaned = cleaned.Trim('-', '_', '.', ' ');
        return string.IsNullOrWhiteSpace(cleaned) ? null : cleaned;
    }

    private static string? ToTitleCase(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        // Lowercases, then capitalizes each word; apostrophes and hyphens stay inside a word, so
        // "the BEATLES' rock-n-roll" becomes "The Beatles' Rock-n-roll".
        return Regex.Replace(value.ToLowerInvariant(), @"\b[\p{L}\p{N}][\p{L}\p{N}'-]*", match =>
        {
            var word = match.Value;
            return word.Length == 1
                ? word.ToUpperInvariant()
                : char.ToUpperInvariant(word[0]) + word[1..];
        });
    }

    private static string GetNormalizedDirectoryPath(string? directoryPath)
    {
        // Callers reject blank paths before this point; GetFullPath can throw on invalid input,
        // and those callers catch it.
        return Path.GetFullPath(directoryPath!.Trim());
    }

    private static bool IsPathAvailableForCurrentFile(string directoryPath, string fileName, string currentFilePath)
    {
        var resultantPath = Path.Combine(GetNormalizedDirectoryPath(directoryPath), fileName);
        // The path counts as available when no file exists there, or when it equals the current
        // file path ignoring case.
        return !File.Exists(resultantPath) || string.Equals(resultantPath, currentFilePath, StringComparison.OrdinalIgnoreCase);
    }

    private static string TruncateForPathLimit(string? value, int maxLength)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        if (maxLength <= 0 || value.Length <= maxLength)
        {
            return value;
        }

        // Too short for an ellipsis, so the value is cut hard to the limit.
        if (maxLength <= 3)
        {
            return value[..maxLength];
        }

        // Keeps maxLength - 3 characters and appends "...", so "Abcdefgh" at limit 6 gives
        // "Abc...".
        return value[..(maxLength - 3)] + "...";
    }
}
