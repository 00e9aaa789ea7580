/*
 * Runs the device authorization flow of CredentialProvisioningService against a scripted identity
 * client with real SQLite and file stores. Build registers the dependencies that the service
 * reaches through a scope factory. It stores the gateway base in machine settings and replaces the
 * poll delay with a completed task, so polling advances as fast as the scripted statuses allow.
 * StartAsync returns the first view and leaves the flow in Running. The tests await Running, then
 * inspect Current and the stores.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using PriroTec.Conductor.AppPaths;
using PriroTec.Conductor.Configuration;
using PriroTec.Conductor.Dispatch;
using PriroTec.Conductor.Settings;
using PriroTec.Conductor.Settings.Provisioning;
using PriroTec.Conductor.Settings.Secrets;

namespace PriroTec.Conductor.Tests.Settings;

// cihaz akisi: yetki istenir, teslim sorgusu bekler/yavaslar, onayda muhurlu PAT cozulup depoya yazilir
public sealed class CredentialFlowTests : TempDirTest
{
    /// <summary>
    /// Returns its input unchanged, so secrets.dat holds the plain document.
    /// </summary>
    sealed class PlainProtector : ISecretProtector
    {
        public byte[] Protect(byte[] plain) => plain;
        public byte[] Unprotect(byte[] data) => data;
    }

    // Identity yerine: once bekletir, sonra yavaslatir, sonra ac anahtarla muhurlenmis PAT'i teslim eder
    sealed class Identity(params string[] statuses) : IIdentityDeviceClient
    {
        /// <summary>
        /// Captured from the authorize request so that a later approved poll can seal the PAT to
        /// that key.
        /// </summary>
        string? publicKey;
        /// <summary>
        /// Counts polls and indexes into the scripted statuses.
        /// </summary>
        int polls;
        public Task<DeviceAuthorizeResult> AuthorizeAsync(DeviceAuthorizeBody request, CancellationToken ct)
        {
            publicKey = request.PublicKey;
            // The user code and relative path /device are what the service combines with the
            // gateway base into the complete verification URI asserted in the approved test.
            return Task.FromResult(new DeviceAuthorizeResult("dev-code", "ABCD-EFGH", "/device", 600, 1));
        }

        public Task<DeviceTokenResult> PollAsync(string deviceCode, CancellationToken ct)
        {
            // Math.Min clamps the index, so with statuses pending and denied, a third poll still
            // reads denied.
            var status = statuses[Math.Min(polls++, statuses.Length - 1)];
            if (status != "approved")
                return Task.FromResult(new DeviceTokenResult(status, "", []));
            // Approval encrypts the PAT with RSA-OAEP SHA-256 under the public key the service
            // sent. Only the holder of the matching private key can decrypt it.
            using var rsa = RSA.Create();
            rsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKey!), out _);
            var sealedPat = Convert.ToBase64String(rsa.Encrypt(Encoding.UTF8.GetBytes("ts_pat_v1_new"), RSAEncryptionPadding.OaepSHA256));
            return Task.FromResult(new DeviceTokenResult("approved", "machine-1",
                [new DeviceDeliveredItemResult(0, "key-9", DateTime.UtcNow.AddDays(30), ["*:conductor:coordinate"], sealedPat)]));
        }

        public Task<IdentityPatValidation> ValidateAsync(string credential, CancellationToken ct)
            => Task.FromResult(new IdentityPatValidation(false, null, null, null, null, null, null));
    }

    sealed class Catalog : IParentProfileCatalog
    {
        /// <summary>
        /// An empty catalog offers no parent profiles.
        /// </summary>
        public Task<ParentProfileCatalogRead> ReadAsync(CancellationToken ct) => Task.FromResult(ParentProfileCatalogRead.Of([]));
    }

    (CredentialProvisioningService Service, IServiceProvider Services) Build(IIdentityDeviceClient identity)
    {
        var db = Database(dir);
        // The desktop target's process fake throws if anything tries to launch a process.
        var services = new ServiceCollection()
            .AddSingleton<IOptions<ConductorOptions>>(Options.Create(new ConductorOptions()))
            .AddSingleton<ISecretStore>(new FileSecretStore(Path.Combine(dir, "secrets.dat"), new PlainProtector()))
            .AddSingleton<ConductorSecrets>()
            .AddSingleton<IMachineSettingsStore>(new SqliteMachineSettingsStore(db))
            .AddSingleton<ICredentialSlotStore>(new SqliteCredentialSlotStore(db))
            .AddSingleton<ILaneSeatStore>(new SqliteLaneSeatStore(db))
            .AddSingleton<IProjectRootStore>(new SqliteProjectRootStore(db))
            .AddSingleton(sp => new ClaudeDesktopTarget(dir, new FakeProcess((_, _) => throw new NotSupportedException()), sp.GetRequiredService<IOptions<ConductorOptions>>()))
            .AddSingleton(identity)
            .AddSingleton<IParentProfileCatalog, Catalog>()
            .AddSingleton<ConductorSettings>()
            .AddScoped<CredentialPlanner>()
            .AddScoped<CredentialDeliveryWriter>()
            .BuildServiceProvider();
        // The expected verification URI shows /device resolved against this base at host level,
        // not under its api segment.
        services.GetRequiredService<IMachineSettingsStore>().Set("gateway.api.base", "http://gateway.test/api/");
        var service = new CredentialProvisioningService(services.GetRequiredService<IServiceScopeFactory>(), TimeProvider.System,
            NullLogger<CredentialProvisioningService>.Instance, delay: (_, _) => Task.CompletedTask);
        return (service, services);
    }

    [Fact]
    public async Task Approved_machine_flow_writes_the_gateway_pat_and_records_the_slot()
    {
        // The script runs pending, then slow_down, then approved, so delivery happens on the third
        // poll.
        var (service, services) = Build(new Identity("pending", "slow_down", "approved"));

        var view = await service.StartAsync(CredentialFlowEntry.Machine, default);
        Assert.Equal(("pending", "http://gateway.test/device?user_code=ABCD-EFGH"), (view.Status, view.VerificationUriComplete));
        // Running completes when the flow reaches a final status.
        await service.Running!;

        var done = service.Current!;
        Assert.Equal("delivered", done.Status);
        Assert.True(Assert.Single(done.Results).Written);
        // The decrypted PAT in the secret store proves the seal round trip. The slot and the
        // machine id come from the same approved poll.
        Assert.Equal("ts_pat_v1_new", services.GetRequiredService<ISecretStore>().Load().Find(SecretKeys.GatewayPat.Key));
        Assert.Equal("key-9", services.GetRequiredService<ICredentialSlotStore>().FindSlot("gateway")!.Delivered!.KeyId);
        Assert.Equal("machine-1", services.GetRequiredService<IMachineSettingsStore>().Get("credentials.machine.id"));
    }

    [Theory]
    [InlineData("denied")]
    [InlineData("expired")]
    public async Task Refused_or_expired_flow_ends_without_writing(string status)
    {
        // The second poll ends the flow, and the clamp repeats that status on any later poll.
        var (service, services) = Build(new Identity("pending", status));

        await service.StartAsync(CredentialFlowEntry.Machine, default);
        await service.Running!;

        Assert.Equal(status, service.Current!.Status);
        // Nothing was delivered, so no gateway PAT is in the store.
        Assert.Null(services.GetRequiredService<ISecretStore>().Load().Find(SecretKeys.GatewayPat.Key));
    }
}
