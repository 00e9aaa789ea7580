using System.Text.Json;
using PriroTec.Conductor.Settings;
using PriroTec.Conductor.Hosting;
using PriroTec.Conductor.Persistence;
using ConductorProcess = PriroTec.Conductor.Dispatch.Process.IProcessRunner;
using System.Threading.Channels;

namespace PriroTec.Conductor.Dispatch.Turns;
