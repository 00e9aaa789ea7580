using PriroTec.ProbeSuite;
using PriroTec.ProbeSuite.Orchestration;
using PriroTec.ProbeSuite.Rating;
using PriroTec.ProbeSuite.Recipes;
using PriroTec.ProbeSuite.Screens;

namespace PriroTec.Conductor.Probes;
