namespace PriroTec.Conductor.Readiness;
