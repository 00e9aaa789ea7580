namespace PriroTec.Conductor.Dispatch.Turns;
