/*
 * Prepares music files and cover art so that older players can read the tags that get written.
 * Before saving, files with the extension .mp3, .aif, .aiff or .wav get ID3v2.3 with UTF-16 text
 * and non-numeric genres. All other files are saved with the default settings. Separately, cover
 * images are scaled down to the edge limit of the current write mode and re-encoded as JPEG, and
 * the input is returned as it was if decoding or encoding throws. CurrentCoverArtWriteMode is
 * shared static state that every normalization call reads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using MusicCleaner.Core.Models;
using System.Windows.Media.Imaging;
using Id3Tag = TagLib.Id3v2.Tag;

namespace MusicCleaner.Infrastructure.Tags;

public static class TagWriteCompatibility
{
    /// <summary>
    /// 当前封面图嵌入体积预设。
    /// </summary>
    public static MusicCleaner.Core.Models.CoverArtWriteMode CurrentCoverArtWriteMode { get; set; }
        = MusicCleaner.Core.Models.CoverArtWriteMode.Compatibility;

    /// <summary>
    /// ID3 兼容偏好扩展名集合：对旧播放器（Traktor、iTunes、DJ 设备）最稳定的格式。
    /// FLAC / M4A / OGG / OPUS 使用各自的 tag 格式，因此排除在外。
    /// </summary>
    private static readonly HashSet<string> Id3PreferredExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".mp3", ".aif", ".aiff", ".wav",
    };

    public static void SaveWithConservativeCompatibility(TagLib.File file, string filePath)
    {
        // The settings are applied before Save so that the tag is written out with them.
        ApplyConservativeId3Settings(file, filePath);
        file.Save();
    }

    public static (byte[] Data, string MimeType) NormalizeCoverForEmbedding(byte[] coverBytes, string mimeType)
    {
        // An empty image is returned without decoding, and only a blank MIME type is replaced by
        // image/jpeg.
        if (coverBytes.Length == 0)
        {
            return (coverBytes, string.IsNullOrWhiteSpace(mimeType) ? "image/jpeg" : mimeType);
        }

        var profile = GetCoverProfile(CurrentCoverArtWriteMode);

        try
        {
            using var sourceStream = new MemoryStream(coverBytes, writable: false);
            var decoder = BitmapDecoder.Create(
                sourceStream,
                BitmapCreateOptions.PreservePixelFormat,
                BitmapCacheOption.OnLoad);

            // An image with no frames, or with a zero-sized first frame, is kept as it was rather
            // than re-encoded.
            if (decoder.Frames.Count == 0)
            {
                return (coverBytes, NormalizeMimeType(mimeType));
            }

            var source = decoder.Frames[0];
            if (source.PixelWidth <= 0 || source.PixelHeight <= 0)
            {
                return (coverBytes, NormalizeMimeType(mimeType));
            }

            source.Freeze();

            var maxEdge = Math.Max(source.PixelWidth, source.PixelHeight);
            // Example: a 1200x800 image in Compatibility mode has a longest edge of 1200, which is
            // above 600, so scale is 0.5 and the output is 600x400. A 500x500 image keeps scale 1.
            var scale = maxEdge > profile.MaxEdge ? profile.MaxEdge / (double)maxEdge : 1d;

            BitmapSource preparedSource = source;
            // The threshold skips the transform when the image would barely shrink.
            if (scale < 0.999d)
            {
                var transformed = new TransformedBitmap(source, new System.Windows.Media.ScaleTransform(scale, scale));
                transformed.Freeze();
                preparedSource = transformed;
            }

            // Output is always JPEG at the profile quality, even when the source was another
            // format, so the returned MIME type is fixed.
            var encoder = new JpegBitmapEncoder
            {
                QualityLevel = profile.JpegQuality,
            };
            encoder.Frames.Add(BitmapFrame.Create(preparedSource));

            using var outputStream = new MemoryStream();
            encoder.Save(outputStream);
            return (outputStream.ToArray(), "image/jpeg");
        }
        catch
        {
            // Any exception falls back to the original bytes, so a bad image does not stop tags
            // from being written.
            return (coverBytes, NormalizeMimeType(mimeType));
        }
    }

    /// <summary>
    /// 策略明细：
    ///   ① 固定写入 ID3v2.3，确保老设备能识别标签
    ///   ② 固定使用 UTF-16 编码
    ///   ③ 禁用数字编码的 genre（老设备不识别）
    ///   ④ 强制使用全局默认版本 / 编码
    /// 仅作用于 MP3 / WAV / AIFF 等 ID3 容器。
    /// </summary>
    private static void ApplyConservativeId3Settings(TagLib.File file, string filePath)
    {
        if (!ShouldUseId3CompatibilityStrategy(filePath))
        {
            return;
        }

        // With create set to true, an ID3v2 tag is requested even if the file has none. If the
        // result is not the ID3v2 tag type, nothing is changed.
        if (file.GetTag(TagLib.TagTypes.Id3v2, create: true) is not Id3Tag id3Tag)
        {
            return;
        }

        // These are static properties on the ID3v2 tag class, so they stay in effect for later
        // saves in the process.
        Id3Tag.DefaultVersion = 3;
        Id3Tag.ForceDefaultVersion = true;
        Id3Tag.DefaultEncoding = TagLib.StringType.UTF16;
        Id3Tag.ForceDefaultEncoding = true;
        Id3Tag.UseNumericGenres = false;
    }

    private static bool ShouldUseId3CompatibilityStrategy(string filePath)
    {
        var extension = Path.GetExtension(filePath);
        // Files with no extension, or with one outside the set such as .flac, are skipped. The
        // check ignores case, so .MP3 matches.
        return !string.IsNullOrWhiteSpace(extension) && Id3PreferredExtensions.Contains(extension);
    }

    private static string NormalizeMimeType(string mimeType)
    {
        return string.IsNullOrWhiteSpace(mimeType) ? "image/jpeg" : mimeType;
    }

    private static CoverProfile GetCoverProfile(MusicCleaner.Core.Models.CoverArtWriteMode mode)
    {
        // Compatibility, and any value not listed, falls through to the 600 px, quality 88
        // profile.
        return mode switch
        {
            MusicCleaner.Core.Models.CoverArtWriteMode.Standard => new(1000, 90),
            MusicCleaner.Core.Models.CoverArtWriteMode.HighQuality => new(1600, 93),
            _ => new(600, 88),
        };
    }

    /// <summary>封面嵌入体积配置，Max Edge 单位 px。</summary>
    private readonly record struct CoverProfile(int MaxEdge, int JpegQuality);
}
