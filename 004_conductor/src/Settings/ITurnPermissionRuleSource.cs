namespace PriroTec.Conductor.Settings;

/// <summary>Turn izin cozumlemesinin okudugu kayitli kurallar.</summary>
public interface ITurnPermissionRuleSource
{
    IReadOnlyList<TurnPermissionRule> List();
}
