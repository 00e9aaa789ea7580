using PriroTec.Conductor.Diagnostics;
using Microsoft.Extensions.DependencyInjection;

namespace PriroTec.Conductor.Sandbox;

/// <summary>Checks a token against the gateway's Identity service: the only place that can say.</summary>
public sealed class GatewaySandboxTokenProbe : ISandboxTokenProbe
{
  private readonly IServiceScopeFactory scopes;

  public GatewaySandboxTokenProbe(IServiceScopeFactory scopes)
  {
    this.scopes = scopes;
  }

  public async Task<SandboxTokenState> ProbeAsync(string token, CancellationToken cancellationToken)
  {
    try
    {
      using IServiceScope scope = scopes.CreateScope();
      PriroTec.Conductor.AppPaths.IdentityPatValidation validation =
        await scope.ServiceProvider.GetRequiredService<PriroTec.Conductor.AppPaths.IIdentityClient>()
          .ValidatePatAsync(token, cancellationToken);
      return validation.Valid ? SandboxTokenState.Valid : SandboxTokenState.Invalid;
    }
    catch (Exception ex) when (ExpectedFailures.IsExpected(ex, cancellationToken))
    {
      // The gateway could not be reached: the token's state is unknown.
      return SandboxTokenState.Unmeasured;
    }
  }
}
