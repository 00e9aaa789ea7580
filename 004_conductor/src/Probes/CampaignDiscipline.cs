using PriroTec.Conductor.Dispatch.Profiles;
using PriroTec.Conductor.Issues;
using PriroTec.Conductor.Persistence;
using PriroTec.Conductor.Readiness;

namespace PriroTec.Conductor.Probes;
