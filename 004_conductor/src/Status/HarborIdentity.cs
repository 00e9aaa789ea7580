/*
 * Reads the local registry configuration JSON for the single Harbor host, runs a live manifest
 * read against it and judges the result, then turns each outcome into a coded probe result.
 * HarborCredentialRecord.Read reports whether the host has entries, whether it holds inline
 * secrets and which helper stores them. StoredValues gathers the secret strings from the same
 * auths section so Evaluate can redact them from process output. Host matching throughout compares
 * StatusProbes.RegistryHost with the literal host.
 */
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using PriroTec.AgentCli;
using PriroTec.Conductor.Diagnostics;
using PriroTec.Conductor.Dispatch.Process;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Messages;

namespace PriroTec.Conductor.Status;

/// <summary>
/// Registry kimliğinin config.json'dan okunan parmak izi: kayıt var mı, kimlik satır içinde mi
/// ve hangi kimlik yardımcısı kullanılıyor.
/// </summary>
internal sealed record HarborCredentialRecord(bool Registered, bool Inline, string? Helper)
{
    /// <summary>
    /// Allows only letters, digits, dot, underscore and hyphen across the whole string, so a helper
    /// value containing a slash or a space yields no command name.
    /// </summary>
    private static readonly Regex HelperRx = new("\\A[A-Za-z0-9._\\-]+\\z", RegexOptions.CultureInvariant);

    /// <summary>Saklanan <c>docker-credential-&lt;ad&gt;</c> yürütülebilirinin adı.</summary>
    public string? HelperCommand
    {
        // Example: Helper "pass" gives "docker-credential-pass", while "../x" or null gives null.
        get => Helper is not null && HelperRx.IsMatch(Helper) ? "docker-credential-" + Helper : null;
    }

    /// <summary>config.json biçimindeki kimlik kaydı.</summary>
    public static HarborCredentialRecord Read(string configJson)
    {
        // Invalid JSON is not caught here, so a JsonException reaches the caller; a root that is
        // not an object counts as nothing registered.
        using var parsed = JsonDocument.Parse(configJson);
        var root = parsed.RootElement;
        if (root.ValueKind != JsonValueKind.Object)
        {
            return new HarborCredentialRecord(false, false, null);
        }

        var auths = Entries(root, "auths");
        var helpers = Entries(root, "credHelpers");
        // A per-host credHelpers entry wins; the top-level credsStore is used only when no Harbor
        // helper entry has a non-empty string value.
        var credentialStore = helpers
            .Select(entry => Text(entry.Value))
            .FirstOrDefault(value => value is not null)
            ?? (root.TryGetProperty("credsStore", out var store) ? Text(store) : null);
        // Inline means some Harbor auths entry holds at least one credential field with a
        // non-empty string value.
        var inline = auths.Any(entry => entry.Value.ValueKind == JsonValueKind.Object &&
            entry.Value.EnumerateObject().Any(field =>
                HarborIdentity.IsCredentialField(field.Name) && Text(field.Value) is not null));
        // Registered comes only from Harbor entries in auths or credHelpers, so a credsStore alone
        // leaves it false.
        return new HarborCredentialRecord(auths.Count > 0 || helpers.Count > 0, inline, credentialStore);
    }

