using PriroTec.Conductor.Errors;

namespace PriroTec.Conductor.Status;

/// <summary>
/// Static category label: stable key, group key and localizable coded texts.
/// </summary>
public sealed record StatusLabel(
    string Key,
    string Group,
    CodedText Title,
    CodedText Measures);
