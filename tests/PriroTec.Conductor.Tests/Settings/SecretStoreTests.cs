/*
 * Checks FileSecretStore and SecretStoreMigration against files in the temp directory, using a
 * byte-XOR protector that can be switched to fail and a dictionary-backed migration ledger. The
 * store tests write through Update and read back through fresh instances, so every value must
 * survive the file. The migration tests feed legacy .env and pat-parents.json files and check both
 * the returned steps and what the ledger recorded. The last test reads the parents status view
 * straight from a legacy file.
 */
using System.Security.Cryptography;
using System.Text;
using PriroTec.Conductor.Dispatch.Pat;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Settings;
using PriroTec.Conductor.Settings.Secrets;

namespace PriroTec.Conductor.Tests.Settings;

// secrets.dat: koruyucu uzerinden tum belge yazilir/okunur; eski duz metin kaynaklari depoya tasinir
public sealed class SecretStoreTests : TempDirTest
{
    // Test koruyucusu: bayt XOR'u; Broken iken acamaz (DPAPI'nin baska kullanicidaki hali)
    sealed class XorProtector : ISecretProtector
    {
        public bool Broken { get; set; }
        /// <summary>
        /// XOR with one fixed byte undoes itself, so Unprotect applying Protect again restores the
        /// plaintext; with Broken set it throws CryptographicException instead.
        /// </summary>
        public byte[] Protect(byte[] plain) => plain.Select(b => (byte)(b ^ 0x5A)).ToArray();
        public byte[] Unprotect(byte[] data) => Broken ? throw new CryptographicException("bad key") : Protect(data);
    }

    sealed class MemoryLedger : IStoreMigrationLedger
    {
        public Dictionary<string, StoreMigrationState> States { get; } = [];
        public IReadOnlyList<StoreMigrationState> List() => [.. States.Values];
        public StoreMigrationState? Find(string step) => States.GetValueOrDefault(step);
        /// <summary>
        /// Each step keeps only its latest state, overwritten here, with the text and code taken
        /// from the CodedText.
        /// </summary>
        public void Set(string step, string status, CodedText detail, IReadOnlyList<CodedPart>? parts = null)
            => States[step] = new(step, status, detail.Text, DateTimeOffset.UtcNow) { DetailCode = detail.Code };
    }

    /// <summary>
    /// Each call builds a new store over the same file in dir, so one instance reads what another
    /// wrote; without an argument it gets a fresh, working protector.
    /// </summary>
    FileSecretStore Store(XorProtector? protector = null) => new(Path.Combine(dir, FileSecretStore.FileName), protector ?? new XorProtector());

    [Fact]
    public void Values_and_parents_round_trip_through_the_protector_only()
    {
        var store = Store();
        Assert.Equal(SecretStoreState.Missing, store.Read().State);

        store.Update(d => d.WithValue("gateway.pat", "ts_pat_v1_gw").WithParent("proj", "dev", "ts_pat_v1_parent"));

        // The lookup uses "GATEWAY.PAT" while the key was written as "gateway.pat", so Find is
        // expected to ignore case.
        var again = Store().Load();
        Assert.Equal("ts_pat_v1_gw", again.Find("GATEWAY.PAT"));
        Assert.Equal("ts_pat_v1_parent", again.PatParents!.Projects["proj"]["dev"]);
        Assert.DoesNotContain("ts_pat_v1_gw", Encoding.UTF8.GetString(File.ReadAllBytes(store.Path)));
    }

    [Fact]
    public void Unreadable_store_is_reported_refused_on_load_and_moved_aside_on_write()
    {
        var protector = new XorProtector();
        var store = Store(protector);
        store.Update(d => d.WithValue("a", "1"));
        protector.Broken = true;

        // With the protector broken the file cannot be opened, which the store reports as
        // Unreadable with the Crypto reason code rather than as Missing.
        var reading = store.Read();
        Assert.Equal(SecretStoreState.Unreadable, reading.State);
        Assert.Equal(SecretStoreReasonCodes.Crypto, reading.ReasonCode);
        Assert.Equal("secret.store.unreadable", Assert.Throws<ConductorException>(() => store.Load()).Code);

        // Update still succeeds by moving the unreadable file aside under a
        // secrets.dat.unreadable- name and writing a new document, so "a" is lost and only "b"
        // reads back once the protector works again.
        store.Update(d => d.WithValue("b", "2"));
        Assert.Single(Directory.GetFiles(dir, "secrets.dat.unreadable-*"));
        protector.Broken = false;
        Assert.Equal("2", store.Load().Find("b"));
        Assert.Null(store.Load().Find("a"));
    }

