/*
 * Pairs a track's live status text with the brush that draws it.
 */
using System.Windows.Media;

namespace MusicCleaner;

internal sealed record LibraryLiveTrackStatus(string Text, Brush Foreground);
