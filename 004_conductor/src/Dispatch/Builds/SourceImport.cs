namespace PriroTec.Conductor.Dispatch.Builds;

/// <summary>
/// An import specifier found in a source file, with the line of the file named by
/// <see cref="File"/> it appears on.
/// </summary>
public sealed record SourceImport(string File, int Line, string Specifier);
