using PriroTec.AgentCli;
using PriroTec.Conductor.Settings;

namespace PriroTec.Conductor.Dispatch.Turns;
