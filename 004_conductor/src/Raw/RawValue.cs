namespace PriroTec.Conductor.Raw;
