using Microsoft.Data.Sqlite;

namespace PriroTec.Conductor.Raw;
