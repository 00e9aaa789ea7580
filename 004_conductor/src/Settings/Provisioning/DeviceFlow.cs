using System.Security.Cryptography;
using System.Text;

using PriroTec.Conductor.Errors;

namespace PriroTec.Conductor.Settings.Provisioning;

/// <summary>
/// One device flow's ephemeral RSA key. Generated fresh per instance, never stored; only the
/// public half leaves the process, the private decrypts the token the server seals back.
/// </summary>
public sealed class DeviceFlowKey : IDisposable
{
    public const int KeySizeBits = 2048;

    private readonly RSA rsa = RSA.Create(KeySizeBits);

    /// <summary>The X.509 SubjectPublicKeyInfo in base64, the form the request body carries.</summary>
    public string PublicKey => Convert.ToBase64String(rsa.ExportSubjectPublicKeyInfo());

    /// <summary>Decrypts one device token (<c>encryptedToken</c>) with this key's private half.</summary>
    public string Decrypt(string encryptedToken)
    {
        try
        {
            var plain = rsa.Decrypt(Convert.FromBase64String(encryptedToken), RSAEncryptionPadding.OaepSHA256);
            try
            {
                return Encoding.UTF8.GetString(plain);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(plain);
            }
        }
        catch (Exception e) when (e is FormatException or CryptographicException)
        {
            throw ConductorException.Rejected(
                "credential.device.decrypt.failed",
                "Teslim edilen token bu akisin anahtariyla cozulemedi.",
                e);
        }
    }

    public void Dispose() => rsa.Dispose();
}
