using PriroTec.LmStudio;
using PriroTec.AgentCli;
using PriroTec.Conductor.Dispatch.Pat;
using PriroTec.Conductor.Persistence;

namespace PriroTec.Conductor.Dispatch.Turns;
