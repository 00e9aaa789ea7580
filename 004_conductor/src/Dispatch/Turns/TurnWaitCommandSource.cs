/*
 * Builds the shell commands an agent runs to wait on a coordinator turn, on blocker items, or on a
 * lane build or lane lock. When no command can be given, it returns the reason instead. Each
 * result carries a kind string, a reason text, and, only in the "ready" case, a command line and
 * the shell name. Coordinator waits go through Build: it locates the coordinator, rejects WSL,
 * finds the CLI in the configured directories, and checks the working directory's .mcp.json for a
 * "conductor" entry. Lane build and lock waits share ForLaneJob and differ only in their verb and
 * their texts record.
 */
using System.Text.Json;
using PriroTec.AgentCli;
using PriroTec.Conductor.Dispatch.Builds;
using PriroTec.Conductor.Messages;
using PriroTec.Conductor.Dispatch.LaneLocks;

namespace PriroTec.Conductor.Dispatch.Turns;

/// <summary>Bekleme komutlarını tek yerden üretir: koordinatör dönüşü, engelleyiciler, hat derlemesi ve hat kilidi
/// için CLI satırını ve nedenini verir.</summary>
public sealed class TurnWaitCommandSource(IReadOnlyList<string> cliDirectories)
{
    /// <summary>
    /// Bash is written as the shell of every "ready" result. Each verb follows the quoted CLI path
    /// both in lane commands and in the allow-list rules, so changing a verb changes both of them.
    /// </summary>
    public const string Bash = "bash";
    public const string BuildWaitVerb = "builds wait";
    public const string LockWaitVerb = "locks wait";
    /// <summary>
    /// Lane waits require this server entry in the lane tree's .mcp.json, while coordinator waits
    /// require "conductor".
    /// </summary>
    private const string LaneServerName = "conductor-lane";

    /// <summary>
    /// These are properties, not fields, so the message text is looked up again on each access.
    /// </summary>
    private static string Launch => ConductorMessages.Text("turn.wait.reason#part.launch");
    private static string WorkingDirectoryConfig => ConductorMessages.Text("turn.wait.reason#part.working.directory");
    private static string RefreshWithList => ConductorMessages.Text("turn.wait.reason#part.refresh");

    /// <summary>"conductor-cli" / "conductor-cli.exe".</summary>
    public static readonly string CliFileName = OperatingSystem.IsWindows() ? "conductor-cli.exe" : "conductor-cli";

    /// <summary>WSL konumu karşılaştırması için küçük harfli ad.</summary>
    private static readonly string Wsl = nameof(LaunchTarget.Wsl).ToLowerInvariant();

