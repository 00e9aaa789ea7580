namespace PriroTec.Conductor.Dispatch.Clients;

/// <summary>
/// Bağımsız okumaları sıralı değil sınırlı paralel çalıştırır. Her sonuç girdinin
/// dizinindeki slota yazılır, böylece sıralama korunur.
/// </summary>
public static class ParallelReads
{
    public static async Task<TOut[]> MapAsync<TIn, TOut>(
        IReadOnlyList<TIn> items,
        int parallelism,
        Func<TIn, CancellationToken, Task<TOut>> read,
        CancellationToken ct)
    {
        var results = new TOut[items.Count];
        await Parallel.ForEachAsync(
            Enumerable.Range(0, items.Count),
            new ParallelOptions { MaxDegreeOfParallelism = parallelism, CancellationToken = ct },
            async (i, token) => results[i] = await read(items[i], token));
        return results;
    }
}
