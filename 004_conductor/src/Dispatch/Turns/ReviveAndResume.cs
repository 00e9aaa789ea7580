using System.Text.Json;
using System.Text.Json.Serialization;
using PriroTec.AgentCli;
using PriroTec.Conductor.Settings;
using Ledger.Cli;
using Ledger.Cli.Services;

namespace PriroTec.Conductor.Dispatch.Turns;
