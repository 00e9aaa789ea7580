using PriroTec.AgentCli;
using PriroTec.Conductor.Dispatch.Process;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Logging;
using PriroTec.Conductor.Dispatch.Profiles;
using PriroTec.Conductor.Dispatch.Pat;
using PriroTec.Conductor.Settings;
using PriroTec.Conductor.Dispatch.Local;
using PriroTec.Conductor.Hosting;
using PriroTec.Conductor.Readiness;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Logging;
using Ledger.Cli.Services;

namespace PriroTec.Conductor.Dispatch.Turns;
