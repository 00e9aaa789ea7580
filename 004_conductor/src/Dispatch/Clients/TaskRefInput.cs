using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Messages;

namespace PriroTec.Conductor.Dispatch.Clients;

/// <summary>
/// A canonical resolved task address: the task number and canonical task reference
/// for human-visible labels, plus the resolved phase detail.
/// </summary>
public sealed record ResolvedTaskAddress(
    int TaskNumber,
    string TaskRef,
    PhaseDetail Phase);

public static class TaskRefInput
{
    public const string RequiredCode = "task.ref.required";
    public const string BareNumberCode = "task.ref.bare.number";

    /// <summary>
    /// Resolves a task reference input string to a canonical task address.
    ///
    /// Rejects empty input with <c>task.ref.required</c> and bare-number input
    /// that doesn't exactly match the canonical task number with
    /// <c>task.ref.bare.number</c>. Canonical references are passed through to
    /// the task server unchanged.
    /// </summary>
    public static async Task<ResolvedTaskAddress> ResolveTaskRefAsync(
        this ITaskServerClient taskServer,
        string? taskRef,
        int phaseNumber,
        CancellationToken cancellationToken = default)
    {
        var input = (taskRef ?? string.Empty).Trim();

        if (input.Length == 0)
        {
            throw ConductorException.Rejected(
                RequiredCode,
                ConductorMessages.Text("dispatch.task.ref.required"));
        }

        var phase = await taskServer.GetPhaseAsync(input, phaseNumber, cancellationToken);
        var ctx = phase.TaskContext;
        var taskRefId = ctx.RefOrNumber();

        if (IsBareNumber(input))
        {
            if (!string.Equals(taskRefId, ctx.TaskNumber.ToString(), StringComparison.Ordinal))
            {
                throw ConductorException.Rejected(
                    BareNumberCode,
                    ConductorMessages.Text("dispatch.task.ref.bare.number",
                        ("input", input), ("canonical", taskRefId), ("project", ctx.Project)),
                    extensions: ErrorParams.Of(
                        ("input", input), ("canonical", taskRefId), ("project", ctx.Project)));
            }
        }

        return new ResolvedTaskAddress(ctx.TaskNumber, taskRefId, phase);
    }

    private static bool IsBareNumber(string input)
    {
        // A canonical task reference contains a non-digit character (project
        // prefix, hyphen, '#'), so a bare number is one that's entirely digits.
        return input.All(char.IsAsciiDigit);
    }
}
