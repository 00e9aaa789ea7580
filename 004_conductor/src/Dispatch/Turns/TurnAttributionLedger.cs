using System.Text.Json;
using Ledger.Cli.Services;

namespace PriroTec.Conductor.Dispatch.Turns;
