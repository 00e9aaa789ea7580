using Dapper;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Persistence;

namespace PriroTec.Conductor.Dispatch.Turns;
