/*
 * Names the three kinds of credential slot: gateway, parent and work folder.
 */
namespace PriroTec.Conductor.Settings.Provisioning;

/// <summary>Kimlik yuvasinin turu.</summary>
public enum CredentialSlotKind
{
    Gateway,
    Parent,
    WorkFolder,
}
