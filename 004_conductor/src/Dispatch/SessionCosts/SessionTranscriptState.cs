namespace PriroTec.Conductor.Dispatch.SessionCosts;
