using System.Collections.Concurrent;

namespace PriroTec.Conductor.Diagnostics;

/// <summary>
/// How often one operation reached each of its doors, counted per async control flow.
/// </summary>
internal static class ParseMeter
{
    /// <summary>Door name for reads of an Anthropic response body.</summary>
    public const string AnthropicBody = "anthropic-body";

    /// <summary>Door name for every test-result document read, whichever backend or site reads it.</summary>
    public const string TestReport = "test-report";

    private static readonly AsyncLocal<Scope> Current = new();

    /// <summary>Starts a measured stretch for the calling async flow; each query reads the innermost open stretch.</summary>
    public static Scope Begin() => Current.Value = new Scope(Current.Value);

    /// <summary>Counts one arrival in the open stretch of the calling flow; a door outside any stretch counts to nobody.</summary>
    public static void Tick(string source)
        => Current.Value?.Tick(source);

    /// <summary>One measured stretch, which restores its enclosing stretch on disposal.</summary>
    public sealed class Scope : IDisposable
    {
        private readonly Scope outer;
        private readonly ConcurrentDictionary<string, int> counts = new(StringComparer.Ordinal);

        internal Scope(Scope outer) => this.outer = outer;

        /// <summary>Arrivals recorded under one door since the stretch began.</summary>
        public int this[string source] => counts.GetValueOrDefault(source);

        internal void Tick(string source)
            => counts.AddOrUpdate(source, 1, (_, n) => n + 1);

        /// <inheritdoc />
        public void Dispose() => Current.Value = outer;
    }
}
