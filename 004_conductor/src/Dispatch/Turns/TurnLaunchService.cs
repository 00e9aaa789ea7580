using System.Text.Json;
using PriroTec.AgentCli;
using PriroTec.Conductor.Dispatch.Turns;
using PriroTec.Conductor.Dispatch.Pat;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Persistence;
using PriroTec.Conductor.Settings;
using ConductorTransport = PriroTec.Conductor.Dispatch.Process.IProcessRunner;
using ConductorSystemProcess = PriroTec.Conductor.Dispatch.Process.ProcessRunner;

namespace PriroTec.Conductor.Dispatch.Turns;
