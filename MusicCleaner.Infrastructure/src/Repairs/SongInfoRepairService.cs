/*
 * Fills in or refreshes a music file's tags and reports every change as paired before and after
 * lines. The two public entry points share one flow. The ordinary fix first tries values guessed
 * from the file name and folder, saving and returning early once it has made changes and title,
 * artist and album can all be resolved locally. Otherwise, and always for the forced refresh, it
 * asks the metadata lookup and then the cover lookup service. Every field writer appends to three
 * lists kept in step, because messages zip before lines with after lines, and the file is saved
 * only when at least one change was recorded.
 */
using TagLib;
using MusicCleaner.Core.Models;
using MusicCleaner.Core.Parsing;
using MusicCleaner.Infrastructure.Tags;
using MusicCleaner.Localization;

namespace MusicCleaner.Infrastructure.Repairs;

internal sealed class SongInfoRepairService
{
    private readonly CoverLookupService _coverLookupService;
    /// <summary>
    /// Created here, not injected, so each service instance owns its own metadata lookup.
    /// </summary>
    private readonly MetadataLookupService _metadataLookupService = new();

    public SongInfoRepairService(CoverLookupService coverLookupService)
    {
        _coverLookupService = coverLookupService;
    }

    /// <summary>
    /// Fills only empty fields: existing tags and an existing cover are never overwritten, whether
    /// values come from the file name or from the online lookup.
    /// </summary>
    public Task<RepairExecutionStepResult> ApplyId3FixAsync(
        MusicFileRecord record,
        RepairItemProgressReporter itemProgress,
        CancellationToken cancellationToken)
    {
        return ApplySongInfoUpdateAsync(record, itemProgress, cancellationToken, forceOnlineRefresh: false);
    }

    /// <summary>
    /// Skips the file-name guesses and lets online values overwrite existing fields and the cover
    /// whenever they differ.
    /// </summary>
    public Task<RepairExecutionStepResult> ApplyOnlineRefreshAsync(
        MusicFileRecord record,
        RepairItemProgressReporter itemProgress,
        CancellationToken cancellationToken)
    {
        return ApplySongInfoUpdateAsync(record, itemProgress, cancellationToken, forceOnlineRefresh: true);
    }

    /// <summary>
    /// Uses the record's stored values first and falls back to the file-name parse and folder
    /// guess; for example, a record title of "  Song " resolves to "Song", while a blank artist
    /// with no parsed artist makes the result false.
    /// </summary>
    public bool CanResolveCoreSongInfoLocally(MusicFileRecord record)
    {
        var (artist, title) = FileNameHeuristics.ParseArtistAndTitle(Path.GetFileNameWithoutExtension(record.FileName));
        var resolvedTitle = ResolveLocalField(record.Title, title);
        var resolvedArtist = ResolveLocalField(record.Artist, artist);
        var resolvedAlbum = ResolveLocalField(record.Album, FileNameHeuristics.GuessAlbumFromPath(record.FilePath));

        return HasUsableValue(resolvedTitle)
               && HasUsableValue(resolvedArtist)
               && HasUsableValue(resolvedAlbum);
    }

