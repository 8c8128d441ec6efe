// Stand-in for the Workflow TypeScript toolchain's publish-typescript-component.mjs (the real one
// builds a WebAssembly component with componentize-js and checks it with wasm-tools). It reads one
// JSON request line on stdin ({ source, schemas, mode: "check" | "compile", outputPath }) and
// answers one JSON line on stdout, as WorkflowVNextTypeScriptToolchain expects. The source is the
// body of the step function run(input, trigger, vars, steps, item, items); its parameters are typed
// from the node's context schemas and the body is type-checked with the npm `typescript` package.
// "compile" writes the transpiled JavaScript of the step as the component, which the stand-in code
// host runs.
import { createHash } from "node:crypto";
import { readFileSync, writeFileSync } from "node:fs";
import { createRequire } from "node:module";
import { dirname, join } from "node:path";
import { fileURLToPath } from "node:url";

const bundleRoot = join(dirname(fileURLToPath(import.meta.url)), "..", "..");
const ts = createRequire(join(bundleRoot, "package.json"))("typescript");
const sha256 = (data) => createHash("sha256").update(data).digest("hex");

// The bounded JSON Schema subset as a TypeScript type; anything outside it is unknown.
function typeOf(schema) {
  if (schema === undefined || schema === null || typeof schema !== "object") return "any";
  if (Array.isArray(schema.enum)) return schema.enum.map((value) => JSON.stringify(value)).join(" | ") || "never";
  if (Array.isArray(schema.anyOf)) return schema.anyOf.map(typeOf).join(" | ");
  const types = Array.isArray(schema.type) ? schema.type : [schema.type];
  const parts = types.map((type) => {
    switch (type) {
      case "string": return "string";
      case "number": case "integer": return "number";
      case "boolean": return "boolean";
      case "null": return "null";
      case "array": return `Array<${typeOf(schema.items)}>`;
      case "object": {
        const required = new Set(schema.required ?? []);
        const fields = Object.entries(schema.properties ?? {})
          .map(([name, value]) => `${JSON.stringify(name)}${required.has(name) ? "" : "?"}: ${typeOf(value)};`);
        const rest = schema.additionalProperties === false ? "" : " [key: string]: unknown;";
        return `{ ${fields.join(" ")}${rest} }`;
      }
      default: return "unknown";
    }
  });
  return parts.join(" | ");
}

function recordType(schemas) {
  const entries = Object.entries(schemas ?? {});
  return entries.length === 0 ? "Record<string, any>" : `{ ${entries.map(([name, value]) => `${JSON.stringify(name)}: ${typeOf(value)};`).join(" ")} }`;
}

function program(request) {
  const schemas = request.schemas ?? {};
  const declarations = [
    `type Input = ${typeOf(schemas.inputSchema)};`,
    `type Trigger = ${typeOf(schemas.triggerSchema)};`,
    `type Vars = ${recordType(schemas.variableSchemas)};`,
    `type Steps = ${recordType(schemas.stepSchemas)};`,
  ].join("\n");
  const header = `${declarations}\nfunction run(input: Input, trigger: Trigger, vars: Vars, steps: Steps, item: Input, items: Input[]): unknown {\n`;
  return { header, text: `${header}${request.source ?? ""}\n}\n` };
}

function check(request) {
  const { header, text } = program(request);
  const fileName = "/workflow/step.ts";
  const options = { strict: true, noEmit: true, target: ts.ScriptTarget.ES2022, lib: ["lib.es2022.d.ts"], types: [] };
  const host = ts.createCompilerHost(options);
  const readFile = host.readFile.bind(host);
  const getSourceFile = host.getSourceFile.bind(host);
  host.readFile = (name) => (name === fileName ? text : readFile(name));
  host.fileExists = (name) => name === fileName || ts.sys.fileExists(name);
  host.getSourceFile = (name, version) => (name === fileName ? ts.createSourceFile(name, text, version, true) : getSourceFile(name, version));
  const headerLines = header.split("\n").length - 1;
  const diagnostics = ts.getPreEmitDiagnostics(ts.createProgram([fileName], options, host))
    .filter((item) => item.category === ts.DiagnosticCategory.Error)
    .slice(0, 100)
    .map((item) => {
      const position = item.file && item.start !== undefined ? item.file.getLineAndCharacterOfPosition(item.start) : null;
      return {
        code: `TS${item.code}`,
        message: ts.flattenDiagnosticMessageText(item.messageText, "\n"),
        line: position ? position.line - headerLines + 1 : null,
        column: position ? position.character + 1 : null,
      };
    });
  return { text, diagnostics };
}

const input = readFileSync(0, "utf8");
const request = JSON.parse(input.split("\n")[0]);
const { text, diagnostics } = check(request);
const toolchainDigest = sha256(`typescript@${ts.version};dramenex-workflow-typescript-stand-in`);
if (request.mode !== "compile" || diagnostics.length > 0) {
  process.stdout.write(JSON.stringify({ ok: diagnostics.length === 0, mode: request.mode, diagnostics, toolchainDigest }) + "\n");
} else {
  const javascript = ts.transpileModule(text, { compilerOptions: { target: ts.ScriptTarget.ES2022, module: ts.ModuleKind.None } }).outputText;
  const component = Buffer.from(javascript, "utf8");
  writeFileSync(request.outputPath, component);
  process.stdout.write(JSON.stringify({
    ok: true,
    mode: "compile",
    componentDigest: sha256(component),
    artifactDigest: sha256(javascript),
    contextDigest: sha256(JSON.stringify(request.schemas ?? {})),
    toolchainDigest,
  }) + "\n");
}
