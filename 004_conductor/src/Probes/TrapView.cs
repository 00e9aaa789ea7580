/*
 * Two immutable records: a trap with an id, title and recipe, which nests its expected files and
 * flags.
 */
using System.Collections.Generic;

namespace PriroTec.Conductor.Probes;

public sealed record TrapView(string Id, string Title, string Recipe, TrapExpectationView Expect);

public sealed record TrapExpectationView(IReadOnlyList<string> Files, bool NoStray, bool WeakSignal, IReadOnlyList<string> ContradictionWhenAlso);
