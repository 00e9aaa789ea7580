namespace PriroTec.Conductor.Dispatch.Builds;

/// <summary>Vitest'e --reporter ile verilen modul: kosumu jest bicimli JSON olarak --outputFile'a yazar.
/// Yalniz node: modulleri kullanir; sonuc klasorunde node_modules aranmaz.</summary>
public static class VitestReporterModule
{
    public const string FileName = "conductor-vitest-reporter.mjs";

    public static void WriteTo(string directory) => File.WriteAllText(Path.Combine(directory, FileName), Source);

    private const string Source = """
        import { writeFileSync } from 'node:fs';
        const map = { pass: 'passed', fail: 'failed', skip: 'skipped', todo: 'todo' };
        const messages = r => (r?.errors ?? []).map(e => e?.message ?? String(e));
        export default class ConductorReporter {
          onInit(ctx) { this.ctx = ctx; }
          onFinished(files = []) {
            const all = [];
            const testResults = files.map(f => {
              const tests = [];
              const walk = (t, path) => t.tasks ? t.tasks.forEach(c => walk(c, t === f ? [] : [...path, t.name]))
                : tests.push({ title: t.name, fullName: [...path, t.name].join(' '), status: map[t.result?.state ?? t.mode] ?? 'skipped',
                    duration: t.result?.duration ?? 0, failureMessages: messages(t.result) });
              walk(f, []);
              all.push(...tests);
              return { name: f.filepath, status: f.result?.state === 'fail' ? 'failed' : 'passed', message: messages(f.result).join('\n'), assertionResults: tests };
            });
            const n = s => all.filter(t => t.status === s).length;
            const out = this.ctx.config.outputFile;
            writeFileSync(typeof out === 'string' ? out : out.json, JSON.stringify({ numTotalTests: all.length, numPassedTests: n('passed'),
              numFailedTests: n('failed'), numPendingTests: n('skipped'), numTodoTests: n('todo'), testResults }));
          }
        }
        """;
}
