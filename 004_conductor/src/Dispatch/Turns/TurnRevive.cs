using System.Text.Json;
using System.Text.Json.Serialization;
using PriroTec.AgentCli;
using PriroTec.Conductor.Persistence;
using PriroTec.Conductor.Settings;
using Ledger.Cli.Services;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Hosting;

namespace PriroTec.Conductor.Dispatch.Turns;
