namespace PriroTec.Conductor.Settings.Secrets;

/// <summary>Secret deposu: okuma durumu, yukleme ve tum belge uzerinde guncelleme.</summary>
public interface ISecretStore
{
    SecretStoreReading Read();

    SecretDocument Load();

    void Update(Func<SecretDocument, SecretDocument> change);
}
