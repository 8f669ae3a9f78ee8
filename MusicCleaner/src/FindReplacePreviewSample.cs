namespace MusicCleaner;

/// <summary>
/// One changed track in the preview. BeforeValue and AfterValue hold one "Field: value" line per
/// changed field, in the same order.
/// </summary>
internal sealed class FindReplacePreviewSample
{
    public string FileName { get; init; } = string.Empty;

    public string FieldSummary { get; init; } = string.Empty;

    public string BeforeValue { get; init; } = string.Empty;

    public string AfterValue { get; init; } = string.Empty;
}
