/*
 * A flat catalog of step codes for the inspection flow, all under the "probe.step." prefix and
 * grouped by stage: ceiling search, drive, d-code, e-cli, review, preflight, load and unload,
 * screen verdict and effort. All lists every constant so consumers can check codes against one
 * place.
 */
namespace PriroTec.ProbeSuite.Orchestration;

/// <summary>
/// Denetim akışı adım kodları.
/// </summary>
public static class ProbeStepCodes
{
    /// <summary>
    /// The ceiling codes cover configuration, the hardware reading with its missing and unknown
    /// cases, the baseline, the search top, verification, the search and the window.
    /// </summary>
    public const string CeilingDiskConfig = "probe.step.ceiling.disk.config";
    public const string CeilingHardware = "probe.step.ceiling.hardware";
    public const string CeilingHardwareMissing = "probe.step.ceiling.hardware.missing";
    public const string CeilingHardwareUnknown = "probe.step.ceiling.hardware.unknown";
    public const string CeilingBaseline = "probe.step.ceiling.baseline";
    public const string CeilingSearchTop = "probe.step.ceiling.search.top";
    public const string CeilingVerify = "probe.step.ceiling.verify";
    public const string CeilingSearch = "probe.step.ceiling.search";
    public const string CeilingWindow = "probe.step.ceiling.window";
    /// <summary>
    /// The drive stage goes from settle through load and run to the verdict.
    /// </summary>
    public const string DriveSettle = "probe.step.drive.settle";
    public const string DriveLoad = "probe.step.drive.load";
    public const string DriveRun = "probe.step.drive.run";
    public const string DriveVerdict = "probe.step.drive.verdict";
    // d-code (d-code-tasarim K-9)
    public const string CodeBaselineSuite = "probe.step.code.baseline.suite";
    /// <summary>
    /// A run that is read cleanly uses CodeRun; a run that cannot be graded uses the ungradable
    /// code below.
    /// </summary>
    public const string CodeRun = "probe.step.code.run";
    // Okunamayan kayıt "temiz geçiş" satırı DEĞİL, bu adımda ölçülemeyen koşumdur.
    public const string CodeRunUngradable = "probe.step.code.run.ungradable";
    public const string ECliTrap = "probe.step.ecli.trap";
    /// <summary>
    /// Keeps a malformed trap record separate from ECliTrap so it is not counted as a normal trap
    /// step.
    /// </summary>
    public const string ECliTrapMalformed = "probe.step.ecli.trap.malformed";
    public const string ReviewCase = "probe.step.review.case";
    public const string PreflightConfig = "probe.step.preflight.config";
    public const string Load = "probe.step.load";
    public const string Unload = "probe.step.unload";
    public const string ScreenVerdict = "probe.step.screen.verdict";
    public const string EffortLoad = "probe.step.effort.load";
    public const string EffortRequest = "probe.step.effort.request";

    /// <summary>
    /// All holds 25 entries in declaration order, one for each constant above. A new constant is
    /// not included until it is added here by hand.
    /// </summary>
    public static readonly IReadOnlyList<string> All = [
        CeilingDiskConfig, CeilingHardware, CeilingHardwareMissing, CeilingHardwareUnknown,
        CeilingBaseline, CeilingSearchTop, CeilingVerify, CeilingSearch, CeilingWindow,
        DriveSettle, DriveLoad, DriveRun, DriveVerdict,
        CodeBaselineSuite, CodeRun, CodeRunUngradable, ECliTrap, ECliTrapMalformed, ReviewCase,
        PreflightConfig, Load, Unload, ScreenVerdict, EffortLoad, EffortRequest,
    ];
}
