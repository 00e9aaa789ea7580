using PriroTec.Conductor.Errors;

namespace PriroTec.Conductor.Dispatch.Turns;

// Kullanim geri doldurma sonucu: aday, olculen, kismi, olculemeyen sayilari ve ilk nedenler.
public sealed record TurnUsageBackfillReport(int Candidates, int Measured, int Partial, int Unmeasured,
    IReadOnlyList<string> Failures, string Message, string MessageCode, IReadOnlyDictionary<string, object> MessageParams,
    IReadOnlyList<CodedPart> MessageParts);
