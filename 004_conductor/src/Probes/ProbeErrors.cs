using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Messages;
using PriroTec.ProbeSuite.Orchestration;

namespace PriroTec.Conductor.Probes;

/// <summary>여라드 인수기의 모든 거절 — 드러난 지점마다 하나, 비밀을 담지 않는다.</summary>
public static class ProbeErrors
{
    /// <summary>evidence.ref의 필수 선언문 — 정형 JSON 한 벌(계획 §4.3). 어떤 거절 상세도 이것과 같은 문장을 조립하지 않는다.</summary>
    public static string EvidenceExpectation
        => ConductorMessages.Text("probe.evidence.ref#part.expectation");

    public static ProbeRejection ModelRequired() =>
        ProbeRejection.Invalid("probe.model.required", ConductorMessages.Text("probe.model.required"));

    public static ProbeRejection GpuBusy() =>
        ProbeRejection.Conflict("probe.gpu.busy", ConductorMessages.Text("probe.gpu.busy"));

    public static ProbeRejection FixtureMissing(string scenario) =>
        ProbeRejection.Conflict("probe.fixture.missing", ConductorMessages.Text("probe.fixture.missing", ("scenario", scenario)),
            new { scenario });

    public static ProbeRejection FixtureVersionMissing(string scenario, string version) =>
        ProbeRejection.Conflict("probe.fixture.version.missing",
            ConductorMessages.Text("probe.fixture.version.missing",
                ("scenario", scenario), ("version", version ?? ConductorMessages.Text("probe.fixture.version.missing#part.none"))),
            new { scenario, version });

    public static ProbeRejection FixtureOpenFailed(string version, string error) =>
        ProbeRejection.Unavailable("probe.fixture.open.failed",
            ConductorMessages.Text("probe.fixture.open.failed", ("version", version), ("error", error)),
            new { version, error });

    public static ProbeRejection AxisRetired(object axes, string what) =>
        ProbeRejection.Invalid("probe.axis.retired", ConductorMessages.Text("probe.axis.retired", ("what", what)), new { axes });

    public static ProbeRejection ArmUnknown(string arm, IEnumerable<string> supported) =>
        ProbeRejection.Invalid("probe.arm.unknown", ConductorMessages.Text("probe.arm.unknown", ("arm", arm)), new { supported, arm });

    public static ProbeRejection RunNotFound(string id) =>
        ProbeRejection.NotFound("probe.run.not.found", ConductorMessages.Text("probe.run.not.found", ("id", id)), new { id });

    public static ProbeRejection CampaignNotFound(string id) =>
        ProbeRejection.NotFound("probe.campaign.not.found", ConductorMessages.Text("probe.campaign.not.found", ("id", id)), new { id });

    public static ProbeRejection GateClosed(string campaignStatus, string detail) =>
        ProbeRejection.Conflict("probe.campaign.gate.closed",
            ConductorMessages.Text("probe.campaign.gate.closed", ("status", campaignStatus), ("detail", detail)),
            new { status = campaignStatus });

    public static ProbeRejection EvidenceRefRequired(string received, string detail) =>
        ProbeRejection.Invalid("probe.evidence.ref.required", detail, new { received });

    public static ProbeRejection TwoSetsRequired(string axis, int received) =>
        ProbeRejection.Invalid("probe.derive.sets.required", ConductorMessages.Text("probe.derive.sets.required"),
            new { axis, received });

    public static ProbeRejection ScenarioUnreadable(string detail) =>
        ProbeRejection.Unavailable("probe.scenario.unreadable", detail);

    public static ProbeRejection SweepNotFound(string id) =>
        ProbeRejection.NotFound("probe.sweep.not.found", ConductorMessages.Text("probe.sweep.not.found", ("id", id)), new { id });

    public static ProbeRejection KindInvalid(string received, IEnumerable<string> allowed) =>
        ProbeRejection.Invalid("probe.kind.invalid", ConductorMessages.Text("probe.kind.invalid", ("kind", received)),
            new { allowed, kind = received });
}

/// <summary>진행 이벤트 한 건 — 번호·설계안·본문·시각. <see cref="ProbeCampaigns"/>가 보유한다.</summary>
/// <param name="MessageCode">계획 §4.1 "진행 이벤트 = 고정 설계안 + 매개변수 사전": 러너가 재조립하는 메시지일 때의 설계안 코드. <paramref name="Message"/>는 그 코드를 현재 언어로
/// 푼 영속 평문 스냅샷으로 유지한다(§6.1 — 보이는 UI와 MCP·CLI = 같은 출력).</param>
/// <param name="MessageParams">그 설계안의 매개변수 사전. 어댑터가 내민 예외는 설계안으로 재조립하지 않는다 — 이 둘이 null인 채 평문만 있다.</param>
/// <param name="MessageParts">패스스루 설계안이 딥으로 동봉하는 파트 — null이면 설계안·평문 모두 단일 문장.</param>
public sealed record ProbeEvent(int Sequence, string Step, string Message, DateTimeOffset At,
    ProbeStepDetail? Detail = null, string? MessageCode = null,
    IReadOnlyDictionary<string, object?>? MessageParams = null, IReadOnlyList<CodedPart>? MessageParts = null);
