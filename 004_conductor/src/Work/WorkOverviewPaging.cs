/*
 * Turns a raw overview query into a validated one. Blank filter or sort falls back to the default,
 * known values are matched exactly after trimming, and paging is bounded.
 */
using PriroTec.Conductor.Errors;

namespace PriroTec.Conductor.Work;

// Sorguyu cozer: bos filtre/siralama varsayilana, bilinmeyen deger reddedilir; sayfa sinirlanir.
public static class WorkOverviewPaging
{
    public const int DefaultLimit = 50;
    public static readonly IReadOnlyList<string> Sorts = ["son-hareket", "acilis", "talep-numarasi"];

    public static WorkOverviewResolvedQuery Resolve(WorkOverviewQuery query)
    {
        // Trimming happens before the check, so " ajanli " is accepted but "Ajanli" is rejected,
        // since the match is case-sensitive.
        var filter = string.IsNullOrWhiteSpace(query.Filter) ? WorkOverviewFilter.Default : query.Filter.Trim();
        var sort = string.IsNullOrWhiteSpace(query.Sort) ? Sorts[0] : query.Sort.Trim();
        if (!WorkOverviewFilter.All.Contains(filter))
            throw ConductorException.Rejected("work.overview.filter.invalid", $"Bilinmeyen filtre: {filter}");
        if (!Sorts.Contains(sort))
            throw ConductorException.Rejected("work.overview.sort.invalid", $"Bilinmeyen siralama: {sort}");
        // A negative or missing offset becomes 0. A limit of 0 becomes 1, and a missing limit is
        // 50, capped at ListLimit.
        return new WorkOverviewResolvedQuery(filter, sort, Math.Max(0, query.Offset ?? 0),
            Math.Clamp(query.Limit ?? DefaultLimit, 1, WorkOverviewReader.ListLimit));
    }
}
