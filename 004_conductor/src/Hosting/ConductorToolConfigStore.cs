using System.Text.Json;
using PriroTec.Conductor.Dispatch.Process;
using PriroTec.Conductor.Settings;

namespace PriroTec.Conductor.Hosting;
