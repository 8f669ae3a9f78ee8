/*
 * A named folder template; IsCustom defaults to false.
 */
namespace MusicCleaner;

internal sealed record FolderTemplatePreset(
    string Name,
    string Template,
    bool IsCustom = false);
