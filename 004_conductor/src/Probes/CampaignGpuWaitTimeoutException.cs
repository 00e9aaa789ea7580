using System;
using PriroTec.Conductor.Errors;

namespace PriroTec.Conductor.Probes;

/// <summary>Raised when a campaign's GPU wait runs out of time; carries its coded reason.</summary>
public sealed class CampaignGpuWaitTimeoutException : Exception
{
    public CampaignGpuWaitTimeoutException(CodedText coded) : base(coded.Text) => Coded = coded;

    public CodedText? Coded { get; }
}
