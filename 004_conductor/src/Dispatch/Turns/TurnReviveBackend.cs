using System.Text.Json;
using PriroTec.AgentCli;
using PriroTec.Conductor.Dispatch.Profiles;
using PriroTec.Conductor.Settings;
using Ledger.Cli;

namespace PriroTec.Conductor.Dispatch.Turns;
