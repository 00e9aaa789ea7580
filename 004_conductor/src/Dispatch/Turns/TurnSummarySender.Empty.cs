using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Options;
using System.Collections.Concurrent;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Hosting;
using PriroTec.Conductor.Logging;
using PriroTec.Conductor.Settings;

namespace PriroTec.Conductor.Dispatch.Turns;
