/*
 * Checks how read marks from a SQLite store are laid onto pending views. Items present at a
 * project's first annotation count as read, and later arrivals start unread until marked. A newer
 * wait start reopens some kinds.
 */
using PriroTec.Conductor.Pending;

namespace PriroTec.Conductor.Tests.Pending;

public sealed class PendingReadMarksTests : TempDirTest
{
    private static readonly DateTimeOffset Since = new(2025, 1, 10, 8, 0, 0, TimeSpan.Zero);
    private readonly PendingReadMarks marks;

    public PendingReadMarksTests()
    {
        var factory = Database(dir);
        // Each test instance gets its own database under its temp dir and uses the system clock.
        marks = new PendingReadMarks(new SqlitePendingReadStore(factory), TimeProvider.System);
    }

    /// <summary>
    /// The key is passed both as the item key argument and as the Key property. Besides kind, the
    /// wait start is the only value the tests vary.
    /// </summary>
    private static PendingItem Item(string kind, string key, DateTimeOffset since) =>
        new(kind, new PendingAddress("T0001", 1) { Group = "T0001" }, key, "", "operator", true, 1, WaitingSince: since) { Key = key };

    /// <summary>
    /// Wraps the items in a complete view for project demo, with one source state of the given kind
    /// counting all items.
    /// </summary>
    private PendingView Annotate(string kind, params PendingItem[] items) =>
        marks.Annotate(new PendingView("demo", items, [new PendingSourceState(kind, true, items.Length, items.Length, null, null)],
            PendingView.Complete, Since));

    private static bool? ReadOf(PendingView view, string key) => view.Items.Single(i => i.Key == key).Read;

    [Fact]
    public void ReadMarks_BaselineIsRead_NewItemUnreadUntilMarked()
    {
        // The first annotation sets the baseline, so item a is read without ever being marked.
        Assert.True(ReadOf(Annotate(PendingKinds.Question, Item(PendingKinds.Question, "a", Since)), "a"));

        var second = Annotate(PendingKinds.Question, Item(PendingKinds.Question, "a", Since), Item(PendingKinds.Question, "b", Since));
        Assert.True(ReadOf(second, "a"));
        Assert.False(ReadOf(second, "b"));

        // MarkRead counts only keys it has seen; "yok" was never shown, so it comes back as
        // unknown.
        var result = marks.MarkRead("demo", ["b", "yok"]);
        Assert.Equal(1, result.Marked);
        Assert.Equal(["yok"], result.Unknown);
        Assert.True(ReadOf(Annotate(PendingKinds.Question, Item(PendingKinds.Question, "b", Since)), "b"));
    }

    [Theory]
    [InlineData(PendingKinds.Review, false)]
    [InlineData(PendingKinds.Checkpoint, false)]
    [InlineData(PendingKinds.Question, true)]
    public void ReadMarks_LaterWaitStartReopensOnlyReentryKinds(string kind, bool stillRead)
    {
        Annotate(kind, Item(kind, "a", Since));
        // Moving WaitingSince two hours later makes review and checkpoint items unread again,
        // while a question stays read.
        Assert.Equal(stillRead, ReadOf(Annotate(kind, Item(kind, "a", Since.AddHours(2))), "a"));
    }
}
