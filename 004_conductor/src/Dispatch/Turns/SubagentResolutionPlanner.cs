using System.Collections.Concurrent;

namespace PriroTec.Conductor.Dispatch.Turns;
