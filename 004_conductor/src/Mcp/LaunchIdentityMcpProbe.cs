using ModelContextProtocol.Client;

namespace PriroTec.Conductor.Mcp;
