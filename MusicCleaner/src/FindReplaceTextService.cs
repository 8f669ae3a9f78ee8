/*
 * Previews and applies a literal find-and-replace over selected tag fields of music files.
 * BuildPreview runs each record through BuildFieldChanges, which uses the record's title, artist,
 * album and album artist but reads comment and lyrics from the file on disk. It then totals tracks
 * and matches and keeps a few readable samples. ApplyToFile reopens a file, runs the same
 * replacement on its live tag values and saves only when a field changed. Both paths share
 * TryReplaceText, so counting, case handling and the "did it change" test are the same for preview
 * and write.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using MusicCleaner.Core.Models;

namespace MusicCleaner;

internal static class FindReplaceTextService
{
    /// <summary>
    /// Counts every changed record, but only the first 10 changed records become samples. With 25
    /// changed tracks, ChangedTrackCount is 25, ChangedFilePaths has 25 entries and Samples has 10.
    /// MatchCount adds up the per-field match counts of all of them.
    /// </summary>
    public static FindReplacePreviewResult BuildPreview(
        IReadOnlyList<MusicFileRecord> records,
        FindReplaceTextRequest request)
    {
        var samples = new List<FindReplacePreviewSample>();
        var changedFilePaths = new List<string>();
        var changedTrackCount = 0;
        var matchCount = 0;

        foreach (var record in records)
        {
            var fieldChanges = BuildFieldChanges(record, request);
            if (fieldChanges.Count == 0)
            {
                continue;
            }

            changedTrackCount++;
            changedFilePaths.Add(record.FilePath);
            matchCount += fieldChanges.Sum(change => change.MatchCount);

            // The cap only limits samples; the counters above have already been updated for this
            // record.
            if (samples.Count >= 10)
            {
                continue;
            }

            // One sample per track: FieldSummary lists the changed field labels, for example
            // "Title, Album". The before and after texts have one "Label: value" line per changed
            // field.
            samples.Add(new FindReplacePreviewSample
            {
                FileName = record.FileName,
                FieldSummary = string.Join(", ", fieldChanges.Select(change => change.FieldLabel)),
                BeforeValue = string.Join(Environment.NewLine, fieldChanges.Select(change => change.FieldLabel + ": " + FormatPreviewValue(change.BeforeValue))),
                AfterValue = string.Join(Environment.NewLine, fieldChanges.Select(change => change.FieldLabel + ": " + FormatPreviewValue(change.AfterValue)))
            });
        }

        return new FindReplacePreviewResult
        {
            CheckedTrackCount = records.Count,
            ChangedTrackCount = changedTrackCount,
            MatchCount = matchCount,
            SearchText = request.SearchText,
            ReplaceText = request.ReplaceText,
            MatchCase = request.MatchCase,
            Samples = samples,
            ChangedFilePaths = changedFilePaths
        };
    }

    /// <summary>
    /// Reads the live tag rather than the cached record, so it acts on the file's current contents.
    /// Exceptions from opening the file are not caught here.
    /// </summary>
    public static bool ApplyToFile(string filePath, FindReplaceTextRequest request)
    {
        using var audioFile = TagLib.File.Create(filePath);
        var updated = false;

        if (request.ApplyTitle && TryReplaceText(audioFile.Tag.Title, request.SearchText, request.ReplaceText, request.MatchCase, out var title))
        {
            audioFile.Tag.Title = title;
            updated = true;
        }

        if (request.ApplyArtist && TryReplaceText(audioFile.Tag.FirstPerformer, request.SearchText, request.ReplaceText, request.MatchCase, out var artist))
        {
            // The first performer is replaced, and the list is set to just that result, or emptied
            // when the result is blank. Any further performers are not kept.
            audioFile.Tag.Performers = string.IsNullOrWhiteSpace(artist) ? [] : [artist];
            updated = true;
        }

        if (request.ApplyAlbum && TryReplaceText(audioFile.Tag.Album, request.SearchText, request.ReplaceText, request.MatchCase, out var album))
        {
            audioFile.Tag.Album = album;
            updated = true;
        }

        if (request.ApplyAlbumArtist && TryReplaceText(audioFile.Tag.FirstAlbumArtist, request.SearchText, request.ReplaceText, request.MatchCase, out var albumArtist))
        {
            audioFile.Tag.AlbumArtists = string.IsNullOrWhiteSpace(albumArtist) ? [] : [albumArtist];
            updated = true;
        }

        if (request.ApplyComment && TryReplaceText(audioFile.Tag.Comment, request.SearchText, request.ReplaceText, request.MatchCase, out var comment))
        {
            audioFile.Tag.Comment = comment;
            updated = true;
        }

        if (request.ApplyLyrics && TryReplaceText(audioFile.Tag.Lyrics, request.SearchText, request.ReplaceText, request.MatchCase, out var lyrics))
        {
            audioFile.Tag.Lyrics = lyrics;
            updated = true;
        }

        // With no changed field the file is left untouched and the caller gets false.
        if (!updated)
        {
            return false;
        }

        MusicCleaner.Infrastructure.Tags.TagWriteCompatibility.SaveWithConservativeCompatibility(audioFile, filePath);
        return true;
    }

    /// <summary>
    /// Field order here (title, artist, album, album artist, comment, lyrics) sets the order of
    /// labels in the preview sample.
    /// </summary>
    private static List<FindReplaceFieldChange> BuildFieldChanges(MusicFileRecord record, FindReplaceTextRequest request)
    {
        var changes = new List<FindReplaceFieldChange>();

        TryAddFieldChange(changes, request.ApplyTitle, MusicCleaner.Localization.LanguageCatalog.Get("field.title"), record.Title, request);
        TryAddFieldChange(changes, request.ApplyArtist, MusicCleaner.Localization.LanguageCatalog.Get("field.artist"), record.Artist, request);
        TryAddFieldChange(changes, request.ApplyAlbum, MusicCleaner.Localization.LanguageCatalog.Get("field.album"), record.Album, request);
        TryAddFieldChange(changes, request.ApplyAlbumArtist, MusicCleaner.Localization.LanguageCatalog.Get("batch_id3.field.album_artist"), record.AlbumArtist, request);

        string? comment = null;
        string? lyrics = null;
        // The file is opened only when comment or lyrics were requested, since the record supplies
        // the other four fields.
        if (request.ApplyComment || request.ApplyLyrics)
        {
            try
            {
                // ReadStyle.None asks TagLib to skip reading audio properties, which are not
                // needed to read tags.
                using var audioFile = TagLib.File.Create(record.FilePath, TagLib.ReadStyle.None);
                comment = audioFile.Tag.Comment;
                lyrics = audioFile.Tag.Lyrics;
            }
            catch
            {
                // An unreadable file counts as having no comment or lyrics, so those fields add no
                // change and the preview continues with other records.
                comment = null;
                lyrics = null;
            }
        }

        if (request.ApplyComment)
        {
            TryAddFieldChange(changes, true, MusicCleaner.Localization.LanguageCatalog.Get("batch_id3.field.comment"), comment, request);
        }

        if (request.ApplyLyrics)
        {
            TryAddFieldChange(changes, true, MusicCleaner.Localization.LanguageCatalog.Get("issue.lyrics"), lyrics, request);
        }

        return changes;
    }

    private static void TryAddFieldChange(
        List<FindReplaceFieldChange> changes,
        bool isEnabled,
        string fieldLabel,
        string? currentValue,
        FindReplaceTextRequest request)
    {
        // A disabled field, or a value with no effective change, adds nothing.
        if (!isEnabled || !TryReplaceText(currentValue, request.SearchText, request.ReplaceText, request.MatchCase, out var updatedValue, out var matchCount))
        {
            return;
        }

        // A null original value is stored as empty, so BeforeValue is never null.
        changes.Add(new FindReplaceFieldChange(fieldLabel, currentValue ?? string.Empty, updatedValue, matchCount));
    }

    /// <summary>
    /// Overload for ApplyToFile, which needs the result but not the match count.
    /// </summary>
    private static bool TryReplaceText(
        string? currentValue,
        string searchText,
        string replaceText,
        bool matchCase,
        out string updatedValue)
        => TryReplaceText(currentValue, searchText, replaceText, matchCase, out updatedValue, out _);

    /// <summary>
    /// Returns true only if the search text occurs and the result differs from the original. When
    /// matchCase is false, that difference test ignores case. For example, "abc" with search "abc"
    /// and replace "ABC" counts one match but returns false.
    /// </summary>
    private static bool TryReplaceText(
        string? currentValue,
        string searchText,
        string replaceText,
        bool matchCase,
        out string updatedValue,
        out int matchCount)
    {
        // Callers always get a non-null updatedValue, even when false is returned.
        updatedValue = currentValue ?? string.Empty;
        matchCount = 0;

        // An empty search text must stop here: IndexOf with an empty target finds it at
        // startIndex, and CountOccurrences would then loop forever.
        if (string.IsNullOrEmpty(currentValue) || string.IsNullOrEmpty(searchText))
        {
            return false;
        }

        matchCount = CountOccurrences(currentValue, searchText, matchCase);
        if (matchCount == 0)
        {
            return false;
        }

        updatedValue = ReplaceOccurrences(currentValue, searchText, replaceText, matchCase);
        return !string.Equals(updatedValue, currentValue, matchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Counts non-overlapping matches by resuming the search after each hit. For example, "aaa"
    /// with "aa" finds index 0, resumes at 2 and gives 1. This matches how ReplaceOccurrences
    /// advances.
    /// </summary>
    private static int CountOccurrences(string source, string target, bool matchCase)
    {
        var count = 0;
        var comparison = matchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
        var startIndex = 0;

        while ((startIndex = source.IndexOf(target, startIndex, comparison)) >= 0)
        {
            count++;
            startIndex += target.Length;
        }

        return count;
    }

    /// <summary>
    /// Case-sensitive mode uses the built-in ordinal Replace. Ignore-case mode rebuilds the string
    /// by hand, copying the text between matches and inserting the replacement.
    /// </summary>
    private static string ReplaceOccurrences(string source, string target, string replacement, bool matchCase)
    {
        if (matchCase)
        {
            return source.Replace(target, replacement, StringComparison.Ordinal);
        }

        var comparison = StringComparison.OrdinalIgnoreCase;
        var builder = new StringBuilder(source.Length);
        var searchStart = 0;

        while (true)
        {
            var index = source.IndexOf(target, searchStart, comparison);
            if (index < 0)
            {
                // No more matches: copy the rest of the source and finish.
                builder.Append(source, searchStart, source.Length - searchStart);
                break;
            }

            builder.Append(source, searchStart, index - searchStart);
            builder.Append(replacement);
            // Resuming after the match means replaced text is never searched again. For example,
            // "Live LIVE" with "live"→"X": a hit at 0 resumes at 4, a hit at 5 resumes at 9, and
            // the result is "X X".
            searchStart = index + target.Length;
        }

        return builder.ToString();
    }

    /// <summary>
    /// A field the replacement empties is shown with a localized placeholder instead of a blank
    /// line.
    /// </summary>
    private static string FormatPreviewValue(string value)
        => string.IsNullOrEmpty(value) ? MusicCleaner.Localization.LanguageCatalog.Get("find_replace.preview.replace_empty") : value;

    /// <summary>
    /// Per-field outcome of one record's preview; MatchCount counts the matches in the original
    /// value.
    /// </summary>
    private sealed record FindReplaceFieldChange(
        string FieldLabel,
        string BeforeValue,
        string AfterValue,
        int MatchCount);
}
