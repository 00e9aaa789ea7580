/*
 * Records the result of revoking one key: Of builds a normal result from a coded text,
 * AlreadyRevokedOf builds one for a key that was already revoked, and View flattens every field,
 * Jobs included, into an anonymous object with lower camel-case names.
 */
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Messages;

namespace PriroTec.Conductor.Dispatch.Pat;

/// <summary>Bir serit anahtarinin iptal sonucu; Jobs iptalden once susturulan sandbox isleri.</summary>
public sealed record KeyRevocation(string KeyId, bool Revoked, bool AlreadyRevoked, string Detail, string Code)
{
    public const string RevokedCode = "dispatch.pat.revoke.done";
    public const string FailedCode = "dispatch.pat.revoke.failed";
    public const string AlreadyCode = "dispatch.pat.revoke.already";

    public IReadOnlyList<string> Jobs { get; init; } = [];

    public static KeyRevocation Of(string keyId, bool revoked, CodedText detail) => new(keyId, revoked, false, detail.Text, detail.Code);

    /// <summary>
    /// Revoked is false here, and Detail and Code both come from AlreadyCode.
    /// </summary>
    public static KeyRevocation AlreadyRevokedOf(string keyId)
        => new(keyId, false, true, ConductorMessages.Text(AlreadyCode, ("key", keyId)), AlreadyCode);

    public object View() => new { keyId = KeyId, revoked = Revoked, alreadyRevoked = AlreadyRevoked, code = Code, detail = Detail, jobs = Jobs };
}
