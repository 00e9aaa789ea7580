/*
 * Polls the identity service for one device flow until it is approved, denied or expired, or until
 * the flow's own deadline passes. The key is disposed and a DI scope is opened for the whole loop,
 * so all services resolved here share that scope. On approval, CredentialDeliveryWriter writes the
 * plan. Each work-folder handoff is then completed through WorkFolderApplyService, and the flow
 * finishes as delivered. Transient poll errors are stored as the last error and polling continues.
 * Any other exception ends the flow as failed.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace PriroTec.Conductor.Settings.Provisioning;

public sealed partial class CredentialProvisioningService
{
    /// <summary>
    /// Teslim sorgusu: onay, ret ya da sure dolana dek aralikla sorar. Onayda teslim yazilir ve calisma
    /// klasoru kalemleri klasore uygulanir; olculemeyen sorgu hatasi akisi bitirmez, son hata olarak gorunur.
    /// </summary>
    private async Task PollAsync(string id, DateTimeOffset expiresAt, DeviceAuthorizeResult authorized, DeviceFlowKey key, CredentialPlan plan)
    {
        // Disposing here releases the key on every exit path, whether delivered, unconfirmed or
        // thrown.
        using var _ = key;
        using var scope = scopes.CreateScope();
        var services = scope.ServiceProvider;
        var slots = services.GetRequiredService<ICredentialSlotStore>();
        // The server's interval is floored at one second, so an interval of 0 still waits 1 second
        // between polls.
        var interval = TimeSpan.FromSeconds(Math.Max(1, authorized.Interval));
        try
        {
            while (true)
            {
                // The deadline is checked before each wait, so an expired flow ends without
                // another poll request.
                if (time.GetUtcNow() >= expiresAt)
                {
                    FinishUnconfirmed(id, "expired", plan, slots);
                    return;
                }
                await wait(interval, stopping);
                DeviceTokenResult token;
                try
                {
                    token = await services.GetRequiredService<IIdentityDeviceClient>().PollAsync(authorized.DeviceCode, stopping);
                }
                catch (Exception ex) when (Unmeasured(ex))
                {
                    // Errors matched by Unmeasured only update the last-poll fields; the loop
                    // continues and the deadline still bounds it.
                    var failure = FailureOf(ex);
                    Update(id, v => v with { LastPollError = ex.Message, LastPollErrorCode = failure.Code, LastPollErrorParams = failure.Params! });
                    continue;
                }
                switch (token.Status)
                {
                    case "pending":
                        continue;
                    case "slow_down":
                        // Each slow_down adds SlowDownStep to the interval and the increase is
                        // kept, so three slow_downs add three steps.
                        interval += SlowDownStep;
                        continue;
                    case "denied" or "expired":
                        FinishUnconfirmed(id, token.Status, plan, slots);
                        return;
                    case not "approved":
                        // An unknown status is thrown into the outer catch, which records it and
                        // finishes the flow as failed.
                        throw UnknownStatus(token.Status);
                }

                var delivery = services.GetRequiredService<CredentialDeliveryWriter>().Write(plan, token, key, time.GetUtcNow());
                Update(id, v => v with { Results = delivery.Results, MachineId = token.MachineId });
                var steps = new List<WorkFolderStep>();
                foreach (var handoff in delivery.Handoffs)
                {
                    // Handoffs are completed one at a time in delivery order, and their steps are
                    // collected for the final record.
                    steps.AddRange((await services.GetRequiredService<WorkFolderApplyService>().CompleteAsync(handoff, stopping)).Steps);
                    // Ayni key yenilendiyse sandbox kabulu yeniden acilir.
                    if (handoff.KeyId == handoff.Item.KeyId)
                        services.GetService<Sandbox.ISandboxKeyQuiescer>()?.ReopenAdmission(handoff.KeyId);
                }
                Finish(id, "delivered", v => v with { WorkFolderSteps = steps });
                return;
            }
        }
        catch (Exception ex)
        {
            // This catch also receives cancellation and delivery-write errors. The error fields
            // are stored first, then the flow is finished as failed.
            logger.LogWarning(ex, "Kimlik akisi {FlowId} teslim sorgusunda bitti.", id);
            var failure = FailureOf(ex);
            Update(id, v => v with { ErrorCode = failure.Code, ErrorParams = failure.Params!, Error = ex.Message });
            FinishUnconfirmed(id, "failed", plan, slots);
        }
    }
}
