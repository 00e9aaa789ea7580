namespace PriroTec.Conductor.Hosting;
