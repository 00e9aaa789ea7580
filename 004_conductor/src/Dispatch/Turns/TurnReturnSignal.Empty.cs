using PriroTec.AgentCli;
using PriroTec.Conductor.Dispatch.Turns;
using PriroTec.Conductor.Hosting;
using PriroTec.Conductor.Persistence;

namespace PriroTec.Conductor.Dispatch.Turns;
