using PriroTec.Conductor.Settings;
using Microsoft.Extensions.Options;

namespace PriroTec.Conductor.Hosting;
