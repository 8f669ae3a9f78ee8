/*
 * Trims the search text and decides whether the placeholder shows. It shows only when the box
 * lacks keyboard focus and the trimmed text is blank, so "  " while unfocused gives "" with the
 * placeholder.
 */
namespace MusicCleaner;

internal readonly record struct LibrarySearchBoxState(string SearchText, bool ShowPlaceholder);

internal static class LibraryImportSelectionHelper
{
    public static LibrarySearchBoxState BuildSearchBoxState(string? searchText, bool isKeyboardFocused)
    {
        string normalizedSearchText = searchText?.Trim() ?? string.Empty;
        bool searchHasFocus = isKeyboardFocused || !string.IsNullOrWhiteSpace(normalizedSearchText);
        return new LibrarySearchBoxState(normalizedSearchText, !searchHasFocus);
    }
}