    /// <summary>CLI aranacak dizinler sırasıyla: çalışan sürecin yanı, sonra kurulu kopya.</summary>
    public static TurnWaitCommandSource Installed() => new([
        AppContext.BaseDirectory,
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "PriroTec.Conductor", "current")]);

    /// <summary>Dönüş adresi yoksa <see cref="Disjoint"/>, varsa o koordinatörü bekleyen komut.</summary>
    public TurnWaitCommand ForReturnLeg(string? returnAddress, IReadOnlyList<TurnPeer> peers) =>
        string.IsNullOrWhiteSpace(returnAddress) ? Disjoint() : ForCoordinator(returnAddress, peers);

    /// <summary>Kayıtlı koordinatörün canlılığını ölçer: canlıysa kayıtlı adla, adı değiştiyse güncel adla bekler;
    /// başka her durumda adres çözülemedi sayılır.</summary>
    public TurnWaitCommand ForRecordedCoordinator(string? address, string sessionId, IReadOnlyList<TurnPeer> peers,
        IReadOnlyList<string> rosterWarnings)
    {
        // A blank address returns Disjoint without measuring anything.
        if (string.IsNullOrWhiteSpace(address)) return Disjoint();
        var reading = TurnCoordinatorGate.MeasureCoordinator(address, sessionId, peers, rosterWarnings);
        // Only two liveness readings produce a wait: the first waits on the recorded address, the
        // second on the reading's CurrentName. Every other reading becomes Unresolved, with the
        // address and the liveness value put into the reason.
        return reading.Liveness switch
        {
            "canli" => ForCoordinator(address, peers),
            "canli-ad-degisti" => ForCoordinator(reading.CurrentName!, peers),
            _ => Unresolved(ConductorMessages.Text("turn.wait.reason#part.coordinator.unmeasured",
                ("address", address), ("liveness", reading.Liveness))),
        };
    }

    /// <summary>
    /// Disjoint, Unresolved and HandedOver carry only a kind and a reason, with no command and no
    /// shell.
    /// </summary>
    public static TurnWaitCommand Disjoint() =>
        new("disjoint", ConductorMessages.Text("turn.wait.reason#disjoint"), null, null);

    /// <summary>
    /// The refresh hint is appended to the caller's reason after one space.
    /// </summary>
    public static TurnWaitCommand Unresolved(string why) =>
        new("address-unresolved", why + " " + RefreshWithList, null, null);

    /// <summary>
    /// Each turn is rendered as "Record (DispatchId) -&gt; CoordinatorAddress", and turns are
    /// joined with "; ". For example, two turns give "r1 (d1) -&gt; a; r2 (d2) -&gt; b".
    /// </summary>
    public static TurnWaitCommand HandedOver(IReadOnlyList<TurnHandedOverView> turns) =>
        new("handed-over", ConductorMessages.Text("turn.wait.reason#handed.over",
                ("turns", string.Join("; ", turns.Select(t => $"{t.Record} ({t.DispatchId}) -> {t.CoordinatorAddress}")))),
            null, null);

    /// <summary>
    /// The name is reduced with BareAddress both for locating the coordinator and for the
    /// shell-quoted --coordinator argument. The cli-missing text is built only if no CLI is found.
    /// </summary>
    public TurnWaitCommand ForCoordinator(string name, IReadOnlyList<TurnPeer> peers) =>
        Build(TurnCoordinatorGate.BareAddress(name), peers,
            "--coordinator " + WslBridge.ShellQuote(TurnCoordinatorGate.BareAddress(name)), Launch,
            () => ConductorMessages.Text("turn.wait.reason#cli.missing",
                ("directories", string.Join("; ", cliDirectories)),
                ("coordinator", WslBridge.ShellQuote(TurnCoordinatorGate.BareAddress(name)))));

    /// <summary>
    /// A blank return address yields Disjoint. Otherwise each blocker id adds its own
    /// "--until-closed" argument, shell-quoted and joined with spaces, so blockers a and b give two
    /// --until-closed arguments.
    /// </summary>
    public TurnWaitCommand ForBlockers(string returnAddress, IReadOnlyList<string> blockers,
        IReadOnlyList<TurnPeer> peers) =>
        string.IsNullOrWhiteSpace(returnAddress) ? Disjoint() : Build(
            TurnCoordinatorGate.BareAddress(returnAddress), peers,
            string.Join(' ', blockers.Select(id => "--until-closed " + WslBridge.ShellQuote(id))),
            ConductorMessages.Text("turn.wait.reason#part.launch.blocked"),
            () => ConductorMessages.Text("turn.wait.reason#cli.missing.blocked",
                ("directories", string.Join("; ", cliDirectories)), ("arguments", string.Join(' ', blockers.Select(id => "--until-closed " + WslBridge.ShellQuote(id))))));

    /// <summary>
    /// The checks run in a fixed order: WSL coordinator, then missing CLI, then unknown location or
    /// working directory, then a config problem. Only the last two ways out give "ready". An
    /// unknown location or working directory still gives a runnable command without --mcp-config,
    /// with a note, whereas a bad config gives no command at all.
    /// </summary>
    private TurnWaitCommand Build(
        string coordinator,
        IReadOnlyList<TurnPeer> peers,
        string arguments,
        string launch,
        Func<string> cliMissing)
    {
        var (location, workingDirectory) = TurnCoordinatorGate.LocateCoordinator(coordinator, peers);

        // The location is compared case-insensitively with the lowercased enum name, before any
        // file-system lookup.
        if (string.Equals(location, Wsl, StringComparison.OrdinalIgnoreCase))
            return new("coordinator-wsl", ConductorMessages.Text("turn.wait.reason#coordinator.wsl"), null, null);

        var coordinatorCli = FindCli();
        if (coordinatorCli is null)
            return new("cli-missing", cliMissing(), null, null);

        // The CLI path is already forward-slashed by FindCli before it is quoted.
        var command = WslBridge.ShellQuote(coordinatorCli) + " turns wait " + arguments;

        // Konum bilinmiyorsa komut yapılandırmasız verilir ve nedeni nota yazılır.
        if (location is null)
            return Ready(command, launch,
                ConductorMessages.Text("turn.wait.reason#part.row.unmeasured",
                    ("config", WorkingDirectoryConfig)));

        // Çalışma dizini bilinmiyorsa da aynı şekilde.
        if (string.IsNullOrWhiteSpace(workingDirectory))
            return Ready(command, launch,
                ConductorMessages.Text("turn.wait.reason#part.cwd.unmeasured",
                    ("config", WorkingDirectoryConfig)));

        // Reaching this point means the working directory is non-blank, so the config path is
        // built from it.
        var configPath = Path.Combine(workingDirectory, ".mcp.json");
        var problem = ConductorEntryProblem(configPath);
        if (problem is not null)
        {
            return new(
                "mcp-config-missing",
                ConductorMessages.Text("turn.wait.reason#config.missing",
                    ("config", configPath),
                    ("problem", problem)),
                null, null);
        }

        // The config path is passed with forward slashes and quoted, like the CLI path.
        return Ready(command + " --mcp-config " + WslBridge.ShellQuote(ForwardSlashes(configPath)), launch, null);
    }

    /// <summary>
    /// When a note is given, it follows the launch text after one space; with no note, the reason
    /// is the launch text alone.
    /// </summary>
    private static TurnWaitCommand Ready(string command, string launch, string? note) =>
        new("ready", note is null ? launch : launch + " " + note, command, Bash);

    /// <summary>
    /// A build counts as done only when its status is Done; a lock job uses its own IsDone flag.
    /// </summary>
    public BuildWaitCommand ForLaneBuild(BuildJobRecord job, string laneTree, string laneTarget) =>
        ForLaneJob(job.Status == BuildJobStatus.Done, job.Id, laneTree, laneTarget, BuildWaitVerb, BuildWaitTexts);

    public BuildWaitCommand ForLaneLock(LaneLockJob job, string laneTree, string laneTarget) =>
        ForLaneJob(job.IsDone, job.Id, laneTree, laneTarget, LockWaitVerb, LockWaitTexts);

    /// <summary>
    /// The order is: finished, lane on WSL, missing CLI, config problem, then ready. Unlike Build,
    /// there is no unmeasured-location fallback, and the config is always read from the lane tree.
    /// </summary>
    private BuildWaitCommand ForLaneJob(bool done, string jobId, string laneTree, string laneTarget, string verb, LaneWaitTexts texts)
    {
        if (done)
            return new("finished", texts.Finished(), null, null);

        if (string.Equals(laneTarget, Wsl, StringComparison.OrdinalIgnoreCase))
            return new("lane-wsl", texts.LaneWsl(), null, null);

        var cli = LaneWaitPrefix(verb);
        if (cli is null)
            return new("cli-missing", texts.CliMissing(string.Join("; ", cliDirectories)), null, null);

        var configPath = Path.Combine(laneTree, ".mcp.json");
        var problem = EntryProblem(configPath, LaneServerName);
        if (problem is not null)
            return new("mcp-config-missing", texts.ConfigMissing(configPath, problem), null, null);

        // The command takes the form "<quoted cli> <verb> --job <quoted id> --mcp-config <quoted
        // config>", so it begins with the same prefix the allow-list rules use.
        return new("ready", texts.Ready(),
            $"{cli} --job {WslBridge.ShellQuote(jobId)} --mcp-config {WslBridge.ShellQuote(ForwardSlashes(configPath))}", Bash);
    }

    /// <summary>CLI bulunursa tırnaklı yolu ve verilen fiili; bulunmazsa null.</summary>
    private string? LaneWaitPrefix(string verb)
    {
        // The prefix is the quoted CLI path, a space, and the verb, for example the quoted path
        // followed by "builds wait".
        var r = FindCli();
        return r is null ? null : WslBridge.ShellQuote(r) + " " + verb;
    }

    /// <summary>Çağıranın izin listesine ekleyebildiği kural ("Bash(&lt;komut&gt; *)"); CLI yoksa null.</summary>
    public string? BuildWaitRule()
    {
        // The rule wraps the same prefix ForLaneJob puts at the start of its commands, so the "*"
        // covers the --job and --mcp-config arguments.
        var prefix = LaneWaitPrefix(BuildWaitVerb);
        return prefix is null ? null : "Bash(" + prefix + " *)";
    }

    public string? LockWaitRule()
    {
        var prefix = LaneWaitPrefix(LockWaitVerb);
        return prefix is null ? null : "Bash(" + prefix + " *)";
    }

    /// <summary>Dizinler sırayla aranır; bulunan ilk CLI yolu eğik çizgilerle döner.</summary>
    private string? FindCli()
    {
        // The first directory holding the file wins. With Installed(), the process's base
        // directory is checked before the LocalApplicationData copy.
        foreach (var dir in cliDirectories)
        {
            var path = Path.Combine(dir, CliFileName);
            // A hit such as C:\a\conductor-cli.exe is returned as C:/a/conductor-cli.exe.
            if (File.Exists(path))
                return ForwardSlashes(path);
        }

        return null;
    }

    private static string ForwardSlashes(string path) => path.Replace('\\', '/');

    private static string? ConductorEntryProblem(string path) => EntryProblem(path, "conductor");

    /// <summary>Yapılandırma dosyasında verilen sunucu girişinin varlığını denetler.</summary>
    /// <returns>Sorun yoksa <c>null</c>; varsa sorunun açıklaması.</returns>
    private static string? EntryProblem(string path, string server)
    {
        // A missing file throws FileNotFoundException, which is an IOException, so it is reported
        // as unreadable with the exception type name. Other exception types are not caught.
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(path));
            // Both "mcpServers" and the server name are matched case-insensitively. A root or
            // mcpServers value that is not an object counts as a missing entry.
            if (!HasProperty(document.RootElement, "mcpServers", out var servers)
                || !HasProperty(servers, server, out _))
                return ConductorMessages.Text("turn.wait.reason#part.entry.missing", ("server", server));

            return null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return ConductorMessages.Text("turn.wait.reason#part.entry.unreadable",
                ("error", e.GetType().Name));
        }
        catch (JsonException)
        {
            return ConductorMessages.Text("turn.wait.reason#part.entry.invalid.json");
        }
    }

    /// <summary>Nesnede özelliği büyük/küçük harf duyarsız arar.</summary>
    private static bool HasProperty(JsonElement element, string name, out JsonElement value)
    {
        // For a non-object element this returns false. If several names differ only by case, the
        // first one enumerated wins.
        if (element.ValueKind == JsonValueKind.Object)
            foreach (var property in element.EnumerateObject())
                if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    value = property.Value;
                    return true;
                }

        value = default;
        return false;
    }

    /// <summary>Derleme (<see cref="BuildWaitVerb"/>) ve kilit (<see cref="LockWaitVerb"/>) beklemeleri yalnız
    /// metinlerinde ayrışır.</summary>
    private sealed record LaneWaitTexts(
        Func<string> Ready,
        Func<string> Finished,
        Func<string> LaneWsl,
        Func<string, string> CliMissing,
        Func<string, string, string> ConfigMissing);

    /// <summary>
    /// Build and lock texts use separate message-key prefixes. The CliMissing and ConfigMissing
    /// texts take the joined directories, or the config path and the problem, as arguments.
    /// </summary>
    private static readonly LaneWaitTexts BuildWaitTexts = new(
        Ready: () => ConductorMessages.Text("turn.build.wait.reason#ready"),
        Finished: () => ConductorMessages.Text("turn.build.wait.reason#finished"),
        LaneWsl: () => ConductorMessages.Text("turn.build.wait.reason#lane.wsl"),
        CliMissing: directories => ConductorMessages.Text("turn.build.wait.reason#cli.missing",
            ("directories", directories)),
        ConfigMissing: (config, problem) => ConductorMessages.Text("turn.build.wait.reason#config.missing",
            ("config", config), ("problem", problem)));
    private static readonly LaneWaitTexts LockWaitTexts = new(
        Ready: () => ConductorMessages.Text("turn.lock.wait.reason#ready"),
        Finished: () => ConductorMessages.Text("turn.lock.wait.reason#finished"),
        LaneWsl: () => ConductorMessages.Text("turn.lock.wait.reason#lane.wsl"),
        CliMissing: directories => ConductorMessages.Text("turn.lock.wait.reason#cli.missing",
            ("directories", directories)),
        ConfigMissing: (config, problem) => ConductorMessages.Text("turn.lock.wait.reason#config.missing",
            ("config", config), ("problem", problem)));
}
