using PriroTec.Conductor.Sandbox;

namespace PriroTec.Conductor.Tests.Sandbox;

// is klasoru: yalniz env.json + script.ts kopyalanir, kaynak kuyruga girince silinir
public sealed class SandboxJobInputTests : IDisposable
{
    readonly string jobs = Directory.CreateTempSubdirectory().FullName;

    public void Dispose() => Directory.Delete(jobs, true);

    string Job(string name, int scriptBytes = 10)
    {
        var path = Directory.CreateDirectory(Path.Combine(jobs, name)).FullName;
        File.WriteAllText(Path.Combine(path, "env.json"), "{}");
        File.WriteAllText(Path.Combine(path, "script.ts"), new string('x', scriptBytes));
        File.WriteAllText(Path.Combine(path, "notes.md"), "not copied");
        return path;
    }

    [Fact]
    public void Copy_takes_only_the_two_input_files_and_the_source_is_removed()
    {
        var source = SandboxJobInput.Resolve(jobs, Path.GetFileName(Job("read-phase")));
        var target = Path.Combine(jobs, "_copy");

        SandboxJobInput.Copy(source, target, 1024);

        Assert.Equal(["env.json", "script.ts"], Directory.GetFiles(target).Select(Path.GetFileName).Order());
        Assert.Null(SandboxJobInput.RemoveSource(source));
        Assert.False(Directory.Exists(source));
    }
}
