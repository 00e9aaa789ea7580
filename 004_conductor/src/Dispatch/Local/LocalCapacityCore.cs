using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Persistence;
using PriroTec.Conductor.Readiness;
using PriroTec.Conductor.Settings;

namespace PriroTec.Conductor.Dispatch.Local;
