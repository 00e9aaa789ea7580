using System.Collections.Generic;

namespace PriroTec.Conductor.Dispatch.Profiles;

/// <summary>Phase-level profile override rows filtered to one phase, serialized for operators.</summary>
public sealed record PhaseProfileOverrideListView(IReadOnlyList<PhaseProfileOverride> Overrides);
