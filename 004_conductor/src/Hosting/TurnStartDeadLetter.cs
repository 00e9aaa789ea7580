using System.Text.Json;
using PriroTec.Conductor.Dispatch.Turns;
using PriroTec.Conductor.Persistence;

namespace PriroTec.Conductor.Hosting;
