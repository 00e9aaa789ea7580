using System.Text.Json;
using System.Text.Json.Serialization;

namespace PriroTec.Conductor.Dispatch.Local;
