namespace MusicCleaner;

/// <summary>
/// What the find-and-replace dialog asks for: the text to find, its replacement and the tag fields
/// to search. Public because the dialog's public BuildRequest returns it.
/// </summary>
public sealed class FindReplaceTextRequest
{
    public string SearchText { get; init; } = string.Empty;

    public string ReplaceText { get; init; } = string.Empty;

    public bool ApplyTitle { get; init; }

    public bool ApplyArtist { get; init; }

    public bool ApplyAlbum { get; init; }

    public bool ApplyAlbumArtist { get; init; }

    public bool ApplyComment { get; init; }

    public bool ApplyLyrics { get; init; }

    public bool MatchCase { get; init; }

    /// <summary>
    /// Returns a catalog key for the first problem, or null when the request can run. Like
    /// BatchId3Metadata.Validate, a request that names no field is refused because it could change
    /// nothing.
    /// </summary>
    public string? Validate()
    {
        if (string.IsNullOrEmpty(SearchText))
        {
            return "find_replace.validation.search_required";
        }

        if (!ApplyTitle && !ApplyArtist && !ApplyAlbum && !ApplyAlbumArtist && !ApplyComment && !ApplyLyrics)
        {
            return "find_replace.validation.select_field";
        }

        return null;
    }
}
