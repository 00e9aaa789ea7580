using System.Text.Json;
using Ledger.Cli;

namespace PriroTec.Conductor.Dispatch.Turns;
