namespace PriroTec.Conductor.Dispatch.Profiles;
