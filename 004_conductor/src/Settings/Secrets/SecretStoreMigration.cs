/*
 * Moves plaintext secrets into the secret store. Two steps run, parent PATs first and then .env
 * values. Each step writes to the store, reads the store back to check the write, and only then
 * removes the source. Failed and completed outcomes are recorded in the migration ledger. A
 * missing source, or an .env with no known keys, returns Skipped without a ledger entry. A store
 * that already holds parents returns Kept without a ledger entry.
 */
using System.Text.Json;
using PriroTec.Conductor.Dispatch.Pat;
using PriroTec.Conductor.Errors;

namespace PriroTec.Conductor.Settings.Secrets;

/// <summary>Eski duz metin secret'leri (pat-parents.json, .env) secret deposuna tasir; tasinan kaynak
/// silinir. Her adim kayda yazilir; yapacak is yoksa atlanir.</summary>
public static class SecretStoreMigration
{
    public const string PatParentsStep = "pat-parents-secrets";
    public const string EnvStep = "env-secrets";

    /// <summary>
    /// The collection expression runs both steps in order, and the .env step runs even when the
    /// parents step failed.
    /// </summary>
    public static IReadOnlyList<SecretMigrationResult> Run(
        ISecretStore store, IStoreMigrationLedger ledger, string patParentsPath, string envPath)
        => [PatParents(store, ledger, patParentsPath), EnvFile(store, ledger, envPath)];

