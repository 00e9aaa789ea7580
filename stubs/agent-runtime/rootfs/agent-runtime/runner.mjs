// agent-runtime imajinin is kosucusunun yerine gecer (stand-in): `node /agent-runtime/runner.mjs IS-KLASORU`.
// env.json'u ortama koyar, script.ts'i (TypeScript, npm `typescript` ile cevrilir) varsayilan async fonksiyonu olarak
// kosar; betik araclari ../../servers/<sunucu>/index.js'ten alir (kitin reference/<sunucu>.json dizininden uretilir),
// her cagri AGENT_RUNTIME_CONFIG kimliginin o sunucu girdisine (url, token) MCP tools/call olarak gider.
// IS-KLASORU/result.json: {succeeded, final_succeeded, result | error, audit: {mcp_calls}, cred_source}.
// Cikis: 0 betik basarili, 1 betik firlatti, 2 kosucu calisamadi (result.json yazilmaz).
import { mkdirSync, mkdtempSync, readFileSync, readdirSync, rmSync, writeFileSync } from "node:fs";
import { createRequire } from "node:module";
import { execFileSync } from "node:child_process";
import { tmpdir } from "node:os";
import { join } from "node:path";
import { fileURLToPath, pathToFileURL } from "node:url";

const job = process.argv[2];
const calls = [];
const read = (path) => JSON.parse(readFileSync(path, "utf8"));
let servers, ts, work;
try {
  servers = read(process.env.AGENT_RUNTIME_CONFIG).servers ?? {};
  const require = createRequire(import.meta.url);
  try { ts = require("typescript"); }
  catch { ts = require(join(execFileSync("npm", ["root", "-g"], { encoding: "utf8" }).trim(), "typescript")); }
  // Imajdaki yerlesim: <kok>/jobs/<is>/script.mjs ve <kok>/servers/<sunucu>/index.js.
  work = mkdtempSync(join(tmpdir(), "agent-runtime-"));
  writeFileSync(join(work, "package.json"), '{"type":"module"}');
  const referenceDir = fileURLToPath(new URL("consumer/reference/", import.meta.url));
  for (const file of readdirSync(referenceDir).filter((f) => f.endsWith(".json"))) {
    const index = read(join(referenceDir, file));
    const server = index.server ?? file.slice(0, -5);
    mkdirSync(join(work, "servers", server), { recursive: true });
    writeFileSync(join(work, "servers", server, "index.js"), index.tools.map((t) =>
      `export const ${t.fn} = (args) => globalThis.agentRuntimeCall(${JSON.stringify(server)}, ${JSON.stringify(t.name)}, args);\n`).join(""));
  }
} catch (error) {
  console.error(`agent-runtime kosucusu hazirlanamadi: ${error.message}`);
  process.exit(2);
}

// Bir MCP aracini cagirir; yanit her zaman {succeeded, result, code, message} zarfidir ve denetime yazilir.
globalThis.agentRuntimeCall = async (server, tool, args = {}) => {
  const entry = servers[server];
  let reply;
  try {
    if (!entry?.url) throw Object.assign(new Error(`kimlikte ${server} sunucusu yok`), { code: "mcp.server.absent" });
    const response = await fetch(entry.url, {
      method: "POST",
      headers: { "Content-Type": "application/json", Accept: "application/json, text/event-stream", Authorization: `Bearer ${entry.token}` },
      body: JSON.stringify({ jsonrpc: "2.0", id: calls.length + 1, method: "tools/call", params: { name: tool, arguments: args } }),
    });
    const text = await response.text();
    if (!response.ok) throw Object.assign(new Error(`HTTP ${response.status}`), { code: `mcp.http.${response.status}` });
    // Akisli yanit (text/event-stream): son data satiri JSON-RPC yanitidir.
    const rpc = JSON.parse(text.trimStart().startsWith("{") ? text : text.split("\n").filter((l) => l.startsWith("data:")).pop().slice(5));
    if (rpc.error) throw Object.assign(new Error(rpc.error.message), { code: `mcp.rpc.${rpc.error.code}` });
    const content = rpc.result.content?.find((c) => c.type === "text")?.text;
    let body = rpc.result.structuredContent;
    if (body === undefined) try { body = JSON.parse(content); } catch { body = content; }
    reply = body !== null && typeof body === "object" && "succeeded" in body ? body : { succeeded: !rpc.result.isError, result: body };
    if (rpc.result.isError) reply = { ...reply, succeeded: false };
  } catch (error) {
    reply = { succeeded: false, result: null, code: error.code ?? "mcp.unreachable", message: error.message };
  }
  calls.push({ server, tool, succeeded: reply.succeeded === true, code: reply.code ?? null });
  return reply;
};

let outcome;
try {
  for (const [key, value] of Object.entries(read(join(job, "env.json"))))
    process.env[key] = typeof value === "string" ? value : JSON.stringify(value);
  const script = join(work, "jobs", "job", "script.mjs");
  mkdirSync(join(work, "jobs", "job"), { recursive: true });
  writeFileSync(script, ts.transpileModule(readFileSync(join(job, "script.ts"), "utf8"),
    { compilerOptions: { module: ts.ModuleKind.ESNext, target: ts.ScriptTarget.ES2022 } }).outputText);
  const run = (await import(pathToFileURL(script))).default;
  if (typeof run !== "function") throw new Error("script.ts varsayilan bir async fonksiyon disa aktarmiyor");
  outcome = { succeeded: true, result: (await run()) ?? null };
} catch (error) {
  outcome = { succeeded: false, error: error instanceof Error ? error.message : String(error) };
} finally {
  rmSync(work, { recursive: true, force: true });
}
const last = calls.at(-1);
writeFileSync(join(job, "result.json"), JSON.stringify({
  succeeded: outcome.succeeded,
  final_succeeded: outcome.succeeded && (last?.succeeded ?? true),
  ...(outcome.succeeded ? { result: outcome.result } : { error: outcome.error }),
  audit: { mcp_calls: calls },
  cred_source: "AGENT_RUNTIME_CONFIG",
}, null, 2));
process.exit(outcome.succeeded ? 0 : 1);
