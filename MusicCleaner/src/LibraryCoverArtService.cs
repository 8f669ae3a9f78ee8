/*
 * Supplies cover images for library rows. It reads the first embedded picture from a track's tags
 * with TagLib, decodes it into a frozen WPF frame and caches it by file path in a dictionary the
 * caller passes in. A missing picture or any read or decode error returns the caller's
 * placeholder. BuildPlaceholderCover renders that placeholder as a 52×52 bitmap.
 */
using MusicCleaner.Core.Models;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace MusicCleaner;

internal static class LibraryCoverArtService
{
    internal static ImageSource LoadCoverImage(MusicFileRecord file, IDictionary<string, ImageSource> coverImageCache, ImageSource placeholderCover)
    {
        // Only successful decodes are cached, so files without art, or files that fail, are read
        // again on every call.
        if (coverImageCache.TryGetValue(file.FilePath, out ImageSource? cachedCover))
        {
            return cachedCover!;
        }

        try
        {
            using TagLib.File taggedFile = TagLib.File.Create(file.FilePath);
            TagLib.IPicture[]? pictures = taggedFile.Tag.Pictures;
            if (pictures is { Length: > 0 } && pictures[0].Data.Count > 0)
            {
                using MemoryStream stream = new(pictures[0].Data.Data);
                // OnLoad decodes the whole stream now, which is needed because the MemoryStream is
                // disposed when this block ends.
                BitmapFrame? frame = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames.FirstOrDefault();
                if (frame is not null)
                {
                    // Freezing makes the frame immutable, so the cached instance can be shared
                    // across threads.
                    frame.Freeze();
                    coverImageCache[file.FilePath] = frame;
                    return frame;
                }
            }
        }
        catch
        {
        }

        return placeholderCover;
    }

    internal static ImageSource BuildPlaceholderCover()
    {
        DrawingVisual visual = new();
        using (DrawingContext context = visual.RenderOpen())
        {
            // Draws a dark 52×52 tile with 12-unit rounded corners, then a translucent circle of
            // radius 14 centred at (26, 26).
            context.DrawRoundedRectangle(new SolidColorBrush(Color.FromRgb(41, 42, 47)), null, new Rect(0, 0, 52, 52), 12, 12);
            context.DrawEllipse(new SolidColorBrush(Color.FromArgb(70, 232, 93, 4)), null, new System.Windows.Point(26, 26), 14, 14);
            FormattedText circleText = new("MC", System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight, new Typeface("Segoe UI Semibold"), 14, Brushes.White, 1.25);
            context.DrawText(circleText, new System.Windows.Point(11, 16));
        }

        // At 96 DPI one pixel equals one device-independent unit, so the bitmap matches the 52×52
        // drawing.
        RenderTargetBitmap bitmap = new(52, 52, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        bitmap.Freeze();
        return bitmap;
    }
}
