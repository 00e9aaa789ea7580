using System.Text.Json;

namespace PriroTec.Conductor.Hosting;
