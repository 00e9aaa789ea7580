/*
 * Resolves a caller token to a CallerIdentity by hashing it with SHA-256 into a lowercase hex
 * cache key. A cached identity is returned when present; otherwise the identity client is asked,
 * and the outcome is cached with a longer lifetime for passes than for failures.
 */
using System.Security.Cryptography;
using System.Text;
using PriroTec.Conductor.AppPaths;
using PriroTec.Conductor.Configuration;
using PriroTec.Conductor.Diagnostics;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace PriroTec.Conductor.Auth;

/// <summary>Asks Gateway whether a Conductor caller PAT is active.</summary>
public sealed class GatewayCallerPatValidator(
    IIdentityClient identity,
    CallerPatCache cache,
    IOptions<ConductorOptions> options,
    ILogger<GatewayCallerPatValidator> logger) : ICallerPatValidator
{
    public async Task<CallerIdentity> ValidateAsync(string? token, CancellationToken cancellationToken)
    {
        // A null token gets an empty key, which skips both the cache lookup and the store, so it
        // always reaches the identity client.
        var key = token is null
            ? ""
            : Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token))).ToLowerInvariant();
        if (key.Length > 0 && cache.TryGet(key, out var cached))
            return cached;

        IdentityPatValidation validation;
        try { validation = await identity.ValidatePatAsync(token ?? "", cancellationToken); }
        catch (Exception ex) when (ExpectedFailures.IsExpected(ex, cancellationToken))
        {
            // Expected failures are not cached, so the next call retries; with Enforce off the
            // caller proceeds anonymously.
            return options.Value.Auth.Enforce
                ? CallerIdentity.Failed("auth.gateway.unavailable")
                : CallerIdentity.Anonymous;
        }

        var result = !validation.Valid
            ? CallerIdentity.Failed("auth.pat.invalid")
            : CallerIdentity.FromPat(validation.Scopes, validation.KeyId ?? "", validation.UserName ?? "");
        // Five minutes on a pass, thirty seconds on a miss.
        if (key.Length > 0)
            cache.Set(key, result, result.Failure is null ? TimeSpan.FromMinutes(5) : TimeSpan.FromSeconds(30));

        return result;
    }
}
