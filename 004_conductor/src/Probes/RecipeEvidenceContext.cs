using PriroTec.ProbeSuite.Target;
using PriroTec.Conductor.Dispatch.Turns;
using PriroTec.Conductor.Persistence;

namespace PriroTec.Conductor.Probes;
