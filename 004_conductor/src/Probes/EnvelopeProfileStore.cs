using Dapper;
using PriroTec.Conductor.Persistence;

namespace PriroTec.Conductor.Probes;
