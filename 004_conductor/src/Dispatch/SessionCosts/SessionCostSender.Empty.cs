using System.Net.Http.Json;
using System.Text.Json;
using PriroTec.Conductor.Dispatch.Turns;

namespace PriroTec.Conductor.Dispatch.SessionCosts;
