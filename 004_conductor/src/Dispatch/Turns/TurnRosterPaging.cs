using PriroTec.Agent.WireModels.Turns;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Messages;

namespace PriroTec.Conductor.Dispatch.Turns;

/// <summary>
/// Applies roster presentation controls after the daemon has decided the stored truth.
/// Windowing and paging never mutate turn records; cooled rows are simply hidden from a
/// non-cooled roster view when their known close time is outside the requested window.
/// </summary>
public static class TurnRosterPaging
{
    public const int DefaultCooledHours = 24;
    public const int MaxCooledHours = 8_760;
    public const int GroupsDefaultLimit = 20;
    public const int CardsDefaultLimit = 10;
    public const int MaxLimit = 100;
    public const string NoAddressKey = "(no-address)";

    public static TurnRosterResolvedQuery Resolve(TurnRosterQuery query)
    {
        if (query.CooledAll == true && query.CooledHours is not null)
            throw ConductorException.Rejected("turn.roster.cooled.window.conflict",
                ConductorMessages.Text("turn.roster.cooled.window.conflict"));
        var cooledHours = query.CooledAll == true
            ? (int?)null
            : query.CooledHours ?? DefaultCooledHours;
        if (cooledHours is < 1 or > MaxCooledHours)
            throw ConductorException.Rejected("turn.roster.cooled.hours.invalid",
                ConductorMessages.Text("turn.roster.cooled.hours.invalid", ("hours", cooledHours!), ("max", MaxCooledHours)));

        var groupLimit = Limit(query.GroupLimit, GroupsDefaultLimit, "turn.roster.group.limit.invalid", "groupLimit");
        var groupOffset = Offset(query.GroupOffset, "turn.roster.group.offset.invalid", "groupOffset");
        var cardLimit = Limit(query.CardLimit, CardsDefaultLimit, "turn.roster.card.limit.invalid", "cardLimit");
        var group = string.IsNullOrWhiteSpace(query.Group) ? null : query.Group.Trim();
        // A card offset without a group would hide a group's first cards and
        // arrive as empty success instead of a parameter contract error.
        if (group is null && query.CardOffset is not null)
            throw ConductorException.Rejected("turn.roster.card.offset.requires.group",
                ConductorMessages.Text("turn.roster.card.offset.requires.group"));
        var cardOffset = Offset(query.CardOffset, "turn.roster.card.offset.invalid", "cardOffset");

        return new TurnRosterResolvedQuery(cooledHours, TurnRosterFilter.Parse(query.Filter),
            groupLimit, groupOffset, cardLimit, group, cardOffset);
    }

    /// <summary>
    /// A terminal turn has a closed time; an open/detached turn has no close time, so its
    /// start is the newest fact the store can honestly preserve across restart.
    /// </summary>
    public static DateTimeOffset LastKnownAt(TurnView turn) => turn.ClosedAt ?? turn.StartedAt;

    public static (IReadOnlyList<TurnView> Rows, TurnCooledWindow Window) ApplyCooledWindow(
        IReadOnlyList<TurnView> rows, int? hours, DateTimeOffset now)
    {
        if (hours is null)
            return (rows, new TurnCooledWindow(null, null, 0));
        var since = now.AddHours(-hours.Value);
        var kept = rows.Where(t => t.Standing != "cooled" || LastKnownAt(t) >= since).ToList();
        return (kept, new TurnCooledWindow(hours, since, rows.Count - kept.Count));
    }

    public static TurnRosterCounts Count(IReadOnlyList<TurnView> rows) => new(
        rows.Count,
        rows.Count(TurnAttention.IsAttention),
        rows.Count(t => TurnRosterFilter.Matches(t, "running")),
        rows.Count(t => TurnRosterFilter.Matches(t, "waiting")),
        rows.Count(t => TurnRosterFilter.Matches(t, "cooled")));

