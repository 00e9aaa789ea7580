using PriroTec.Conductor.Configuration;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Messages;
using PriroTec.Conductor.Settings.Provisioning;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace PriroTec.Conductor.Settings.Secrets;

/// <summary>Settings-tarafi secret anahtari. <see cref="Key"/> secret deposundaki anahtar adidir;
/// <see cref="ConfigKey"/> yapilandirmadaki karsiligidir.</summary>
public sealed record SecretKey(string Key, string ConfigKey, string Label, string Home)
{
    /// <summary><see cref="ConfigKey"/>; ayiraci <c>:</c> -> <c>__</c>.</summary>
    public string EnvName => ConfigKey.Replace(":", "__", StringComparison.Ordinal);
}

public static class SecretKeys
{
    /// <summary>Claude saglayicisinin mesaj katalogundaki gorunen adi.</summary>
    private static readonly string ClaudeHome = ConductorMessages.Text("place.providers.claude");

    /// <summary>Gateway servis PAT'i.</summary>
    public static readonly SecretKey GatewayPat = new(
        Key: "gateway.pat",
        ConfigKey: "Conductor:Gateway:Pat",
        Label: "Gateway servis PAT'i",
        Home: ConductorMessages.Text("settings.secret.gateway.pat#home"));

    /// <summary>Model kesfi icin Anthropic API anahtari.</summary>
    public static readonly SecretKey AnthropicApiKey = new(
        Key: "discovery.anthropic.api.key",
        ConfigKey: "Conductor:Discovery:AnthropicApiKey",
        Label: "Anthropic API key (model kesfi)",
        Home: ClaudeHome);

    public static readonly IReadOnlyList<SecretKey> All = [GatewayPat, AnthropicApiKey];

    /// <summary>Saglayici API anahtarlarindan olusan kume.</summary>
    public static readonly IReadOnlyList<SecretKey> ApiKeys = [AnthropicApiKey];

    /// <summary>Taninan bir anahtarin <see cref="SecretKey"/> halini dondurur, bilinmeyenler icin yapisal bir
    /// istisna firlatir (<c>secret.key.unknown</c>).</summary>
    public static SecretKey Require(string key) =>
        All.FirstOrDefault(k => string.Equals(k.Key, key, StringComparison.OrdinalIgnoreCase))
        ?? throw ConductorException.Rejected(
            "secret.key.unknown",
            $"'{key}' bilinen bir secret degil. Gecerli anahtarlar: {string.Join(", ", All.Select(k => k.Key))}.");
}
