using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Mcp;
using PriroTec.Conductor.Persistence;

namespace PriroTec.Conductor.Dispatch.Turns;
