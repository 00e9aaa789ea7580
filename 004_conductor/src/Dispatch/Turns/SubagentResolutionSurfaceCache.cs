using System.Collections.Concurrent;
using PriroTec.AgentCli;

namespace PriroTec.Conductor.Dispatch.Turns;
