/*
 * Tests the three job-folder steps in the order the service uses them. Resolve turns one folder
 * name under a root into a path, Copy moves the input files into a target within a byte limit, and
 * RemoveSource deletes the original folder. Job builds a fixture that also holds notes.md, so the
 * copy test can show that extra files stay behind.
 */
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Sandbox;

namespace PriroTec.Conductor.Tests.Sandbox;

// is klasoru: tek parcali ad, baglanti yok; yalniz env.json + script.ts, sinir icinde kopyalanir
public sealed class SandboxJobInputTests : TempDirTest
{
    string Job(string name, int scriptBytes = 10)
    {
        var path = Directory.CreateDirectory(Path.Combine(dir, name)).FullName;
        File.WriteAllText(Path.Combine(path, "env.json"), "{}");
        File.WriteAllText(Path.Combine(path, "script.ts"), new string('x', scriptBytes));
        File.WriteAllText(Path.Combine(path, "notes.md"), "not copied");
        return path;
    }

    /// <summary>
    /// Empty, dot, dot-dot and nested names are all invalid paths. Only a well-formed name that
    /// does not exist yields InputMissing.
    /// </summary>
    [Theory]
    [InlineData("..", SandboxJobCodes.InputPathInvalid)]
    [InlineData(".", SandboxJobCodes.InputPathInvalid)]
    [InlineData("a/b", SandboxJobCodes.InputPathInvalid)]
    [InlineData("", SandboxJobCodes.InputPathInvalid)]
    [InlineData("missing", SandboxJobCodes.InputMissing)]
    [InlineData("link", SandboxJobCodes.InputPathInvalid)]
    public void Resolve_refuses_what_is_not_one_job_folder(string name, string code)
    {
        // The link to a real job is created for every row. So the 'link' row names an existing
        // entry and must still be refused as an invalid path.
        Directory.CreateSymbolicLink(Path.Combine(dir, "link"), Job("real"));
        Assert.Equal(code, Assert.Throws<ConductorException>(() => SandboxJobInput.Resolve(dir, name)).Code);
    }

    [Fact]
    public void Copy_takes_only_the_two_input_files_and_the_source_is_removed()
    {
        var source = SandboxJobInput.Resolve(dir, Path.GetFileName(Job("read-phase")));
        var target = Path.Combine(dir, "_copy");

        SandboxJobInput.Copy(source, target, 1024);

        Assert.Equal(["env.json", "script.ts"], Directory.GetFiles(target).Select(Path.GetFileName).Order());
        // A null return comes with the successful removal, which the check on the folder confirms.
        Assert.Null(SandboxJobInput.RemoveSource(source));
        Assert.False(Directory.Exists(source));
    }

    [Fact]
    public void Copy_refuses_input_over_the_byte_limit()
    {
        var source = Job("big", scriptBytes: 2000);
        // The 2000-byte script exceeds the 1024 limit. The target folder must not exist
        // afterwards, so no partial copy is left.
        var ex = Assert.Throws<ConductorException>(() => SandboxJobInput.Copy(source, Path.Combine(dir, "_copy"), 1024));
        Assert.Equal(SandboxJobCodes.InputTooLarge, ex.Code);
        Assert.False(Directory.Exists(Path.Combine(dir, "_copy")));
    }
}
