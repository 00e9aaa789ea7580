using System.Text.Json;
using PriroTec.LmStudio;

namespace PriroTec.Conductor.Dispatch.Local;
