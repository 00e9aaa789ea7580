/*
 * Seeds one SQLite database with two discovered models, two profiles ("deep" and "fast", with
 * "fast" as the default), a policy rule for intent verify and a phase override for project prj,
 * task 7. The resolver then previews resolution for several turn contexts. The resolver is built
 * over the same stores the service wrote, so every preview sees exactly this seed. Results are
 * checked by profile, model and the prefix of the source label.
 */
using PriroTec.Conductor.Dispatch;
using PriroTec.Conductor.Dispatch.Discovery;
using PriroTec.Conductor.Dispatch.Profiles;
using PriroTec.Conductor.Dispatch.Turns;
using PriroTec.Conductor.Persistence;

namespace PriroTec.Conductor.Tests.Profiles;

// profil cozumu: faz override > politika kurali > varsayilan; profil yazimi kapali modeli acar
public sealed class ProfileResolutionTests : TempDirTest
{
    readonly SqliteConnectionFactory db;
    readonly SqliteExecutionProfileStore store;
    readonly SqliteModelConfigStore models;
    readonly ExecutionProfileResolver resolver;

    public ProfileResolutionTests()
    {
        db = Database(dir);
        (store, models) = (new SqliteExecutionProfileStore(db), new SqliteModelConfigStore(db));
        // The models must exist in the model config before the profiles below reference them, and
        // they arrive as discovered entries.
        models.MergeDiscovered("claude-code", DiscoveryOutcome.Measured(
            [new("opus", "Opus", "discovered", [], []), new("sonnet", "Sonnet", "discovered", [], [])]));
        var lanes = new SqliteLaneSeatStore(db);
        var service = new ExecutionProfileService(store, models, lanes);
        service.UpsertProfile("deep", new ModelSpecBody("claude-code", "opus", "high"));
        service.UpsertProfile("fast", new ModelSpecBody("claude-code", "sonnet"));
        service.SetDefault("fast");
        // The first argument is null and only the intent axis is set, so this rule has specificity
        // 1.
        service.SaveRule(null, 1, "verify", null, null, null, "deep");
        // The override is keyed by project prj, task 7 and phase 1. The preview passes phase 1
        // only when a task is given, so only the task-7 row can reach it.
        service.SetOverride("prj", 7, 1, "deep");
        resolver = new ExecutionProfileResolver(store, models, lanes);
    }

    /// <summary>
    /// Row one: verify meets the policy rule. Row two: do has no rule and falls back to the
    /// default, fast with sonnet. Row three: task 7 picks deep through the override, even though do
    /// has no rule.
    /// </summary>
    [Theory]
    [InlineData("verify", null, "deep", "opus", "policy:")]
    [InlineData("do", null, "fast", "sonnet", "global-default")]
    [InlineData("do", 7, "deep", "opus", "phase-override")]
    public async Task LadderPicksTheFirstBoundStep(string intent, int? task, string profile, string model, string source)
    {
        var p = await resolver.PreviewAsync(new TurnProfileContext("prj", task, task is null ? null : 1, intent, null, null, null, null));
        Assert.Null(p.FailureCode);
        Assert.Equal((profile, model), (p.ExecutionProfile, p.Model));
        Assert.StartsWith(source, p.Source);
    }

    [Fact]
    public void ProfileWriteEnablesItsCuratedModels() =>
        Assert.All(models.Get("claude-code").Models, m => Assert.True(m.Enabled));

    [Fact]
    public async Task TiedRulesAreAmbiguous()
    {
        // The only rule is cloned with Id 0 and saved, giving a second rule with identical axes
        // but another profile. With equal specificity neither wins, and the preview returns a
        // failure code with parameters instead of throwing.
        var rule = store.Snapshot().Rules.Single();
        store.SaveRule(rule with { Id = 0, Profile = "fast" });
        var p = await resolver.PreviewAsync(new TurnProfileContext("prj", null, null, "verify", null, null, null, null));
        Assert.Equal("profile.rule.ambiguous", p.FailureCode);
        Assert.NotNull(p.FailureParams);
    }
}
