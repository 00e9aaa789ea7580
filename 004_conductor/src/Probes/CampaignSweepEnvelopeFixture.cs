using PriroTec.ProbeSuite;
using PriroTec.ProbeSuite.Orchestration;
using PriroTec.ProbeSuite.Scenarios;
using PriroTec.ProbeSuite.Screens;
using PriroTec.Conductor.Dispatch.Profiles;
using PriroTec.Conductor.Settings;

namespace PriroTec.Conductor.Probes;
