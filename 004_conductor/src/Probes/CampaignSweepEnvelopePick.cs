using PriroTec.ProbeSuite;
using PriroTec.ProbeSuite.Orchestration;
using PriroTec.ProbeSuite.Rating;
using PriroTec.ProbeSuite.Recipes;
using PriroTec.Conductor.Persistence;

namespace PriroTec.Conductor.Probes;
