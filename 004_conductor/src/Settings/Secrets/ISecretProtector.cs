namespace PriroTec.Conductor.Settings.Secrets;

/// <summary>Store yukunu koruyan/acan saglayici (Windows'ta DPAPI).</summary>
public interface ISecretProtector
{
    byte[] Protect(byte[] plain);

    byte[] Unprotect(byte[] protectedBytes);
}
