using PriroTec.AgentCli;

namespace PriroTec.Conductor.Dispatch.Turns;
