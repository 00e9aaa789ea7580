using System.IO.Compression;
using PriroTec.Conductor.Dispatch.Profiles;

namespace PriroTec.Conductor.Hosting;