    private async Task<RepairExecutionStepResult> ApplySongInfoUpdateAsync(
        MusicFileRecord record,
        RepairItemProgressReporter itemProgress,
        CancellationToken cancellationToken,
        bool forceOnlineRefresh)
    {
        // Cancellation is checked here before the file is opened; later cancellation depends on
        // the lookups honouring the token.
        cancellationToken.ThrowIfCancellationRequested();
        itemProgress.Report(LanguageCatalog.Get("repair.progress.id3.reading_local"));
        // The tag file stays open until the method returns, so both save paths write through this
        // instance.
        using var file = TagLib.File.Create(record.FilePath);

        var changedFields = new List<string>();
        var beforeFields = new List<string>();
        var afterFields = new List<string>();

        var parsed = FileNameHeuristics.ParseArtistAndTitle(Path.GetFileNameWithoutExtension(record.FileName));
        if (!forceOnlineRefresh)
        {
            ApplyHeuristicMetadata(record, file, parsed, changedFields, beforeFields, afterFields);
            // The early exit needs both a change and resolvable core fields. When album cannot be
            // resolved, the heuristic edits stay in memory and the flow continues online. In the
            // non-forced mode those edited tags now count as filled, so online values will not
            // replace them.
            if (changedFields.Count > 0 && CanResolveCoreSongInfoLocally(record))
            {
                TagWriteCompatibility.SaveWithConservativeCompatibility(file, record.FilePath);
                var localStepMessage = string.Join(
                    Environment.NewLine,
                    beforeFields.Zip(afterFields, (before, after) =>
                        LanguageCatalog.Format("repair.id3.change_line", before, after)));
                return new RepairExecutionStepResult(
                    true,
                    localStepMessage,
                    null,
                    localStepMessage);
            }
        }
        itemProgress.Report(LanguageCatalog.Get("repair.progress.id3.lookup_online"));
        // The pattern below treats a null result and a result with Found false alike.
        var onlineMetadata = await _metadataLookupService.TryLookupAsync(record, itemProgress, cancellationToken);
        var hasAuthoritativeMetadata = onlineMetadata is { Found: true };

        if (hasAuthoritativeMetadata)
        {
            itemProgress.Report(LanguageCatalog.Get("repair.progress.id3.applying_online"));
            // Online values overwrite existing tags only in forced refresh mode.
            ApplyAuthoritativeMetadata(
                file,
                onlineMetadata!,
                changedFields,
                beforeFields,
                afterFields,
                overwriteExisting: forceOnlineRefresh);
            await TryApplyOnlineCoverAsync(
                file,
                onlineMetadata!,
                itemProgress,
                changedFields,
                beforeFields,
                afterFields,
                forceOnlineRefresh,
                cancellationToken);
        }

        if (changedFields.Count == 0)
        {
            // A forced refresh that found data but changed nothing counts as success. Every other
            // no-change case is reported as failure, with the message saying whether online data
            // was found.
            if (forceOnlineRefresh && hasAuthoritativeMetadata)
            {
                var unchangedMessage = LanguageCatalog.Get("repair.refresh.already_matches_online");
                return new RepairExecutionStepResult(
                    true,
                    unchangedMessage,
                    null,
                    unchangedMessage);
            }

            var emptyMessageKey = hasAuthoritativeMetadata
                ? "repair.id3.no_missing_changes"
                : "repair.id3.no_safe_changes";

            return new RepairExecutionStepResult(false, LanguageCatalog.Get(emptyMessageKey));
        }

        TagWriteCompatibility.SaveWithConservativeCompatibility(file, record.FilePath);
        var stepMessage = string.Join(
            Environment.NewLine,
            beforeFields.Zip(afterFields, (before, after) =>
                LanguageCatalog.Format("repair.id3.change_line", before, after)));

        return new RepairExecutionStepResult(true, stepMessage, null, stepMessage);
    }

    /// <summary>
    /// The order of these calls fixes the order of the lines in the change message.
    /// </summary>
    private static void ApplyAuthoritativeMetadata(
        TagLib.File file,
        MetadataLookupResult metadata,
        ICollection<string> changedFields,
        ICollection<string> beforeFields,
        ICollection<string> afterFields,
        bool overwriteExisting)
    {
        ApplyStringFieldUpdate(
            LanguageCatalog.Get("field.title"),
            file.Tag.Title,
            metadata.Title,
            value => file.Tag.Title = value,
            changedFields,
            beforeFields,
            afterFields,
            overwriteExisting);

        // Only the first performer is compared, but writing replaces the whole performer list with
        // the single online value.
        ApplyStringFieldUpdate(
            LanguageCatalog.Get("field.artist"),
            file.Tag.FirstPerformer,
            metadata.Artist,
            value => file.Tag.Performers = [value],
            changedFields,
            beforeFields,
            afterFields,
            overwriteExisting);

        ApplyStringFieldUpdate(
            LanguageCatalog.Get("field.album"),
            file.Tag.Album,
            metadata.Album,
            value => file.Tag.Album = value,
            changedFields,
            beforeFields,
            afterFields,
            overwriteExisting);

        // Years that are not plain unsigned integers, such as "1999-05", or that parse to zero,
        // are skipped.
        if (uint.TryParse(metadata.Year, out var yearValue) && yearValue > 0)
        {
            ApplyUIntFieldUpdate(
                LanguageCatalog.Get("field.year"),
                file.Tag.Year,
                yearValue,
                value => file.Tag.Year = value,
                changedFields,
                beforeFields,
                afterFields,
                overwriteExisting);
        }

        ApplyStringFieldUpdate(
            LanguageCatalog.Get("field.genre"),
            file.Tag.FirstGenre,
            metadata.Genre,
            value => file.Tag.Genres = [value],
            changedFields,
            beforeFields,
            afterFields,
            overwriteExisting);

        // These reflection writes add nothing to the change lists, so on their own they neither
        // trigger a save nor appear in the message.
        ApplyTagPropertyUpdate(
            file.Tag,
            "MusicBrainzTrackId",
            metadata.MusicBrainzRecordingId,
            overwriteExisting);
        ApplyTagPropertyUpdate(
            file.Tag,
            "MusicBrainzReleaseId",
            metadata.MusicBrainzReleaseId,
            overwriteExisting);

        // The pattern is false for null, so a missing track number is skipped.
        if (metadata.TrackNumber is > 0)
        {
            ApplyUIntFieldUpdate(
                LanguageCatalog.Get("field.track"),
                file.Tag.Track,
                metadata.TrackNumber.Value,
                value => file.Tag.Track = value,
                changedFields,
                beforeFields,
                afterFields,
                overwriteExisting);
        }

        if (metadata.DiscNumber is > 0)
        {
            ApplyUIntFieldUpdate(
                LanguageCatalog.Get("field.disc"),
                file.Tag.Disc,
                metadata.DiscNumber.Value,
                value => file.Tag.Disc = value,
                changedFields,
                beforeFields,
                afterFields,
                overwriteExisting);
        }
    }

