using System.Text.Json;
using System.Text.Json.Serialization;
using PriroTec.Conductor.Persistence;
using Ledger.Cli.Services;
using PriroTec.Conductor.Errors;

namespace PriroTec.Conductor.Dispatch.Turns;
