/*
 * Feeds TurnAcceptance.Resolve a PhaseDetail built from a status, a review verdict and closure
 * JSON, together with a checkpoint flag. It checks which signal, if any, Resolve reports as
 * accepting the phase.
 */
using System.Text.Json;
using PriroTec.Conductor.Dispatch.Clients;
using PriroTec.Conductor.Dispatch.Turns;

namespace PriroTec.Conductor.Tests.Turns;

// kabul karari: kapali faz gecen inceleme, checkpoint ya da insan kapanisiyla kabul sayilir; acik faz hic
public class TurnAcceptanceTests
{
    [Theory]
    [InlineData("todo", "pass", true, null, null)]
    [InlineData("done", "pass", false, null, "review-pass")]
    [InlineData("done", "WARNING", false, null, "review-pass")]
    [InlineData("done", "fail", true, null, "checkpoint-approve")]
    [InlineData("done", "fail", false, "\"tek dosya\"", "human-close")]
    [InlineData("done", "fail", false, "[]", null)]
    [InlineData("done", null, null, null, null)]
    public void Resolve_NamesTheSignalThatAcceptedThePhase(string status, string? review, bool? checkpoint, string? closure, string? via)
    {
        // Review and closure are built only when given, so null cases leave the PhaseDetail fields
        // unset.
        var phase = new PhaseDetail(1, "Uygulama", "developer", status, "dispatch", "code", "dotnet",
            new PhaseTaskContext(3, "prirotec", "conductor", "dispatch"),
            review is null ? null : new PhaseReview(review, "ozet", []),
            UndeclaredAtClosure: closure is null ? null : JsonDocument.Parse(closure).RootElement);
        Assert.Equal(via, TurnAcceptance.Resolve(phase, checkpoint)?.Via);
    }
}