    public static (IReadOnlyList<TurnView> Rows, TurnRosterGroupPage Page) Page(
        IReadOnlyList<TurnView> rows, TurnRosterResolvedQuery query)
    {
        var filtered = rows.Where(t => TurnRosterFilter.Matches(t, query.Filter)).ToList();
        var groups = Group(filtered);
        if (query.Group is not null)
        {
            var selected = groups.FirstOrDefault(g => string.Equals(g.Key, query.Group, StringComparison.Ordinal));
            if (selected is null)
                return ([], new TurnRosterGroupPage([], 0, 0, 1, null, query.Group));
            var (selectedRows, groupPage) = Slice(selected, query.CardOffset, query.CardLimit);
            // Requesting one group narrows `window.groupsReturned` to the number of physical
            // groups returned, not the total group population behind that selection.
            return (selectedRows, new TurnRosterGroupPage([groupPage], 1, 0, 1, null, query.Group));
        }
        var page = groups.Skip(query.GroupOffset).Take(query.GroupLimit).ToList();
        var next = query.GroupOffset + page.Count < groups.Count
            ? query.GroupOffset + page.Count : (int?)null;
        var selectedCards = new List<TurnView>();
        var groupsOut = new List<TurnRosterGroup>(page.Count);
        foreach (var selected in page)
        {
            var (cards, groupPage) = Slice(selected, 0, query.CardLimit);
            selectedCards.AddRange(cards);
            groupsOut.Add(groupPage);
        }
        return (selectedCards, new TurnRosterGroupPage(groupsOut, groups.Count,
            query.GroupOffset, query.GroupLimit, next));
    }

    /// <summary>
    /// Coordinators are grouped by address because one address is the coordinator the
    /// principal can steer. A missing address is the explicit `(no-address)` runtime-managed
    /// bucket; rows are never discarded just because they have no `--for` address.
    /// </summary>
    private static List<RosterGroup> Group(IEnumerable<TurnView> rows) =>
        [.. rows.OrderByDescending(t => t.StartedAt).ThenBy(t => t.Id, StringComparer.Ordinal)
            .GroupBy(t => t.CoordinatorAddress ?? NoAddressKey, StringComparer.Ordinal)
            .Select(g =>
            {
                var ordered = g.OrderBy(t => IsCooled(t) ? 1 : 0).ToList();
                return new RosterGroup(g.Key, g.First(), ordered);
            })
            .OrderBy(g => g.Newest.CoordinatorAddress is null ? 1 : 0)
            .ThenByDescending(g => g.Newest.StartedAt).ThenBy(g => g.Key, StringComparer.Ordinal)];

    private static bool IsCooled(TurnView turn) => TurnRosterFilter.Matches(turn, "cooled");

    private static (IReadOnlyList<TurnView> Rows, TurnRosterGroup Group) Slice(
        RosterGroup group, int offset, int limit)
    {
        var cards = group.Cards.Skip(offset).Take(limit).ToList();
        var nextOffset = offset + cards.Count < group.Cards.Count ? offset + cards.Count : (int?)null;
        var managed = group.Newest.CoordinatorAddress is null;
        return (cards, new(group.Key, group.Newest.CoordinatorAddress, managed,
            managed ? null : group.Newest.CoordinatorLiveness, group.Cards.Count,
            group.Cards.Count(TurnAttention.IsAttention), offset, limit, nextOffset,
            group.Cards.Count(IsCooled)));
    }

    private static int Limit(int? value, int fallback, string code, string name)
    {
        var limit = value ?? fallback;
        if (limit is < 1 or > MaxLimit)
            throw ConductorException.Rejected(code, ConductorMessages.Text("turn.roster.page#limit.invalid",
                ("name", name), ("limit", limit), ("max", MaxLimit)));
        return limit;
    }

    private static int Offset(int? value, string code, string name)
    {
        var offset = value ?? 0;
        if (offset < 0)
            throw ConductorException.Rejected(code, ConductorMessages.Text("turn.roster.page#offset.invalid",
                ("name", name)));
        return offset;
    }

    private sealed record RosterGroup(string Key, TurnView Newest, IReadOnlyList<TurnView> Cards);
}
