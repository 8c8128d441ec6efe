// Stand-in for dramenex-workflow-code-host (the real host runs a published WebAssembly component
// under Wasmtime with fuel and memory limits). Started with --serve, it reads one JSON request per
// line on stdin ({ componentPath, componentDigest, inputJson, timeoutMs }) and answers one JSON line
// on stdout: { ok: true, value } or { ok: false, code }, as WorkflowVNextTypeScriptRuntime expects.
// The component here is the step's JavaScript written by the stand-in publish script; it runs in a
// fresh node:vm context with the request's time limit.
import { createHash } from "node:crypto";
import { readFileSync } from "node:fs";
import { createInterface } from "node:readline";
import vm from "node:vm";

if (!process.argv.includes("--serve")) {
  process.stderr.write("dramenex-workflow-code-host: --serve is required\n");
  process.exit(2);
}

function execute(request) {
  let bytes;
  try { bytes = readFileSync(request.componentPath); } catch { return { ok: false, code: "execution_failed" }; }
  if (createHash("sha256").update(bytes).digest("hex") !== request.componentDigest) return { ok: false, code: "execution_failed" };
  let context;
  try { context = JSON.parse(request.inputJson); } catch { return { ok: false, code: "code_input_invalid" }; }
  const sandbox = vm.createContext({ __context: context });
  const script = `${bytes.toString("utf8")}\nJSON.stringify(run(__context.input, __context.trigger, __context.vars ?? {}, __context.steps ?? {}, __context.item, __context.items ?? []) ?? null);`;
  try {
    const json = vm.runInContext(script, sandbox, { timeout: Math.max(1, Number(request.timeoutMs) || 1000) });
    if (json === undefined) return { ok: false, code: "code_result_invalid" };
    if (Buffer.byteLength(json, "utf8") > 65536) return { ok: false, code: "code_output_too_large" };
    return { ok: true, value: JSON.parse(json) };
  } catch (error) {
    return { ok: false, code: error?.code === "ERR_SCRIPT_EXECUTION_TIMEOUT" ? "execution_timeout" : "code_runtime_error" };
  }
}

const lines = createInterface({ input: process.stdin, terminal: false });
lines.on("line", (line) => {
  if (line.trim().length === 0) return;
  let reply;
  try { reply = execute(JSON.parse(line)); } catch { reply = { ok: false, code: "code_input_invalid" }; }
  process.stdout.write(JSON.stringify(reply) + "\n");
});
