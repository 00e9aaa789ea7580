using PriroTec.Conductor.Messages;
using PriroTec.TextCatalog;

namespace PriroTec.Conductor.Tests.Messages;

// Gomulu katalog: yuklenir; servisin kullandigi her anahtar iki dilde, verilen argumanlarla yazilir.
public sealed class MessageCatalogTests
{
    // Katalog dosyasi henuz olmayan moduller; dosyasi gelince buradan silinir.
    private static readonly string[] Pending = ["turn"];

    // Tarayicinin argumanlarini goremedigi anahtarlar: sabitten/birlestirmeyle kurulanlar,
    // dizi ya da sabit adli argumanla cagrilanlar ve {@place...} referanslari. Bicim: "anahtar: arg arg".
    private static readonly string[] Rendered =
    [
        "build.oldcode.summary: base green red skipped uncompiled unmeasured",
        "build.oldcode.undetermined#name: line path",
        "build.oldcode.undetermined#no.test: path",
        "build.scope.shared.field.not.text: name shared where",
        "build.scope.shared.field.unknown: about label name shared where",
        "build.scope.shared.invalid: about label shared where",
        "build.scope.unowned.under.area: area field gate prefix root unowned",
        "build.scope.uses.default.duplicate: app area prior priorWhere scope where",
        "build.scope.uses.item.default.invalid: area defaultField field where",
        "build.scope.uses.item.default.missing: area field where",
        "build.scope.uses.target.not.shared: area field where",
        "build.scope.uses.target.own: area where",
        "build.scope.uses.target.unknown: area where",
        "dispatch.local.window.unusable: declared guard loaded reserve",
        "dispatch.local.window.unusable#measured: capability declared evidence loaded",
        "dispatch.pat.revoke.already: key",
        "dispatch.pat.revoke.done: key",
        "dispatch.pat.revoke.failed: error key",
        "dispatch.process.output.trimmed: count",
        "dispatch.process.start.failed: file",
        "lane.area.invalid: forms raw reason",
        "lane.delete.branch.kept: branch stderr",
        "lane.delete.tree.failed: exitCode path stderr",
        "lane.delete.tree.unmeasured: exitCode stderr where",
        "lane.kind.invalid: raw values",
        "lane.launch.no.setup: defaultHint evidence key seatHint",
        "lane.launch.target.unset: defaultHint origin seat seatHint subject",
        "lane.lock.not.found: id project",
        "lane.orphan.unmeasured: clone exitCode stderr",
        "lane.proposal.app.keys.unread: sources",
        "lane.proposal.name.collision#project.app: area project role",
        "lane.proposal.name.collision#review.suffix: area lane review role suffix",
        "lane.proposal.name.unmeasured: failure project",
        "lane.role.evidence#identity: count evidence lane state",
        "lane.role.evidence#mapped: count evidence lane project role",
        "lane.role.evidence#part.role.empty: lane project",
        "lane.role.evidence#part.seat.missing: lane project",
        "mcp.argument.unconvertible#array.element: token",
        "mcp.argument.unconvertible#number.text: target text",
        "mcp.argument.unconvertible#string.array: token",
        "mcp.argument.unconvertible#token: target token",
        "mcp.truncated#turn.message: count slots",
        "models.config.envelope.local.only: local model runner",
        "place.projects.code-areas",
        "probe.campaign.boundary.interrupted",
        "probe.campaign.gpu.wait.timeout: holder limit role",
        "probe.campaign.publish.unpublished.notice: sets",
        "probe.run.shutdown.cancelled",
        "probe.scenario.redacted: count",
        "probe.screen.unwired: kind",
        "profile.sync.step.failed: exit stderr step target",
        "profile.sync.version.below.minimum: evidence installed minimum reason update",
        "sandbox.disabled: key",
        "sandbox.harbor.daemon.unreachable: exitCode output shell",
        "sandbox.harbor.docker.missing: shell",
        "sandbox.harbor.identity.absent: registry shell",
        "sandbox.harbor.identity.login.failed: registry shell",
        "sandbox.harbor.identity.rejected: exitCode image output registry shell",
        "sandbox.harbor.identity.unmeasured#exit: exitCode image output shell",
        "sandbox.harbor.identity.unmeasured#start: error shell",
        "sandbox.harbor.identity.unmeasured#timeout: image seconds shell",
        "sandbox.harbor.login.credentials.rejected: exitCode output registry shell",
        "sandbox.harbor.login.failed: exitCode output registry shell",
        "sandbox.harbor.login.run.failed: error shell",
        "sandbox.harbor.login.secret.invalid#format",
        "sandbox.harbor.login.secret.invalid#required",
        "sandbox.harbor.login.shells.none",
        "sandbox.harbor.login.timeout: seconds shell",
        "sandbox.harbor.login.username.invalid#format",
        "sandbox.harbor.login.username.invalid#required",
        "sandbox.harbor.logout.failed: exitCode output registry shell",
        "sandbox.harbor.logout.shells.none",
        "sandbox.harbor.logout.unconfirmed#remains: output registry shell",
        "sandbox.harbor.logout.unconfirmed#unmeasured: output registry shell",
        "sandbox.harbor.shell.failed#exit: exitCode output shell",
        "sandbox.harbor.shell.failed#start: error shell",
        "sandbox.harbor.shell.failed#timeout: seconds shell",
        "sandbox.job.input.missing: path",
        "sandbox.job.input.path.invalid: name",
        "sandbox.job.input.too.large: bytes max",
        "sandbox.job.input.unreadable: error",
        "sandbox.job.key.revoked#admission.closed: keyId",
        "sandbox.job.key.revoked.conductor#not.started",
        "sandbox.job.key.revoked.conductor#running",
        "sandbox.job.key.unrecorded#pat.missing",
        "sandbox.job.quiesce#cancelled: jobId keyId seconds",
        "sandbox.job.quiesce#finished: jobId",
        "sandbox.job.quiesce#withdrawn: jobId keyId",
        "sandbox.job.runner.failed#part.result.mismatch",
        "sandbox.job.runner.failed#part.result.missing",
        "sandbox.job.runner.unavailable#run: error",
        "sandbox.job.runner.unavailable#start: error shell",
        "sandbox.job.script.failed#part.no.error",
        "sandbox.job.script.succeeded#audit.failed",
        "settings.secret.store.reason#crypto",
        "settings.secret.store.reason#json",
        "surface.valid#members: members none",
        "worktree.scopes.unreadable: failure file path",
        "worktree.sparse.disabled: reason",
        "worktree.sparse.failed#disable: exitCode path stderr",
        "worktree.sparse.failed#init: exitCode path stderr",
        "worktree.sparse.failed#set: exitCode path stderr",
        "worktree.sparse.stamp.missing: absence",
        "worktree.sync.skipped#ff: detail",
        "worktree.sync.skipped#head.unreadable: repo stderr",
    ];

