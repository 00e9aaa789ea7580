/*
 * Holds one legacy lane setting: its key, lane, field, value and source.
 */
using Microsoft.Extensions.Configuration;

namespace PriroTec.Conductor.Configuration;

public sealed record LegacyLaneValue(string ConfigKey, string Lane, string Field, string Value, string Source);