    [Fact]
    public void Env_secrets_move_into_the_store_and_leave_the_env_file()
    {
        var env = Path.Combine(dir, ".env");
        File.WriteAllText(env, $"OTHER=1\n{SecretKeys.GatewayPat.EnvName}=ts_pat_v1_env\n{SecretKeys.AnthropicApiKey.EnvName}=sk-env\n");
        var store = Store();
        store.Update(d => d.WithValue(SecretKeys.AnthropicApiKey.Key, "sk-store"));
        var ledger = new MemoryLedger();

        // No pat-parents.json exists, so the first step is skipped; the env step moves only the
        // gateway PAT, because the store already holds the Anthropic key, yet it strips both
        // secret lines from .env and leaves OTHER=1.
        var steps = SecretStoreMigration.Run(store, ledger, Path.Combine(dir, "pat-parents.json"), env);

        Assert.Equal(["skipped", "migrated"], steps.Select(s => s.Status));
        Assert.Equal([SecretKeys.GatewayPat], steps[1].Moved);
        Assert.Equal(2, steps[1].Removed.Count);
        Assert.Equal("ts_pat_v1_env", store.Load().Find(SecretKeys.GatewayPat.Key));
        Assert.Equal("sk-store", store.Load().Find(SecretKeys.AnthropicApiKey.Key)); // depodaki deger gecerli
        Assert.Equal("OTHER=1", File.ReadAllText(env).Trim());
        Assert.Equal("migrated", ledger.Find(SecretStoreMigration.EnvStep)!.Status);
    }

    /// <summary>
    /// The first case uses the projects shape plus an extra field and migrates, deleting the file;
    /// the second uses a roles shape, fails, keeps the file, and leaves the store without parents,
    /// so the lookup yields null.
    /// </summary>
    [Theory]
    [InlineData("""{"projects":{"proj":{"dev":"ts_pat_v1_p"}},"prepareLeaseLifetimeSeconds":600}""", "migrated", false)]
    [InlineData("""{"roles":{"dev":"ts_pat_v1_p"}}""", "failed", true)]
    public void Pat_parents_file_moves_into_the_store_or_stays_when_unreadable(string json, string status, bool fileKept)
    {
        var file = Path.Combine(dir, "pat-parents.json");
        File.WriteAllText(file, json);
        var store = Store();
        var ledger = new MemoryLedger();

        var step = SecretStoreMigration.Run(store, ledger, file, Path.Combine(dir, ".env"))[0];

        Assert.Equal(status, step.Status);
        Assert.Equal(status, ledger.Find(SecretStoreMigration.PatParentsStep)!.Status);
        Assert.Equal(fileKept, File.Exists(file));
        Assert.Equal(fileKept ? null : "ts_pat_v1_p", store.Load().PatParents?.Projects["proj"]["dev"]);
    }

    // Ebeveyn durumu: eski projeler listesi yalniz "developer" rolunde dolar, diger rollerde bos kalir.
    [Fact]
    public void Pat_parents_status_lists_legacy_projects_only_for_the_developer_role()
    {
        var file = Path.Combine(dir, "pat-parents.json");
        File.WriteAllText(file, """{"projects":{"acme":{"developer":"ts_pat_v1_d","reviewer":"ts_pat_v1_r"}}}""");

        // The file has entries for both roles under acme, so the difference between the two
        // assertions comes from the role and not from the data.
        var view = PatParentsStatus.Read(new PatParentsFile(file), [], [], [], null);

        Assert.Equal(["acme"], view.RoleParents.Single(r => r.Role == "developer").LegacyProjects);
        Assert.Empty(view.RoleParents.Single(r => r.Role == "reviewer").LegacyProjects);
    }
}
