using System.Text.Json;
using Ledger.Cli.Services;
using PriroTec.Conductor.Dispatch.Pat;
using PriroTec.Conductor.Dispatch.Turns;
using PriroTec.Conductor.Persistence;

namespace PriroTec.Conductor.Sandbox;
