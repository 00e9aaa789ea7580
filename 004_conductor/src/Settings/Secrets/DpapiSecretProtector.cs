using System.Security.Cryptography;
using System.Text;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Messages;

namespace PriroTec.Conductor.Settings.Secrets;

/// <summary>
/// Windows DPAPI koruyucu (per-user, LocalMachine degil). Secret store yalniz Windows'ta
/// aktiftir: baska platformlarda Protect/Unprotect anlamli bir instrument mesajiyla reddeder,
/// sessizce sifirlamaz. Entropy, store'a ozel sabit bir baglamdir: ayni DPAPI kapsaminda
/// baska bir consumer ayni blobu cozemez.
/// </summary>
public sealed class DpapiSecretProtector : ISecretProtector
{
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("PriroTec.Conductor.Secrets.v1");

    public byte[] Protect(byte[] plain)
        => OperatingSystem.IsWindows()
            ? ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser)
            : throw Unsupported();

    public byte[] Unprotect(byte[] protectedBytes)
        => OperatingSystem.IsWindows()
            ? ProtectedData.Unprotect(protectedBytes, Entropy, DataProtectionScope.CurrentUser)
            : throw Unsupported();

    private static ConductorException Unsupported()
        => ConductorException.Instrument("secret.store.platform.unsupported", ConductorMessages.Text("settings.secret.store.platform.unsupported"));
}
