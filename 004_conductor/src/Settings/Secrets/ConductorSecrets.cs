/*
 * Resolves a secret by key, preferring a value held in the secret store and falling back to the
 * matching configuration option, and reports which source supplied it.
 */
using PriroTec.Conductor.Configuration;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace PriroTec.Conductor.Settings.Secrets;

/// <summary>Secret'in okuma noktasi: once secret deposu, orada yoksa <see cref="IOptions{ConductorOptions}"/>
/// uzerinden yapilandirma.</summary>
public sealed class ConductorSecrets
{
    private ISecretStore store;
    private IOptions<ConductorOptions> options;
    public ConductorSecrets(ISecretStore store, IOptions<ConductorOptions> options)
    {
        this.store = store;
        this.options = options;
    }

    /// <summary>Cozulmus deger; secret atanmamissa null.</summary>
    public string? Get(SecretKey key) => Resolve(key).Value;

    /// <summary>Cozulmus deger ve kaynagi.</summary>
    public (string? Value, SecretSource Source) Resolve(SecretKey key)
    {
        // Any value found in the store wins, even a blank one, while the config fallback below
        // only counts a non-whitespace value, so an empty config entry yields None.
        if (store.Load().Find(key.Key) is { } stored)
            return (stored, SecretSource.Store);
        if (ConfigValue(options.Value, key) is { } fromConfig && !string.IsNullOrWhiteSpace(fromConfig))
            return (fromConfig, SecretSource.Config);
        return (null, SecretSource.None);
    }

    /// <summary>
    /// Only GatewayPat and AnthropicApiKey map to option properties; every other key gives null
    /// here, so it can come only from the store.
    /// </summary>
    public static string? ConfigValue(ConductorOptions options, SecretKey key) => key.Key switch
    {
        _ when key == SecretKeys.GatewayPat => options.Gateway.Pat,
        _ when key == SecretKeys.AnthropicApiKey => options.Discovery.AnthropicApiKey,
        _ => null,
    };
}
