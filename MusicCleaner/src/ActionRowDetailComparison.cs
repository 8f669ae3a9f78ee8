/*
 * Holds one field's name with its value before and after a change.
 */
namespace MusicCleaner;

public sealed record ActionRowDetailComparison(string Field, string Before, string After);
