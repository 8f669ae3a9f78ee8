/*
 * Runs small CUE sheets through CueSheetParser.Parse and checks that each unusable layout gets a
 * blocking status with a message. The cases are no TRACK line, two FILE entries, a seconds field
 * of 75, a non-numeric track number, and a track whose only index is 00.
 */
using MusicCleaner.Core.Models;
using MusicCleaner.Core.Parsing;

namespace MusicCleaner.Tests.Core;

public class CueSheetParserTests
{
    [Theory]
    [InlineData("PERFORMER \"A\"\nTITLE \"B\"\nFILE \"a.wav\" WAVE\n", CueCandidateStatus.NoTracks)]
    [InlineData("FILE \"a.wav\" WAVE\n TRACK 01 AUDIO\n  INDEX 01 00:00:00\nFILE \"b.wav\" WAVE\n TRACK 02 AUDIO\n  INDEX 01 00:00:00\n", CueCandidateStatus.UnsupportedMultipleAudioFiles)]
    [InlineData("FILE \"a.wav\" WAVE\n TRACK 01 AUDIO\n  INDEX 01 00:75:00\n", CueCandidateStatus.ParseError)]
    [InlineData("FILE \"a.wav\" WAVE\n TRACK xx AUDIO\n  INDEX 01 00:00:00\n", CueCandidateStatus.ParseError)]
    [InlineData("FILE \"a.wav\" WAVE\n TRACK 01 AUDIO\n  INDEX 00 00:00:00\n", CueCandidateStatus.ParseError)]
    public void Parse_GivesTheStatusThatKeepsASheetFromBeingSplit(string sheet, CueCandidateStatus expected)
    {
        var folder = TestEnvironment.CreateTempDirectory();
        // Both referenced audio files exist, so each status comes from the sheet text and not from
        // a missing file.
        File.WriteAllBytes(Path.Combine(folder, "a.wav"), []);
        File.WriteAllBytes(Path.Combine(folder, "b.wav"), []);
        var cuePath = Path.Combine(folder, "album.cue");
        File.WriteAllText(cuePath, sheet);

        var candidate = CueSheetParser.Parse(cuePath);

        Assert.Equal(expected, candidate.Status);
        Assert.False(string.IsNullOrEmpty(candidate.Message));
    }
}
