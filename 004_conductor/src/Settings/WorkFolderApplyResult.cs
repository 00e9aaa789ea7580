using System.Collections.Generic;

namespace PriroTec.Conductor.Settings;

/// <summary>Human-readable step of a Work Folder save; <see cref="Detail"/> joins its parts with spaces.</summary>
public sealed record WorkFolderStep(string Step, string Status, IReadOnlyList<Provisioning.CredentialText> DetailParts)
{
    public string Detail => Provisioning.CredentialText.Join(DetailParts, " ");
}

/// <summary>Result of applying a Work Folder mapping: the folder, the outcome and the steps taken.</summary>
public sealed record WorkFolderApplyResult(WorkFolder Folder, string Outcome, IReadOnlyList<WorkFolderStep> Steps);
