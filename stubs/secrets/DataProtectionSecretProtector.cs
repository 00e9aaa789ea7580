// Windows DPAPI'nin (ProtectedData) yerine gecer (stand-in): Windows disinda secrets.dat yukunu ASP.NET Core
// Data Protection ile korur; anahtarlar veri kokunun altinda "keys" klasorundedir. 004'e tek bir Compile satiriyla girer.
using Microsoft.AspNetCore.DataProtection;

namespace PriroTec.Conductor.Settings.Secrets;

public sealed class DataProtectionSecretProtector(string dataRoot) : ISecretProtector
{
    private readonly IDataProtector protector = DataProtectionProvider
        .Create(new DirectoryInfo(Path.Combine(dataRoot, "keys")))
        .CreateProtector("PriroTec.Conductor.Secrets.v1");

    public byte[] Protect(byte[] plain) => protector.Protect(plain);

    public byte[] Unprotect(byte[] protectedBytes) => protector.Unprotect(protectedBytes);
}
