/*
 * Exercises a paging window over a conversation's turns. The window keeps a cursor per
 * conversation id, opens at the newest page and moves with Earlier, Newer and Reveal. Only turns
 * that pass its visibility filter count toward a page.
 */
namespace SydeTor.Chat.Tests;

public sealed class ChatTranscriptWindowTests
{
    private sealed record Turn(Guid Id, int Number, bool Hidden = false);

    private static List<Turn> Turns(int count, params int[] hidden) =>
        Enumerable.Range(1, count).Select(i => new Turn(Guid.NewGuid(), i, hidden.Contains(i))).ToList();

    /// <summary>
    /// Turns are keyed by Id so Reveal can find them, and the filter drops hidden turns.
    /// </summary>
    private static ChatTranscriptWindow<Turn> Window(int pageSize) => new(t => t.Id, pageSize, t => !t.Hidden);

    private static int[] Numbers(ChatTranscriptPage<Turn> page) => page.Items.Select(t => t.Number).ToArray();

    [Fact]
    public void Starts_at_the_newest_page_and_pages_back_and_forward()
    {
        var turns = Turns(10);
        var window = Window(4);

        var latest = window.Select("c1", turns);
        window.Earlier("c1", turns);
        var earlier = window.Select("c1", turns);
        window.Earlier("c1", turns);
        var oldest = window.Select("c1", turns);
        window.Newer("c1", turns);
        var back = window.Select("c1", turns);

        // Ten turns in pages of four give 7–10, then 3–6, then only 1 and 2 left at the oldest
        // end.
        Assert.Equal([7, 8, 9, 10], Numbers(latest));
        Assert.True(latest.HasEarlier);
        Assert.False(latest.HasNewer);
        Assert.Equal([3, 4, 5, 6], Numbers(earlier));
        Assert.True(earlier.HasNewer);
        Assert.Equal([1, 2], Numbers(oldest));
        Assert.False(oldest.HasEarlier);
        Assert.Equal([3, 4, 5, 6], Numbers(back));
    }

    [Fact]
    public void Hidden_turns_do_not_fill_the_page()
    {
        var turns = Turns(6, hidden: [5]);

        var page = Window(3).Select("c1", turns);

        // Turn 5 is hidden, so the last three visible turns are 3, 4 and 6. Turn 3 sits at
        // position 2 in both the full and the visible list.
        Assert.Equal([3, 4, 6], Numbers(page));
        Assert.Equal(2, page.StartIndex);
    }

    [Fact]
    public void Another_conversation_or_a_lost_cursor_starts_again_at_the_newest_turns()
    {
        var turns = Turns(6);
        var window = Window(2);
        window.Earlier("c1", turns);

        // The cursor moved for c1 does not carry over to c2, which opens at its newest two turns.
        var other = window.Select("c2", Turns(3));
        window.Reveal("c1", turns, turns[1].Id);
        var revealed = window.Select("c1", turns);
        // The revealed turn 2 is missing from this shorter list, so the c1 window goes back to the
        // newest page.
        var lost = window.Select("c1", turns.Skip(2).ToList());

        Assert.Equal([2, 3], Numbers(other));
        Assert.Equal([1, 2], Numbers(revealed));
        Assert.Equal([5, 6], Numbers(lost));
    }
}
