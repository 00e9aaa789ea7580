using PriroTec.Conductor.Messages;

namespace PriroTec.Conductor.Sandbox;

/// <summary>
/// Composes one <c>run-job.sh</c> invocation. <paramref name="Script"/> names only
/// the script file inside the delivered kit — never the command, a flag or an
/// argument: the launch command is the fixed <see cref="AgentRuntimeKit.EntryScript"/>.
/// </summary>
public sealed record AgentRuntimeRunJob(
    string Script,
    IReadOnlyDictionary<string, string> Environment)
{
    /// <summary>The image the waiting consumer runs.</summary>
    public const string ImageEnv = "AGENT_RUNTIME_IMAGE";

    /// <summary>The sha-256 of <c>contract/agent-runtime-kit.json</c> (the manifest's bytes).</summary>
    public const string ConfigEnv = "AGENT_RUNTIME_CONFIG";

    /// <summary>The job identity the consumer overwrites the previous tenant's residues by.</summary>
    public const string JobIdEnv = "AGENT_RUNTIME_JOB_ID";
}

/// <summary>What one kit pull said when it returned non-zero.</summary>
public sealed record AgentRuntimeKitPullFailure(int ExitCode, string Output);

/// <summary>The result of judging a pulled kit's bytes against its own manifest.</summary>
public sealed record AgentRuntimeKitVerification(
    AgentRuntimeKitVerdict Verdict,
    string Code,
    string Detail,
    AgentRuntimeKitManifest? Kit,
    string? KitDir)
{
    /// <summary>True exactly when the bytes were read and matched.</summary>
    public bool Verified => Verdict == AgentRuntimeKitVerdict.Verified;

    /// <summary>The concrete identity the envelope wants beside the code.</summary>
    public IReadOnlyDictionary<string, object?>? Params { get; init; }

    /// <summary>
    /// Shapes this judgement into the typed error it warrants.
    /// <see cref="AgentRuntimeKitVerdict.Verified"/> is no error and is not asked here.
    /// </summary>
    public PriroTec.Conductor.Errors.ConductorError ToError() => Verdict switch
    {
        AgentRuntimeKitVerdict.Failed => PriroTec.Conductor.Errors.ConductorError.Conflict(Code, Detail) with
        {
            Extensions = Params,
        },
        AgentRuntimeKitVerdict.Unmeasured => PriroTec.Conductor.Errors.ConductorError.Instrument(Code, Detail) with
        {
            Extensions = Params,
        },
        _ => throw new InvalidOperationException(ConductorMessages.Text("sandbox.kit.verification.verified.error")),
    };
}

/// <summary>Contract constants for the named, versioned agent-runtime CI kit.</summary>
public static class AgentRuntimeKit
{
    /// <summary>Where the kit sits in the compute image.</summary>
    public const string ImageKitPath = "/agent-runtime/consumer/";

    /// <summary>The single entry script a kit always has.</summary>
    public const string EntryScript = "run-job.sh";

    /// <summary>The delivered bytes equal the manifest.</summary>
    public const string VerifiedCode = "sandbox.kit.verified";

    /// <summary>No delivery has been published yet — the first build's normal state.</summary>
    public const string AbsentCode = "sandbox.kit.absent";

    /// <summary>The content exists but its manifest cannot be read.</summary>
    public const string ManifestUnreadableCode = "sandbox.kit.manifest.unreadable";

    /// <summary>A manifest-named file is missing from the content.</summary>
    public const string FileMissingCode = "sandbox.kit.file.missing";

    /// <summary>A file's bytes do not hash to the manifest's value.</summary>
    public const string FileModifiedCode = "sandbox.kit.file.modified";

    /// <summary>The content carries a file the manifest does not name.</summary>
    public const string FileUnexpectedCode = "sandbox.kit.file.unexpected";

    /// <summary>The manifest names an image the evaluator does not hold.</summary>
    public const string ImageMissingCode = "sandbox.kit.image.missing";

    /// <summary>The held image's repository digest differs from the manifest's.</summary>
    public const string ImageMismatchCode = "sandbox.kit.image.mismatch";

    /// <summary>The Docker Daemon cannot be reached.</summary>
    public const string DockerUnreachableCode = "sandbox.kit.docker.unreachable";

    /// <summary>The Docker Volume exists but its bytes cannot be read (a transient environment fault).</summary>
    public const string DiskUnavailableCode = "sandbox.kit.disk.unavailable";

    /// <summary>
    /// The recovery step failed — pull the image, or extract the content. A fault that
    /// stopped the judgement, not the kit's disagreement with it.
    /// </summary>
    public const string ImageUnavailableCode = "sandbox.kit.image.unavailable";

    /// <summary>The bytes did not settle before the ceiling this call granted them.</summary>
    public const string AcquireTimeoutCode = "sandbox.kit.acquire.timeout";

    /// <summary>Host shutdown interrupted a caller waiting on a live publish.</summary>
    public const string AcquireStoppedCode = "sandbox.kit.acquire.stopped";

    /// <summary>Push was confirmed but the refreshed content did not verify — a distinct failure, never a clean rejection.</summary>
    public const string RefreshUnverifiedCode = "sandbox.kit.refresh.unverified";

    /// <summary>A kit's recorded image carries no repository digest to address it by.</summary>
    public const string DigestAbsentCode = "sandbox.kit.digest.absent";

    /// <summary>The recovery truth was written but the Docker Volume could not be brought into it.</summary>
    public const string ExtractFailedCode = "sandbox.kit.extract.failed";

    /// <summary>A publish identity or flight index a caller named escapes the published-kits directory.</summary>
    public const string IdentityOutsideDataCode = "sandbox.kit.identity.outside";

    /// <summary>Whether <paramref name="digest"/> has the shape a pulled image carries.</summary>
    public static bool IsDigest(string? digest) => digest is not null && DigestRx.IsMatch(digest);

    /// <summary>The run command's <c>--digest</c> — the image address with its <c>@sha256:</c> marker removed.</summary>
    public static string DigestHex(string digest)
    {
        if (!IsDigest(digest))
        {
            throw new ArgumentException(
                ConductorMessages.Text("sandbox.kit.digest.invalid", ("digest", digest)),
                nameof(digest));
        }
        return digest["sha256:".Length..];
    }

    /// <summary>The repository part of an image address a recorded digest is checked against.</summary>
    public static string Repository(string image)
    {
        var at = image.IndexOf('@');
        if (at >= 0)
        {
            return image[..at];
        }
        var colon = image.LastIndexOf(':');
        return colon <= image.LastIndexOf('/') ? image : image[..colon];
    }

    // A compiled regex: matched against every recorded digest check.
    private static readonly System.Text.RegularExpressions.Regex DigestRx =
        new(@"^sha256:[0-9a-f]{64}$", System.Text.RegularExpressions.RegexOptions.Compiled);
}

/// <summary>Who started a flight — the only initiators by contract.</summary>
public static class AgentRuntimeKitInitiators
{
    /// <summary>The background turn needing the current build's bytes.</summary>
    public const string Background = "arka-plan-turu";

    /// <summary>The operator's console context click or use command.</summary>
    public const string Operator = "operator";

    /// <summary>A Job already holding a resolved image, awaiting its bytes.</summary>
    public const string Job = "is";

    /// <summary>Every initiator there is.</summary>
    public static readonly IReadOnlyList<string> All = [Background, Operator, Job];
}

/// <summary>One flight's lease file — who started it and when, for a holder judging its age.</summary>
public sealed record AgentRuntimeKitFlight(DateTimeOffset StartedAt, string Initiator);
