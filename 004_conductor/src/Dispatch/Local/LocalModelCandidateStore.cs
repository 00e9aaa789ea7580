using Dapper;
using PriroTec.LmStudio;
using PriroTec.Conductor.Persistence;

namespace PriroTec.Conductor.Dispatch.Local;
