using System.Diagnostics;
using Microsoft.Data.Sqlite;
using PriroTec.Conductor.Persistence;

namespace PriroTec.Conductor.Tests;

// Gecici klasorlu testlerin ortak tabani: klasor test sonunda silinir (once SQLite havuzu bosaltilir)
public abstract class TempDirTest : IDisposable
{
    protected readonly string dir = Directory.CreateTempSubdirectory("conductor-test-").FullName;

    // test klasorunun altinda yeni bos klasor
    protected string TempDir() => Directory.CreateDirectory(Path.Combine(dir, Path.GetRandomFileName())).FullName;

    // klasorde semasi kurulmus conductor.db
    public static SqliteConnectionFactory Database(string folder)
    {
        var db = new SqliteConnectionFactory(Path.Combine(folder, "conductor.db"));
        new ConductorDbBootstrapper(db).Initialize();
        return db;
    }

    // git'i klasorde test kimligiyle kosar; basarisizlik testi dusurur, kirpilmis ciktiyi doner
    public static string Git(string folder, params string[] args)
    {
        var info = new ProcessStartInfo("git") { WorkingDirectory = folder, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in (string[])["-c", "user.name=t", "-c", "user.email=t@t", .. args]) info.ArgumentList.Add(a);
        using var p = Process.Start(info)!;
        var output = p.StandardOutput.ReadToEnd();
        var error = p.StandardError.ReadToEnd();
        p.WaitForExit();
        Assert.True(p.ExitCode == 0, error);
        return output.Trim();
    }

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        Directory.Delete(dir, true);
    }
}
