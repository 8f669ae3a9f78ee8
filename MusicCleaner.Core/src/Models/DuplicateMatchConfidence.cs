/*
 * Enumerates duplicate match confidence levels; the explicit values rank Medium below High below
 * Exact.
 */
namespace MusicCleaner.Core.Models;

public enum DuplicateMatchConfidence
{
    Medium = 0,
    High = 1,
    Exact = 2
}
