// usinglerin andigi, bu parcada hic tur tasimayan ad alanlari: bos bildirim, yalniz using cozulsun diye.
namespace PriroTec.LmStudio.Diagnostics { }
namespace PriroTec.LmStudio.Lifecycle { }
namespace PriroTec.ProbeSuite.Discipline { }
namespace PriroTec.ProbeSuite.Evidence { }
namespace PriroTec.ProbeSuite.Orchestration.Presentation { }
namespace PriroTec.ProbeSuite.Orchestration.Skills { }
namespace PriroTec.ProbeSuite.Telemetry { }
namespace PriroTec.Runbook.Contracts { }
namespace PriroTec.Runbook.Orchestration { }
