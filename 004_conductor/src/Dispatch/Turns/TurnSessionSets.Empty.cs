using System.Text.Json;
using PriroTec.Conductor.Persistence;

namespace PriroTec.Conductor.Dispatch.Turns;
