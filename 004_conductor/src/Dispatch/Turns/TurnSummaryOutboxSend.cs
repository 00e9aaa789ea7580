using System.Text.Json;
using PriroTec.Conductor.Persistence;
using PriroTec.Conductor.Raw;

namespace PriroTec.Conductor.Dispatch.Turns;
