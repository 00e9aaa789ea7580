/*
 * Defines TurnAcceptedVia, how a turn was accepted: a review pass, a checkpoint approval, or a
 * human close.
 */
using System.Text.Json;
using Ledger.Cli.Services;

namespace PriroTec.Conductor.Dispatch.Turns;

public static class TurnAcceptedVia
{
    public const string ReviewPass = "review-pass";
    public const string CheckpointApprove = "checkpoint-approve";
    public const string HumanClose = "human-close";
}
