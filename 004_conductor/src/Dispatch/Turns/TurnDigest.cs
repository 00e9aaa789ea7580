using System.Threading.Channels;
using PriroTec.LmStudio;

namespace PriroTec.Conductor.Dispatch.Turns;
