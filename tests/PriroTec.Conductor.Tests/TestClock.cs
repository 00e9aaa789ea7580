/*
 * The time stays at Now, starting at the Unix epoch, until a test sets it.
 */
namespace PriroTec.Conductor.Tests;

// Testin ilerlettigi saat
internal sealed class TestClock : TimeProvider
{
    public DateTimeOffset Now { get; set; } = DateTimeOffset.UnixEpoch;
    public override DateTimeOffset GetUtcNow() => Now;
}
