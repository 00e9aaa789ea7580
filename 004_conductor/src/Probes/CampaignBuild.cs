using PriroTec.ProbeSuite.Orchestration;

namespace PriroTec.Conductor.Probes;