    [Fact]
    public void Every_key_the_service_uses_renders_in_both_languages()
    {
        ConductorMessages.Load();
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "PriroTec.Conductor.sln"))) root = Path.GetDirectoryName(root)!;
        var rendered = Rendered.Select(r => r.Split(':')).ToDictionary(p => p[0], p => p.Length > 1 ? p[1].Split(' ', StringSplitOptions.RemoveEmptyEntries) : []);
        bool Mine(string key) => !Pending.Contains(key.Split('.', '#', '@')[0]);
        foreach (var language in ConductorMessages.Languages)
        {
            var catalog = ConductorMessages.For(language);
            var report = MessageKeyUsageScanner.Scan(catalog, [Path.Combine(root, "004_conductor")], rendered.Keys);
            string[] problems =
            [
                .. report.MissingFromCatalog.Where(u => Mine(u.Key)).Select(u => "missing " + u),
                .. report.ParameterMismatches.Where(m => Mine(m.Usage.Key)).Select(m => "arguments " + m),
                .. report.UnevaluatedParameters.Where(u => Mine(u.Usage.Key) && !rendered.ContainsKey(u.Usage.Key)).Select(u => "not listed " + u),
                .. report.UnusedInCatalog.Where(Mine).Select(k => "unused " + k),
                .. report.DeclaredNotInCatalog.Where(Mine).Select(k => "declared " + k),
            ];
            Assert.True(problems.Length == 0, language + ":\n" + string.Join("\n", problems));
            foreach (var (key, args) in rendered.Where(r => Mine(r.Key)))
                catalog.Text(key, args.ToDictionary(a => a, a => (object?)a));
        }
    }
}
