using System.Text.Json;
using Microsoft.Extensions.Options;
using PriroTec.Conductor.Dispatch.Process;
using PriroTec.Conductor.Dispatch.Turns;
using PriroTec.Conductor.Dispatch.Pat;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Hosting;
using PriroTec.Conductor.Settings;

namespace PriroTec.Conductor.Dispatch.Turns;
