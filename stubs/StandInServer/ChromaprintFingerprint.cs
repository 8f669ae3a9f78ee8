// Stand-in: reads the compressed fingerprints a client sends to the fingerprint lookup stand-in
// and compares them with the catalog's, as an AcoustID-style service does.
using System.Buffers.Text;
using System.Numerics;

namespace StandInServer;

/// <summary>
/// Chromaprint fingerprints are sequences of 32-bit sub-fingerprints; two recordings of the same
/// audio differ in few bits at the right alignment, unrelated audio in about half of them.
/// </summary>
internal static class ChromaprintFingerprint
{
    /// <summary>
    /// The shortest stretch two fingerprints must overlap for a comparison to count, as a share of
    /// the shorter one, so a few items at an extreme offset cannot match by chance.
    /// </summary>
    private const double MinimumOverlapShare = 0.5;
    /// <summary>
    /// About ten seconds of audio either way (one item covers about 0.124 s).
    /// </summary>
    private const int MaximumOffset = 80;

    /// <summary>
    /// Undoes fpcalc's compressed form: URL-safe base64 of one algorithm byte, a 24-bit item count,
    /// then the set-bit positions of each item XOR its predecessor as 3-bit gaps (0 ends an item,
    /// 7 means "add the next 5-bit exception"). Returns null for text that is not such a
    /// fingerprint.
    /// </summary>
    public static uint[]? Decompress(string encoded)
    {
        byte[] data;
        try
        {
            data = Base64Url.DecodeFromChars(encoded.Trim());
        }
        catch (FormatException)
        {
            return null;
        }

        if (data.Length < 4)
        {
            return null;
        }

        var count = (data[1] << 16) | (data[2] << 8) | data[3];
        var gaps = new List<int>();
        var bitPosition = 4 * 8;
        var itemsEnded = 0;
        while (itemsEnded < count)
        {
            var gap = ReadBits(data, bitPosition, 3);
            if (gap < 0)
            {
                return null;
            }

            bitPosition += 3;
            gaps.Add(gap);
            if (gap == 0)
            {
                itemsEnded++;
            }
        }

        // Exceptions start on the byte after the gaps.
        bitPosition = (bitPosition + 7) / 8 * 8;
        var items = new uint[count];
        var item = 0;
        var value = 0u;
        var lastBit = 0;
        foreach (var gap in gaps)
        {
            if (gap == 0)
            {
                items[item] = item > 0 ? items[item - 1] ^ value : value;
                item++;
                value = 0;
                lastBit = 0;
                continue;
            }

            var step = gap;
            if (gap == 7)
            {
                var exception = ReadBits(data, bitPosition, 5);
                if (exception < 0)
                {
                    return null;
                }

                bitPosition += 5;
                step += exception;
            }

            lastBit += step;
            if (lastBit > 32)
            {
                return null;
            }

            value |= 1u << (lastBit - 1);
        }

        return items;
    }

    /// <summary>
    /// 1 for the same audio, about 0 for unrelated audio: one minus twice the bit error rate at the
    /// best alignment, never below 0.
    /// </summary>
    public static double Similarity(uint[] first, uint[] second)
    {
        var minimumOverlap = Math.Max(1, (int)(Math.Min(first.Length, second.Length) * MinimumOverlapShare));
        var bestErrorRate = 1.0;
        for (var offset = -MaximumOffset; offset <= MaximumOffset; offset++)
        {
            var start = Math.Max(0, -offset);
            var end = Math.Min(first.Length, second.Length - offset);
            if (end - start < minimumOverlap)
            {
                continue;
            }

            var errors = 0L;
            for (var index = start; index < end; index++)
            {
                errors += BitOperations.PopCount(first[index] ^ second[index + offset]);
            }

            bestErrorRate = Math.Min(bestErrorRate, errors / (32.0 * (end - start)));
        }

        return Math.Max(0, 1 - 2 * bestErrorRate);
    }

    /// <summary>
    /// Bits are packed least significant first; returns -1 past the end of the data.
    /// </summary>
    private static int ReadBits(byte[] data, int bitPosition, int width)
    {
        var value = 0;
        for (var bit = 0; bit < width; bit++)
        {
            var position = bitPosition + bit;
            if (position / 8 >= data.Length)
            {
                return -1;
            }

            value |= ((data[position / 8] >> (position % 8)) & 1) << bit;
        }

        return value;
    }
}
