using System.Text.Json;
using PriroTec.AgentCli;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Persistence;

namespace PriroTec.Conductor.Dispatch.Profiles;
