using PriroTec.Conductor.Settings;

namespace PriroTec.Conductor.Dispatch.Turns;
