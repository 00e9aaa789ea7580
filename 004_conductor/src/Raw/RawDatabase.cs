using Dapper;

namespace PriroTec.Conductor.Raw;
