using System.Collections.Generic;

namespace PriroTec.Conductor.Dispatch.Profiles;

/// <summary>Profile plus enabled-model rows after a profile write.</summary>
public sealed record ExecutionProfileWrite(ExecutionProfile Profile, IReadOnlyList<EnabledModel> EnabledModels);
