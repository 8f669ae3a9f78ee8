namespace MusicCleaner.Tests.App;

/// <summary>
/// Checks how LibraryItemOrderHelper.Reorder moves dragged items next to a drop target and when it
/// returns null for a drop that changes nothing. It also checks how
/// ReorderSourceRecordsByVisibleOrder puts a visible subset back into the source list.
/// </summary>
public class LibraryItemOrderHelperTests
{
    [Fact]
    public void Dragged_items_move_after_the_target_in_their_own_order()
    {
        string[] items = ["A", "B", "C", "D", "E"];

        // Keys are matched ignoring case, since "d" finds "D". Removing B and D leaves A C E, and
        // the dragged items go after E in their list order, B then D, not the drag order d, B.
        var result = LibraryItemOrderHelper.Reorder(items, ["d", "B"], item => item, "E", insertAfterTarget: true)!;

        Assert.Equal(["A", "C", "E", "B", "D"], result.OrderedItems);
        Assert.Equal(["B", "D"], result.MovedItems);
    }

    [Fact]
    public void Dropping_on_a_dragged_item_or_dragging_everything_changes_nothing()
    {
        string[] items = ["A", "B"];

        // The first call drops on "a", which matches the dragged "A" ignoring case. The second
        // drags both items with no target, so null is returned in both cases.
        Assert.Null(LibraryItemOrderHelper.Reorder(items, ["A"], item => item, "a", insertAfterTarget: false));
        Assert.Null(LibraryItemOrderHelper.Reorder(items, ["A", "B"], item => item, null, insertAfterTarget: false));
    }

    [Fact]
    public void Visible_order_fills_the_slots_of_visible_records_only()
    {
        string[] source = ["A", "B", "C"];

        // The visible records A and C sit in source slots 0 and 2. Those slots are refilled in
        // visible order, C then A, and the hidden B keeps slot 1.
        var ordered = LibraryItemOrderHelper.ReorderSourceRecordsByVisibleOrder(new[] { "C", "A" }, source, item => item, item => item);

        Assert.Equal(["C", "B", "A"], ordered);
    }
}
