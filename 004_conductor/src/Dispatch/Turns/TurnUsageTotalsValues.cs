using System.Text.Json;

namespace PriroTec.Conductor.Dispatch.Turns;