    /// <summary>
    /// Applies file-name and folder guesses for title, artist and album without ever overwriting a
    /// non-blank tag.
    /// </summary>
    private static void ApplyHeuristicMetadata(
        MusicFileRecord record,
        TagLib.File file,
        (string Artist, string Title) parsed,
        ICollection<string> changedFields,
        ICollection<string> beforeFields,
        ICollection<string> afterFields)
    {
        var title = parsed.Title;
        var artist = parsed.Artist;
        var album = FileNameHeuristics.GuessAlbumFromPath(record.FilePath);

        ApplyStringFieldUpdate(
            LanguageCatalog.Get("field.title"),
            file.Tag.Title,
            title,
            value => file.Tag.Title = value,
            changedFields,
            beforeFields,
            afterFields,
            overwriteExisting: false);

        ApplyStringFieldUpdate(
            LanguageCatalog.Get("field.artist"),
            file.Tag.FirstPerformer,
            artist,
            value => file.Tag.Performers = [value],
            changedFields,
            beforeFields,
            afterFields,
            overwriteExisting: false);

        ApplyStringFieldUpdate(
            LanguageCatalog.Get("field.album"),
            file.Tag.Album,
            album,
            value => file.Tag.Album = value,
            changedFields,
            beforeFields,
            afterFields,
            overwriteExisting: false);
    }

    /// <summary>
    /// A whitespace-only current value counts as missing and yields the trimmed suggestion, which
    /// may itself be null.
    /// </summary>
    private static string? ResolveLocalField(string? currentValue, string? suggestedValue)
    {
        if (!string.IsNullOrWhiteSpace(currentValue))
        {
            return currentValue?.Trim();
        }

        return suggestedValue?.Trim();
    }

