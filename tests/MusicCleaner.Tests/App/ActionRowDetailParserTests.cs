namespace MusicCleaner.Tests.App;

/// <summary>
/// RepairActionPresentation puts the repair's DetailMessage into ActionRow.Details as it is, and the
/// result dialog shows ActionRowDetailParser.Parse(Details). ActionRow itself carries a WPF image,
/// so these tests feed the parser that text directly.
/// </summary>
public class ActionRowDetailParserTests
{
    [Fact]
    public void Before_and_after_lines_become_field_comparisons()
    {
        var details = "Before Title: Old: Name" + Environment.NewLine + "After Title: New: Name\nBefore Artist: (missing)\nAfter Artist: Band";

        Assert.Equal(
            [
                new ActionRowDetailComparison("Title", "Old: Name", "New: Name"),
                new ActionRowDetailComparison("Artist", "(missing)", "Band")
            ],
            ActionRowDetailParser.Parse(details));
    }

    [Fact]
    public void Unpaired_or_unlabelled_detail_yields_no_comparisons()
    {
        Assert.Empty(ActionRowDetailParser.Parse("Before Title: a"));
        Assert.Empty(ActionRowDetailParser.Parse("Before Title: a\nAfter Title: b\nJust a line"));
        Assert.Empty(ActionRowDetailParser.Parse("Title: a\nArtist: b"));
    }
}
