using System;
using System.IO;
using System.Linq;

using PriroTec.Conductor.Dispatch;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Messages;
using PriroTec.Conductor.Persistence;

namespace PriroTec.Conductor.Settings;

/// <summary>
/// Bir runner+shell adresi icin mutlak calistirici yolunu yazar ve siler.
/// </summary>
public sealed class RunnerPathService
{
    public const string NotFoundCode = "runner.path.not.found";

    private readonly IRunnerPathStore store;

    public RunnerPathService(IRunnerPathStore store)
    {
        this.store = store;
    }

    /// <summary>Yazar. <c>windows</c> kabugu icin yol tam bir dosya yolu olmali ve dosya var olmali; diger kabuklar icin tek bir komut yeterlidir.</summary>
    public RunnerPathWriteResult Set(string runner, string shell, string raw)
    {
        var (r, s) = RunnerPathRules.Address(runner, shell);
        var path = RunnerPathRules.Validate(r, s, raw);

        if (s == RunnerShells.Windows && !File.Exists(path))
        {
            throw ConductorException.Rejected(NotFoundCode, "'" + path + "' dosyasi yok; calistiricinin exe'sinin tam yolunu yazin.");
        }

        store.Set(r, s, path);

        // Yazimdan sonra basarisiz kalmis bir gocu yeniden dener.
        return new RunnerPathWriteResult(r, s, path, store.RetryFailedMigration());
    }

    /// <summary>Yolu siler; hic yazilmamis bir adres icin istisna verir.</summary>
    public void Delete(string runner, string shell)
    {
        var (r, s) = RunnerPathRules.Address(runner, shell);
        if (!store.Delete(r, s))
        {
            throw ConductorException.NotFound("runner.path.not.found.row", $"({r}, {s}) icin yol satiri yazilmamis.");
        }
    }
}

/// <summary>Bir yol yaziminin sonucu.</summary>
public sealed record RunnerPathWriteResult(string Runner, string Shell, string Path, MigrationStep Migration);

/// <summary>Adres + yol kurallari.</summary>
public static class RunnerPathRules
{
    public const string RunnerUnknownCode = "runner.unknown";
    public const string ShellUnknownCode = "runner.shell.unknown";
    public const string NotAbsoluteCode = "runner.path.not.absolute";
    public const string InvalidCode = "runner.path.invalid";

    /// <summary>Tek komut olarak kabul edilmeyen kabuk metakarakterleri.</summary>
    private const string ShellMeta = "'\"`$;&|<>(){}*?!\\";

    /// <summary>Runner ve shell adlarini bilinen degerlere cozer; bilinmeyen bir ad icin istisna verir.</summary>
    public static (string Runner, string Shell) Address(string runner, string shell)
    {
        var r = AgentRunners.Parse(runner) ?? throw ConductorException.Rejected(
            RunnerUnknownCode, $"'{runner}' bilinen bir calistirici degil. Gecerli: {string.Join(" | ", AgentRunners.All)}.");
        var s = RunnerShells.Parse(shell) ?? throw ConductorException.Rejected(
            ShellUnknownCode, $"'{shell}' bilinen bir kabuk degil. Gecerli: {string.Join(" | ", RunnerShells.All)}.");
        return (r, s);
    }

    /// <summary>Ham metni dogrular. <c>windows</c>: tam (fully qualified) bir dosya yolu. Diger kabuklar: bosluk ve kabuk metakarakteri tasimayan tek bir komut.</summary>
    public static string Validate(string runner, string shell, string? value)
    {
        if (!string.Equals(shell, RunnerShells.Windows, StringComparison.Ordinal))
        {
            return ValidateShellCommand(runner, shell, value);
        }

        return ValidateWindowsExe(runner, value);
    }

    private static string ValidateWindowsExe(string runner, string? value)
    {
        var raw = (value ?? string.Empty).Trim().Trim('"');
        if (!IsWindowsFullyQualified(raw))
        {
            throw ConductorException.Rejected(
                NotAbsoluteCode, $"({runner}, {RunnerShells.Windows}) icin '{value}' tam bir dosya yolu degil (orn. C:\\Users\\ad\\.local\\bin\\claude.exe).");
        }

        return raw;
    }

    /// <summary>Win32 diliminde tam (fully qualified) yol: surucu harfi ya da UNC/long bicimi. Tek-ters goreceli bicimler (<c>\ad</c>, <c>C:ad</c>) REDDEDILIR.</summary>
    private static bool IsWindowsFullyQualified(string v)
    {
        static bool IsSeparator(char c) => c is '/' or '\\';

        if (v.Length < 2)
        {
            return false;
        }

        if (IsSeparator(v[0]))
        {
            return IsSeparator(v[1]) || v[1] == '?';
        }

        return v.Length >= 3 && char.IsAsciiLetter(v[0]) && v[1] == ':' && IsSeparator(v[2]);
    }

    private static string ValidateShellCommand(string runner, string shell, string? value)
    {
        var raw = (value ?? string.Empty).Trim();
        if (raw.Length == 0 || raw.Any(c => char.IsWhiteSpace(c) || char.IsControl(c) || ShellMeta.Contains(c)))
        {
            throw ConductorException.Rejected(
                InvalidCode, $"({runner}, {shell}) icin '{value}' gecersiz: bosluk ve kabuk metakarakteri tasimayan tek komut olmali "
                + "(orn. claude ya da /home/ad/.local/bin/claude).");
        }

        return raw;
    }
}
