using PriroTec.AgentCli;
using PriroTec.Conductor.Dispatch.Local;
using PriroTec.LmStudio;

namespace PriroTec.Conductor.Dispatch.Profiles;
