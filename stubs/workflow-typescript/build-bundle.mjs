// Builds the stand-in for the Workflow TypeScript toolchain bundle that the cell looks up under
// $DRAMENEX_WORKFLOW_TYPESCRIPT_ROOT/<rid>/ (or <app>/workflow-typescript/<rid>/): node, wasm-tools,
// dramenex-workflow-code-host, scripts/workflow-vnext/publish-typescript-component.mjs and the npm
// `typescript` package, with the signed-off manifest.json that WorkflowVNextTypeScriptRuntimeOptions
// verifies (every file's size, SHA-256 and mode). node and the code host are small sh launchers of
// this machine's node; wasm-tools only answers --version (the stand-in builds no WebAssembly).
//
//   npm ci --prefix stubs/workflow-typescript
//   node stubs/workflow-typescript/build-bundle.mjs <parent directory> [node executable]
//   DRAMENEX_WORKFLOW_TYPESCRIPT_ROOT=<parent directory> dramenex cell ...
import { createHash } from "node:crypto";
import { chmodSync, copyFileSync, mkdirSync, readdirSync, readFileSync, rmSync, statSync, writeFileSync } from "node:fs";
import { dirname, join, relative, resolve } from "node:path";
import { fileURLToPath } from "node:url";

const here = dirname(fileURLToPath(import.meta.url));
const rid = "linux-x64";
const parent = resolve(process.argv[2] ?? join(here, "out"));
const nodeExecutable = resolve(process.argv[3] ?? process.execPath);
const root = join(parent, rid);
const typescriptRoot = join(here, "node_modules", "typescript");
const typescriptVersion = JSON.parse(readFileSync(join(typescriptRoot, "package.json"), "utf8")).version;
const sha256 = (data) => createHash("sha256").update(data).digest("hex");

rmSync(root, { recursive: true, force: true });
const files = new Map();
function put(path, content, executable) {
  const target = join(root, path);
  mkdirSync(dirname(target), { recursive: true });
  writeFileSync(target, content);
  chmodSync(target, executable ? 0o755 : 0o644);
  files.set(path, executable);
}

put("runtime-identifier.txt", `${rid}\n`, false);
put("node", `#!/bin/sh\n# Stand-in node of the Workflow TypeScript bundle: this machine's node.\nexec "${nodeExecutable}" "$@"\n`, true);
put("wasm-tools", `#!/bin/sh\n# Stand-in wasm-tools of the Workflow TypeScript bundle: the stand-in builds no WebAssembly.\n[ "$1" = "--version" ] && { echo "wasm-tools stand-in"; exit 0; }\necho "wasm-tools stand-in: not supported" >&2; exit 1\n`, true);
put("dramenex-workflow-code-host", `#!/bin/sh\n# Stand-in code host: runs host/dramenex-workflow-code-host.mjs on this machine's node.\nexec "${nodeExecutable}" "${join(root, "host", "dramenex-workflow-code-host.mjs")}" "$@"\n`, true);
put("host/dramenex-workflow-code-host.mjs", readFileSync(join(here, "dramenex-workflow-code-host.mjs")), false);
put("scripts/workflow-vnext/publish-typescript-component.mjs", readFileSync(join(here, "publish-typescript-component.mjs")), false);
put("package.json", JSON.stringify({ private: true, dependencies: { typescript: typescriptVersion } }, null, 2) + "\n", false);
put("node_modules/typescript/package.json", readFileSync(join(typescriptRoot, "package.json")), false);
for (const name of readdirSync(join(typescriptRoot, "lib")))
  if (name === "typescript.js" || /^lib\..*\.d\.ts$/.test(name) || name === "lib.d.ts")
    put(`node_modules/typescript/lib/${name}`, readFileSync(join(typescriptRoot, "lib", name)), false);

const prefix = `workflow-typescript/${rid}/`;
const entries = [...files.keys()].sort().map((path) => {
  const content = readFileSync(join(root, path));
  return { path: prefix + path, bytes: content.length, sha256: sha256(content), executable: files.get(path) };
});
const versions = { node: process.versions.node, wasmTools: "stand-in", workflowCodeHost: "stand-in", typescript: typescriptVersion, componentizeJs: "stand-in", esbuild: "stand-in" };
const artifactManifestSha256 = sha256(JSON.stringify(entries));
// The digest payload WorkflowVNextTypeScriptRuntimeOptions.EncodeManifestDigestPayload writes.
const payload = `{"runtimeIdentifier":${JSON.stringify(rid)},"toolchainVersions":{${["node", "wasmTools", "workflowCodeHost", "typescript", "componentizeJs", "esbuild"].map((name) => `${JSON.stringify(name)}:${JSON.stringify(versions[name])}`).join(",")}},"artifactManifestSha256":${JSON.stringify(artifactManifestSha256)},"files":[${entries.map((entry) => `{"path":${JSON.stringify(entry.path)},"bytes":${entry.bytes},"sha256":${JSON.stringify(entry.sha256)},"executable":${entry.executable}}`).join(",")}]}`;
const manifest = { schemaVersion: "dramenex.workflow.typescript-toolchain-manifest.v2", runtimeIdentifier: rid, toolchainVersions: versions, artifactManifestSha256, files: entries, manifestSha256: sha256(payload) };
writeFileSync(join(root, "manifest.json"), JSON.stringify(manifest, null, 2) + "\n");
chmodSync(join(root, "manifest.json"), 0o644);
for (const directory of [root, ...walk(root)]) chmodSync(directory, 0o755);
console.log(root);

function walk(directory) {
  return readdirSync(directory).map((name) => join(directory, name)).filter((path) => statSync(path).isDirectory()).flatMap((path) => [path, ...walk(path)]);
}