    /// <summary>Aktif kimlikler listesinde registry var mı; bilinmiyorsa <c>null</c>.</summary>
    public static bool? Listed(string listJson)
    {
        // There are three outcomes: true or false for an object root or a JSON null, and null
        // (unknown) for any other root kind or for unparsable text.
        try
        {
            using var parsed = JsonDocument.Parse(listJson);
            return parsed.RootElement.ValueKind switch
            {
                JsonValueKind.Object => parsed.RootElement.EnumerateObject()
                    .Any(prop => StatusProbes.RegistryHost(prop.Name) == "registry.harbor.example"),
                JsonValueKind.Null => false,
                _ => null,
            };
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Keeps only the section's properties whose key resolves to the Harbor host; a missing or
    /// non-object section gives an empty list.
    /// </summary>
    private static List<JsonProperty> Entries(JsonElement root, string section)
    {
        return root.TryGetProperty(section, out var element) && element.ValueKind == JsonValueKind.Object
            ? element.EnumerateObject().Where(prop => StatusProbes.RegistryHost(prop.Name) == "registry.harbor.example").ToList()
            : [];
    }

    private static string? Text(JsonElement value)
    {
        return value.ValueKind == JsonValueKind.String && value.GetString() is { Length: > 0 } s ? s : null;
    }
}

/// <summary>Gerçek registry ağı denemesinin iddiası.</summary>
internal static class HarborIdentity
{
    public static string Image(string configured)
    {
        // The prefix check is ordinal: "registry.harbor.example/team/app:1" is kept as it is,
        // while "docker.io/app" or an empty value falls back to the fixed production runtime
        // image.
        return configured.StartsWith("registry.harbor.example/", StringComparison.Ordinal)
            ? configured
            : "registry.harbor.example/agents-prod/agent-runtime:latest";
    }

    /// <summary>Çalışma dizininden bağımsız: manifes okumanın kimlikten başka girdisi yok.</summary>
    public static string[] Command(string image)
    {
        return ["buildx", "imagetools", "inspect", "--raw", image];
    }

    public static ProbeResult Evaluate(
        LaunchTarget shell, string image, string registered, ProcessResult result, IEnumerable<string> stored)
    {
        if (result.Success)
        {
            return ProbeResult.Healthy(registered + "; registry kimligi kabul etti (" + image + " manifesti okundu).");
        }

        var name = SystemStatusService.ShellName(shell);
        // Only the displayed output is redacted and flattened; the regex checks below run on the
        // raw text.
        var output = HarborLoginService.OneLine(SecretRedaction.ApplyValues(HarborLoginService.Text(result), stored));
        // Rejected needs all three conditions: the shell bridge did not fail, the text reads as an
        // auth refusal, and no credential-store error is mentioned. Example: "unauthorized:
        // authentication required" gives Rejected, but the same text alongside "error getting
        // credentials" gives Exited, because the helper failed before the registry judged
        // anything.
        return HarborLoginService.BridgeFailed(shell, result) || !RejectedRx.IsMatch(HarborLoginService.Text(result)) || StoreFailedRx.IsMatch(HarborLoginService.Text(result))
            ? HarborIdentityCodes.Exited(name, image, result.ExitCode, output)
            : HarborIdentityCodes.Rejected(name, image, result.ExitCode, output);
    }

    /// <summary>
    /// The lookbehind keeps "proxy authentication required" from counting as a registry refusal.
    /// </summary>
    private static readonly Regex RejectedRx = new(
        "\\bunauthorized\\b|authorization failed|(?<!proxy )authentication required|incorrect username or password|no basic auth credentials",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private static readonly Regex StoreFailedRx = new(
        "error getting credentials|docker-credential-", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Unparsable JSON, a root that is not an object, or a missing auths object all return an empty
    /// list instead of throwing.
    /// </summary>
    public static IReadOnlyList<string> StoredValues(string configJson)
    {
        JsonDocument parsed;
        try
        {
            parsed = JsonDocument.Parse(configJson);
        }
        catch (JsonException)
        {
            return [];
        }

        using var document = parsed;
        if (document.RootElement.ValueKind != JsonValueKind.Object ||
            !document.RootElement.TryGetProperty("auths", out var registries) ||
            registries.ValueKind != JsonValueKind.Object)
        {
            return [];
        }

        var values = new List<string>();
        foreach (var prop in registries.EnumerateObject())
        {
            if (StatusProbes.RegistryHost(prop.Name) != "registry.harbor.example")
            {
                continue;
            }

            if (prop.Value.ValueKind != JsonValueKind.Object)
            {
                continue;
            }

            foreach (var field in prop.Value.EnumerateObject())
            {
                if (!IsCredentialField(field.Name) || field.Value.ValueKind != JsonValueKind.String)
                {
                    continue;
                }

                var value = field.Value.GetString();
                if (value is not { Length: > 0 })
                {
                    continue;
                }

                values.Add(value);
                // Only the auth field carries an encoded pair, so any other field is added once
                // and then skipped here.
                if (field.Name != "auth")
                {
                    continue;
                }

                // base64 içeriği "user:parola" biçimindedir; yalnız parola bölümü
                // ayrıca eklenir, kullanıcı adı eklenmez.
                var password = Password(value);
                if (password is { Length: > 0 })
                {
                    values.Add(password);
                }
            }
        }

        return values;
    }

    internal static bool IsCredentialField(string name)
    {
        return name is "auth" or "password" or "identitytoken" or "registrytoken";
    }

    private static string? Password(string auth)
    {
        // Decoded base64 is never longer than its text, so this buffer is always large enough;
        // invalid base64 makes TryFromBase64String return false, and the method then returns null.
        var buffer = new byte[auth.Length];
        return Convert.TryFromBase64String(auth, buffer, out var written)
            ? Encoding.UTF8.GetString(buffer, 0, written) is var decoded && decoded.IndexOf(':') is var cut && cut >= 0
                ? decoded[(cut + 1)..]
                : null
            : null;
    }
}

/// <summary>
/// Rejected and Absent mark the probe Broken; LoginFailed and the start, exit and timeout cases
/// mark it Unmeasured.
/// </summary>
public static class HarborIdentityCodes
{
    public const string RejectedCode = "sandbox.harbor.identity.rejected";
    public const string AbsentCode = "sandbox.harbor.identity.absent";
    public const string UnmeasuredCode = "sandbox.harbor.identity.unmeasured";
    public const string LoginFailedCode = "sandbox.harbor.identity.login.failed";

    internal static ProbeResult Rejected(string shell, string image, int exitCode, string output)
    {
        return Coded(ProbeResult.Broken, CodedText.Of(RejectedCode,
            ConductorMessages.Text(RejectedCode, ("shell", shell), ("registry", "registry.harbor.example"), ("image", image), ("exitCode", exitCode), ("output", output)),
            ("shell", shell),
            ("registry", "registry.harbor.example"),
            ("image", image),
            ("exitCode", exitCode),
            ("output", output)));
    }

    internal static ProbeResult Absent(string shell)
    {
        return Coded(ProbeResult.Broken, CodedText.Of(AbsentCode,
            ConductorMessages.Text(AbsentCode, ("shell", shell), ("registry", "registry.harbor.example")),
            ("shell", shell),
            ("registry", "registry.harbor.example")));
    }

    internal static ProbeResult LoginFailed(string shell)
    {
        return Coded(ProbeResult.Unmeasured, CodedText.Of(LoginFailedCode,
            ConductorMessages.Text(LoginFailedCode, ("shell", shell), ("registry", "registry.harbor.example")),
            ("shell", shell),
            ("registry", "registry.harbor.example")));
    }

    internal static ProbeResult StartFailed(string shell, string image, string error)
    {
        // Message keys add a "#reason" suffix to the shared unmeasured code, while the coded
        // result keeps the bare code and records the reason as a field.
        return Unmeasured("start", shell, image, ConductorMessages.Text(UnmeasuredCode + "#start",
            ("shell", shell), ("error", error)), error: error);
    }

    internal static ProbeResult Exited(string shell, string image, int exitCode, string output)
    {
        return Unmeasured("exit", shell, image, ConductorMessages.Text(UnmeasuredCode + "#exit",
            ("shell", shell), ("image", image), ("exitCode", exitCode), ("output", output)),
            exitCode: exitCode, output: output);
    }

    internal static ProbeResult TimedOut(string shell, string image, int seconds)
    {
        return Unmeasured("timeout", shell, image, ConductorMessages.Text(UnmeasuredCode + "#timeout",
            ("shell", shell), ("image", image), ("seconds", seconds)), seconds: seconds);
    }

    /// <summary>Ölçülemeyen kimlik denemesinin ortak sonucu.</summary>
    private static ProbeResult Unmeasured(
        string reason, string shell, string image, string text, int? seconds = null, int? exitCode = null,
        string? output = null, string? error = null)
    {
        // Fields that a case does not use stay null; for example, a timeout sets seconds but
        // leaves exitCode, output and error null.
        return Coded(ProbeResult.Unmeasured, CodedText.Of(UnmeasuredCode, text,
            ("reason", reason),
            ("shell", shell),
            ("registry", "registry.harbor.example"),
            ("image", image),
            ("seconds", seconds),
            ("exitCode", exitCode),
            ("output", output),
            ("error", error)));
    }

    private static ProbeResult Coded(Func<string, ProbeResult> state, CodedText text)
    {
        // Builds the state from the text, then copies it with the structured code attached.
        return state(text.Text) with {Coded = text.Coded};
    }
}