    /// <summary>
    /// Skips when there is no suggestion, when a filled value must be kept, or when values match
    /// ignoring case; for example, current "hello" and suggested " Hello " leave the tag untouched.
    /// A blank current value is compared as the localized missing-value text.
    /// </summary>
    private static void ApplyStringFieldUpdate(
        string fieldLabel,
        string? currentValue,
        string? suggestedValue,
        Action<string> apply,
        ICollection<string> changedFields,
        ICollection<string> beforeFields,
        ICollection<string> afterFields,
        bool overwriteExisting)
    {
        if (string.IsNullOrWhiteSpace(suggestedValue))
        {
            return;
        }

        if (!overwriteExisting && !string.IsNullOrWhiteSpace(currentValue))
        {
            return;
        }

        var normalizedCurrentValue = NormalizeDisplayValue(currentValue);
        var normalizedSuggestedValue = suggestedValue.Trim();
        if (string.Equals(normalizedCurrentValue, normalizedSuggestedValue, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // The before line is added first and the after line last, so both lists grow together and
        // the change message stays correctly paired.
        beforeFields.Add(LanguageCatalog.Format("repair.id3.value_line", fieldLabel, normalizedCurrentValue));
        apply(normalizedSuggestedValue);
        afterFields.Add(LanguageCatalog.Format("repair.id3.value_line", fieldLabel, normalizedSuggestedValue));
        changedFields.Add(fieldLabel);
    }

    /// <summary>
    /// Zero means missing on both sides. For example, current track 0 and suggested 5 give the
    /// lines missing and 5, while current 3 with overwrite off is left alone.
    /// </summary>
    private static void ApplyUIntFieldUpdate(
        string fieldLabel,
        uint currentValue,
        uint suggestedValue,
        Action<uint> apply,
        ICollection<string> changedFields,
        ICollection<string> beforeFields,
        ICollection<string> afterFields,
        bool overwriteExisting)
    {
        if (suggestedValue == 0)
        {
            return;
        }

        if (!overwriteExisting && currentValue > 0)
        {
            return;
        }

        if (currentValue == suggestedValue)
        {
            return;
        }

        beforeFields.Add(
            LanguageCatalog.Format(
                "repair.id3.value_line",
                fieldLabel,
                currentValue > 0 ? currentValue.ToString() : LanguageCatalog.Get("general.missing_value")));
        apply(suggestedValue);
        afterFields.Add(LanguageCatalog.Format("repair.id3.value_line", fieldLabel, suggestedValue.ToString()));
        changedFields.Add(fieldLabel);
    }

    private async Task TryApplyOnlineCoverAsync(
        TagLib.File file,
        MetadataLookupResult metadata,
        RepairItemProgressReporter itemProgress,
        ICollection<string> changedFields,
        ICollection<string> beforeFields,
        ICollection<string> afterFields,
        bool overwriteExistingCover,
        CancellationToken cancellationToken)
    {
        itemProgress.Report(LanguageCatalog.Get("repair.progress.id3.downloading_cover"));
        // A null artist is sent as empty text; album and title are passed on unchanged.
        var cover = await _coverLookupService.TryGetCoverAsync(
            metadata.Artist ?? string.Empty,
            metadata.Album,
            metadata.Title,
            itemProgress,
            cancellationToken);
        if (cover is null || cover.Bytes.Length == 0)
        {
            return;
        }

        // The cover is downloaded before this check, so without overwrite an existing cover keeps
        // the downloaded image unused.
        var hadCover = file.Tag.Pictures.Length > 0;
        if (hadCover && !overwriteExistingCover)
        {
            return;
        }

        var normalizedCover = TagWriteCompatibility.NormalizeCoverForEmbedding(cover.Bytes, cover.MimeType);
        // Replaces every embedded picture with one front cover built from the normalized data and
        // MIME type.
        file.Tag.Pictures =
        [
            new Picture(new ByteVector(normalizedCover.Data))
            {
                Type = PictureType.FrontCover,
                Description = "Cover",
                MimeType = normalizedCover.MimeType
            }
        ];

        var coverField = LanguageCatalog.Get("batch_id3.field.cover");
        // The cover lines show status text, not image details; the before line reads as replaced
        // when a cover already existed.
        beforeFields.Add(
            LanguageCatalog.Format(
                "repair.id3.value_line",
                coverField,
                hadCover
                    ? LanguageCatalog.Get("repair.cover.status.replaced")
                    : LanguageCatalog.Get("general.missing_value")));
        afterFields.Add(
            LanguageCatalog.Format(
                "repair.id3.value_line",
                coverField,
                LanguageCatalog.Get("repair.cover.status.updated")));
        changedFields.Add(coverField);
    }

    private static string NormalizeDisplayValue(string? value)
    {
        return string.IsNullOrWhiteSpace(value)
            ? LanguageCatalog.Get("general.missing_value")
            : value.Trim();
    }

    private static bool HasUsableValue(string? value)
    {
        return !string.IsNullOrWhiteSpace(value);
    }

    /// <summary>
    /// Finds a public property by name on the tag's runtime type and silently skips it when it is
    /// absent or read-only; a non-string value reads as null.
    /// </summary>
    private static void ApplyTagPropertyUpdate(
        Tag tag,
        string propertyName,
        string? value,
        bool overwriteExisting)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return;
        }

        var property = tag.GetType().GetProperty(propertyName);
        if (property is null || !property.CanWrite)
        {
            return;
        }

        var currentValue = property.GetValue(tag) as string;
        if (!overwriteExisting && !string.IsNullOrWhiteSpace(currentValue))
        {
            return;
        }

        // This comparison uses the untrimmed value, so " abc" against "abc" still writes, and the
        // stored text is trimmed.
        if (string.Equals(currentValue, value, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        property.SetValue(tag, value.Trim());
    }
}
