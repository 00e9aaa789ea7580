namespace PriroTec.Conductor.Auth;

/// <summary>Cagiran PAT'ini dogrulayip kimligini cozer.</summary>
public interface ICallerPatValidator
{
    Task<CallerIdentity> ValidateAsync(string? token, CancellationToken cancellationToken);
}
