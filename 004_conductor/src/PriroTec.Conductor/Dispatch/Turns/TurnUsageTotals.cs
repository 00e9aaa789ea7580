using System.Text.Json;
using PriroTec.Conductor.Raw;

namespace PriroTec.Conductor.Dispatch.Turns;