    private static SecretMigrationResult PatParents(ISecretStore store, IStoreMigrationLedger ledger, string path)
    {
        if (!File.Exists(path))
            return new(PatParentsStep, SecretMigrationResult.Skipped, null, [], []);
        var reading = store.Read();
        if (reading.State == SecretStoreState.Unreadable)
            return Set(ledger, PatParentsStep, "failed", CodedText.Of(StoreMigrationDetailCodes.PatParentsStoreUnreadable,
                $"secret deposu okunamadi ({reading.Reason}); {path} yerinde birakildi", ("reason", reading.Reason), ("path", path)));
        // An existing parent map in the store wins. The file is neither read nor deleted, and the
        // caller is left to remove it.
        if (reading.Document.PatParents is not null)
            return new(PatParentsStep, SecretMigrationResult.Kept, $"secret deposunda parent haritasi zaten var; {path} okunmadi, silin", [], []);

        SecretPatParents? parents;
        try { parents = new PatParentsFile(path).ReadRecord(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or ConductorException)
        {
            return Set(ledger, PatParentsStep, "failed", CodedText.Of(StoreMigrationDetailCodes.PatParentsFileUnreadable,
                $"{path} okunamadi: {ex.Message}", ("path", path), ("error", ex.Message)));
        }

        // A file that yields no record is migrated as an empty map and then deleted.
        parents ??= SecretPatParents.Empty;
        store.Update(d => d with { PatParents = parents });
        var back = store.Load().PatParents;
        // The readback compares only the project count and each project's role count, not the
        // values themselves.
        if (back is null || back.Projects.Count != parents.Projects.Count
            || parents.Projects.Any(p => !back.Projects.TryGetValue(p.Key, out var roles) || roles.Count != p.Value.Count))
            return Set(ledger, PatParentsStep, "failed", CodedText.Of(StoreMigrationDetailCodes.PatParentsReadbackMismatch,
                $"parent haritasi depoya yazildi ama geri okumada tutmuyor; {path} yerinde birakildi", ("path", path)));

        // The file is deleted only after the readback matched, so any earlier failure leaves it in
        // place.
        File.Delete(path);
        return Set(ledger, PatParentsStep, "migrated", CodedText.Of(StoreMigrationDetailCodes.PatParentsMigrated,
            $"{parents.Projects.Count} projenin parent PAT'leri depoya tasindi; {path} silindi",
            ("count", parents.Projects.Count), ("path", path)));
    }

    private static SecretMigrationResult EnvFile(ISecretStore store, IStoreMigrationLedger ledger, string path)
    {
        if (!File.Exists(path))
            return new(EnvStep, SecretMigrationResult.Skipped, null, [], []);
        var text = File.ReadAllText(path);
        var found = Values(text);
        // Only known keys with a non-blank value in .env count; an .env holding only unknown or
        // blank keys is Skipped.
        var keys = SecretKeys.All.Where(k => !string.IsNullOrWhiteSpace(found.GetValueOrDefault(k.EnvName))).ToList();
        if (keys.Count == 0)
            return new(EnvStep, SecretMigrationResult.Skipped, null, [], []);
        var reading = store.Read();
        if (reading.State == SecretStoreState.Unreadable)
            return Set(ledger, EnvStep, "failed", CodedText.Of(StoreMigrationDetailCodes.EnvStoreUnreadable,
                $"secret deposu okunamadi ({reading.Reason}); .env anahtarlari yerinde birakildi", ("reason", reading.Reason)));

        // Depoda deger varsa o gecerlidir; yalniz bos olanlar tasinir.
        var moved = keys.Where(k => reading.Document.Find(k.Key) is null).ToList();
        // Values are trimmed before being written, and keys already present in the store are left
        // out, so the stored value is not overwritten.
        store.Update(d => moved.Aggregate(d, (doc, k) => doc.WithValue(k.Key, found[k.EnvName].Trim())));
        var document = store.Load();
        // The first moved key missing on readback fails the step; the .env file is left untouched.
        if (moved.FirstOrDefault(k => document.Find(k.Key) is null) is { } missing)
            return Set(ledger, EnvStep, "failed", CodedText.Of(StoreMigrationDetailCodes.EnvReadbackMissing,
                $"{missing.Key} depoya yazildi ama geri okunamadi; .env yerinde birakildi", ("key", missing.Key)));

        var names = keys.Select(k => k.EnvName).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Every known key found in .env is dropped from the text, including keys that were not
        // moved because the store already had them.
        var rewritten = string.Join('\n', text.Split('\n').Where(line => !names.Contains(KeyOf(line))));
        // The rewritten text is parsed again. Any known key that still parses was not removed by
        // the line filter, and the step reports it as Kept with those names.
        var left = Values(rewritten);
        var removed = keys.Where(k => !left.ContainsKey(k.EnvName)).ToList();
        // The file is written before that check, so lines already dropped stay dropped even when
        // the step ends as Kept.
        File.WriteAllText(path, rewritten);
        if (removed.Count < keys.Count)
        {
            var kept = keys.Except(removed).Select(k => k.EnvName).ToArray();
            var detail = CodedText.Of(StoreMigrationDetailCodes.EnvRewriteUnparsed,
                $".env satirlari ayristirilamadi, elle silin: {string.Join(", ", kept)}", ("keys", kept));
            ledger.Set(EnvStep, SecretMigrationResult.Kept, detail);
            return new(EnvStep, SecretMigrationResult.Kept, detail.Text, moved, removed);
        }

        var done = CodedText.Of(StoreMigrationDetailCodes.EnvMigrated,
            $"{removed.Count} anahtar .env'den depoya alindi: {string.Join(", ", removed.Select(k => k.Key))}",
            ("count", removed.Count), ("keys", removed.Select(k => k.Key).ToArray()));
        ledger.Set(EnvStep, "migrated", done);
        return new(EnvStep, "migrated", done.Text, moved, removed);
    }

    /// <summary>
    /// DotNetEnv parses the text without setting process environment variables. Keys are
    /// case-insensitive, and a later duplicate overwrites an earlier one.
    /// </summary>
    private static Dictionary<string, string> Values(string text)
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (key, value) in DotNetEnv.Env.LoadContents(text, DotNetEnv.Env.NoEnvVars()))
            values[key] = value;
        return values;
    }

    /// <summary>
    /// Returns the name left of '=' after trimming and removing a leading "export ". For example,
    /// "export  FOO = x" yields "FOO". A line with no '=' or starting with '=' yields "".
    /// </summary>
    private static string KeyOf(string line)
    {
        var text = line.Trim();
        if (text.StartsWith("export ", StringComparison.Ordinal))
            text = text["export ".Length..].TrimStart();
        var eq = text.IndexOf('=');
        return eq > 0 ? text[..eq].Trim() : "";
    }

    /// <summary>
    /// Writes the step's ledger entry and returns a result with empty moved and removed lists.
    /// </summary>
    private static SecretMigrationResult Set(IStoreMigrationLedger ledger, string step, string status, CodedText detail)
    {
        ledger.Set(step, status, detail);
        return new(step, status, detail.Text, [], []);
    }
}
