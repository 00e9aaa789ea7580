namespace PriroTec.Conductor.Cli;

/// <summary>Serit isinin hizmetin dondurdugu durum gorunumu (<c>id</c>, <c>status</c>, <c>outcome</c>, <c>class</c>).</summary>
internal sealed record BuildObservation(string Id, string Status, string? Outcome, string? Class)
{
    public const string Done = "done";

    public bool IsDone => string.Equals(Status, Done, StringComparison.OrdinalIgnoreCase);
}
