using System.Text.Json;
using PriroTec.LmStudio;
using Ledger.Cli;

namespace PriroTec.Conductor.Dispatch.Local;
