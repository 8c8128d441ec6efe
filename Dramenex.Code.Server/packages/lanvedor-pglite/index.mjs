// The dramenex cell's PGlite sidecar: opens Postgres (with pgvector) in LANVEDOR_PGLITE_DIR and
// serves it on a loopback port behind a bearer token. Readiness is the capability file at
// LANVEDOR_PGLITE_CAPABILITY_PATH, which names the endpoint, the token and this process's
// launch identity, so the host can prove that it owns the process it talks to.
import { PGlite } from '@electric-sql/pglite';
import { vector } from '@electric-sql/pglite/vector';
import { createServer } from 'node:http';
import { randomBytes, timingSafeEqual } from 'node:crypto';
import { writeFileSync, renameSync, rmSync, readFileSync, mkdirSync } from 'node:fs';

const env = process.env;
const host = env.LANVEDOR_PGLITE_API_HOST || '127.0.0.1';
const port = Number(env.LANVEDOR_PGLITE_API_PORT || 33154);
const dataDir = env.LANVEDOR_PGLITE_DIR;
const capabilityPath = env.LANVEDOR_PGLITE_CAPABILITY_PATH;
if (!dataDir || !capabilityPath) {
  console.error('LANVEDOR_PGLITE_DIR and LANVEDOR_PGLITE_CAPABILITY_PATH are required.');
  process.exit(2);
}
// A host-launched child carries its launch nonce; a directly started sidecar owns itself.
const owner = env.LANVEDOR_PGLITE_LAUNCH_NONCE ? 'dramenex-core' : 'lanvedor-pglite-sidecar';
const token = randomBytes(32).toString('hex');
const startedAt = new Date(Date.now() - process.uptime() * 1000).toISOString();

mkdirSync(dataDir, { recursive: true });
const db = await PGlite.create(dataDir, { extensions: { vector } });

function authorized(request) {
  const expected = Buffer.from('Bearer ' + token);
  const given = Buffer.from(request.headers.authorization || '');
  return given.length === expected.length && timingSafeEqual(given, expected);
}

function send(response, status, body) {
  response.writeHead(status, { 'content-type': 'application/json' });
  response.end(JSON.stringify(body));
}

async function readJson(request) {
  const chunks = [];
  for await (const chunk of request) chunks.push(chunk);
  return JSON.parse(Buffer.concat(chunks).toString('utf8') || '{}');
}

let stopping = false;
async function stop() {
  if (stopping) return;
  stopping = true;
  server.close();
  try {
    // Only a capability that still names this process is removed.
    if (JSON.parse(readFileSync(capabilityPath, 'utf8')).token === token) rmSync(capabilityPath, { force: true });
  } catch { /* already gone */ }
  await db.close();
  process.exit(0);
}

const server = createServer(async (request, response) => {
  if (!authorized(request)) return send(response, 401, { error: 'unauthorized' });
  try {
    if (request.method === 'GET' && request.url === '/health') return send(response, 200, { ok: true });
    if (request.method === 'POST' && request.url === '/owner/stop') {
      send(response, 200, { ok: true });
      return void setImmediate(stop);
    }
    if (request.method === 'POST' && (request.url === '/exec' || request.url === '/query')) {
      const body = await readJson(request);
      if (typeof body.sql !== 'string') return send(response, 400, { error: 'sql_required' });
      if (request.url === '/exec') {
        await db.exec(body.sql);
        return send(response, 200, { ok: true });
      }
      const result = await db.query(body.sql, Array.isArray(body.params) ? body.params : []);
      return send(response, 200, { rows: result.rows, fields: result.fields });
    }
    return send(response, 404, { error: 'not_found' });
  } catch (error) {
    return send(response, 400, { error: 'query_failed', message: String(error?.message ?? error) });
  }
});

server.listen(port, host, () => {
  const capability = {
    apiUrl: `http://${host}:${port}`, token, pgliteDir: dataDir, kind: 'pglite-loopback',
    pid: process.pid, owner, startedAt, host, port,
    launchNonce: env.LANVEDOR_PGLITE_LAUNCH_NONCE ?? null,
    hostPid: env.LANVEDOR_PGLITE_HOST_PID ? Number(env.LANVEDOR_PGLITE_HOST_PID) : null,
    hostStartedAt: env.LANVEDOR_PGLITE_HOST_STARTED_AT ?? null,
  };
  const temporary = capabilityPath + '.' + process.pid + '.tmp';
  writeFileSync(temporary, JSON.stringify(capability), { mode: 0o600 });
  renameSync(temporary, capabilityPath);
  console.log(`lanvedor-pglite listening on ${capability.apiUrl}`);
});

process.on('SIGTERM', stop);
process.on('SIGINT', stop);
