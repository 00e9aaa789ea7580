using PriroTec.Runbook.Contracts;
using PriroTec.Runbook.Orchestration;

namespace PriroTec.ProbeSuite.Orchestration.Code;

/// <summary>Bir kosumun sonucu ve ham sinyalleri.</summary>
public sealed record CodeRunReport(
    CodeRunOutcome Outcome,
    CodeRunSignals Signals);
