/*
 * Reads a disk sampling summary for one model key.
 */
using PriroTec.ProbeSuite.Orchestration;
using PriroTec.ProbeSuite.Sampling;

namespace PriroTec.Conductor.Probes;

public interface IDiskSamplingReader
{
    DiskSamplingSummary Read(string modelKey);
}
