using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Serialization;
using Ledger.Cli.Services;

namespace PriroTec.Conductor.Dispatch.Turns;
