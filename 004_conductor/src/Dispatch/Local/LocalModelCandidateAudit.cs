namespace PriroTec.Conductor.Dispatch.Local;
