using System.Text.Json;
using PriroTec.LmStudio;
using PriroTec.Conductor.Dispatch.Local;
using PriroTec.Conductor.Readiness;
using PriroTec.Conductor.Settings;
using PriroTec.ProbeSuite.Orchestration.Screens;

namespace PriroTec.Conductor.Probes;
