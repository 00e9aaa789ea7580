using PriroTec.Conductor.Dispatch.Process;
using PriroTec.Conductor.Persistence;
using PriroTec.Conductor.Settings;

namespace PriroTec.Conductor.Issues;
