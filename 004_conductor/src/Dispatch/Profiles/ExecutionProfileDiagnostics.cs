using PriroTec.Conductor.Settings;

namespace PriroTec.Conductor.Dispatch.Profiles;
