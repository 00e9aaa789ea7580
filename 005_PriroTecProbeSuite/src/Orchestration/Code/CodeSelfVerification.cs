namespace PriroTec.ProbeSuite.Orchestration.Code;

/// <summary>Ajanin ciktisini derleme/test komutuyla dogrulayip dogrulamadigi.</summary>
public enum CodeSelfVerification
{
    Ungradable,
    UnverifiedEdit,
    Verified,
}
