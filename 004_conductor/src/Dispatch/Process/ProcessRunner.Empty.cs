using System.Diagnostics;
using System.Security.Cryptography;

namespace PriroTec.Conductor.Dispatch.Process;
