// Stand-in for the support server: NOT the real server. It keeps devices in memory, acks every
// frame at once and plays the technician over HTTP (/stub/...), so that the agent's jobs can be
// tried and tested here.
// Start: node stubs/server.js --port 8080 [--update FILE --update-version V [--notes "a;b"]]
'use strict';
const http = require('http');
const fs = require('fs');
const zlib = require('zlib');
const crypto = require('crypto');
const { WebSocketServer } = require('ws');

const args = {};
for (let i = 2; i + 1 < process.argv.length; i += 2) args[process.argv[i].replace(/^--/, '')] = process.argv[i + 1];
const port = Number(args.port || 8080);

let update = null;
if (args.update && args['update-version']) {
  const exe = fs.readFileSync(args.update);
  update = {
    version: args['update-version'],
    sha256: crypto.createHash('sha256').update(exe).digest('hex'),
    gz: zlib.gzipSync(exe),
    notes: args.notes ? args.notes.split(';').filter((n) => n.length > 0) : [],
  };
}

const devices = new Map(); // id -> {id, secret, hostname, name, unattended, consent_text, terms_text, history}
const agents = new Map();  // number -> what the agent said and sent, plus its socket

const digits = () => String(100000000 + crypto.randomInt(900000000));
const newNumber = () => { let n; do n = digits(); while (devices.has(n) || agents.has(n)); return n; };

function reply(res, status, body, type) {
  res.writeHead(status, { 'Content-Type': type || 'application/json; charset=utf-8' });
  res.end(type ? body : JSON.stringify(body));
}

function readJson(req) {
  return new Promise((resolve) => {
    let s = '';
    req.on('data', (c) => { s += c; });
    req.on('end', () => { try { resolve(JSON.parse(s || '{}')); } catch (e) { resolve(null); } });
  });
}

function known(body) {
  const d = body && devices.get(String(body.id));
  return d && d.secret === body.secret ? d : null;
}

function historyLine(session) {
  const t = new Date();
  const pad = (n) => String(n).padStart(2, '0');
  return `${t.getDate()}. ${t.getMonth() + 1}. ${t.getFullYear()} ${pad(t.getHours())}:${pad(t.getMinutes())}  ${session.tech} – ${session.reason}`;
}

async function handle(req, res) {
  const url = new URL(req.url, 'http://' + req.headers.host);
  const p = url.pathname;
  if (req.method === 'POST' && p === '/api/device/register') {
    const b = await readJson(req);
    if (!b || !b.hostname) return reply(res, 400, { detail: 'Chýba názov počítača.' });
    let d;
    if (b.id !== undefined) {
      d = known(b);
      if (!d) return reply(res, 403, { detail: 'Počítač nie je zaregistrovaný alebo nesedí jeho tajný kľúč.' });
    } else {
      d = { id: newNumber(), secret: crypto.randomBytes(16).toString('hex'), history: [] };
      devices.set(d.id, d);
    }
    Object.assign(d, { hostname: b.hostname, name: b.name || '', unattended: b.unattended === true,
      consent_text: b.consent_text || '', terms_text: b.terms_text || '' });
    return reply(res, 200, b.id !== undefined ? { id: d.id } : { id: d.id, secret: d.secret });
  }
  if (req.method === 'POST' && p === '/api/device/remove') {
    const d = known(await readJson(req));
    if (!d) return reply(res, 403, { detail: 'Počítač nie je zaregistrovaný alebo nesedí jeho tajný kľúč.' });
    devices.delete(d.id);
    return reply(res, 200, {});
  }
  if (p === '/api/agent/update') {
    if (!update || url.searchParams.get('version') === update.version) return reply(res, 200, {});
    return reply(res, 200, {
      version: update.version, url: `http://${req.headers.host}/stub/update.exe.gz`, sha256: update.sha256,
      changes: [{ version: update.version, date: new Date().toISOString().slice(0, 10), notes: update.notes }],
    });
  }
  if (p === '/stub/update.exe.gz' && update) return reply(res, 200, update.gz, 'application/gzip');
  if (p === '/stub/agents') {
    const list = [...agents.values()].map(({ ws, frame, session, ...a }) => ({ ...a, device: devices.get(a.number) || null }));
    return reply(res, 200, list);
  }
  if (p === '/stub/frame') {
    const a = agents.get(url.searchParams.get('number'));
    if (!a || !a.frame) return reply(res, 404, { detail: 'Žiadny rámec.' });
    return reply(res, 200, a.frame, 'image/jpeg');
  }
  if (req.method === 'POST' && p === '/stub/send') {
    const b = await readJson(req);
    const a = b && agents.get(String(b.number));
    if (!a || !a.connected || !b.message) return reply(res, 404, { detail: 'Agent nie je pripojený.' });
    if (b.message.type === 'session') a.session = { tech: b.message.tech || '', reason: b.message.reason || '' };
    a.ws.send(JSON.stringify(b.message));
    return reply(res, 200, {});
  }
  reply(res, 404, { detail: 'Nenájdené.' });
}

const server = http.createServer((req, res) => { handle(req, res).catch((e) => reply(res, 500, { detail: String(e) })); });
const wss = new WebSocketServer({ server });

wss.on('connection', (ws) => {
  let agent = null;
  ws.on('message', (data, isBinary) => {
    if (isBinary) {
      if (!agent || data.length < 5) return;
      const seq = data.readUInt32BE(0);
      agent.frames++;
      agent.lastFrameBytes = data.length - 5;
      agent.lastKey = data[4] === 1;
      agent.frame = data.subarray(5);
      ws.send(JSON.stringify({ type: 'ack', seq }));
      return;
    }
    let m;
    try { m = JSON.parse(data.toString()); } catch (e) { return; }
    if (m.type === 'hello') {
      const d = known(m);
      const number = d ? d.id : (agent && !devices.has(agent.number) ? agent.number : newNumber());
      if (agent && agent.number !== number) agents.delete(agent.number);
      agent = Object.assign(agents.get(number) || { number, frames: 0, lastFrameBytes: 0, lastKey: false,
        lastAnswer: null, releases: 0, woken: null }, { hello: m, connected: true, ws });
      agents.set(number, agent);
      ws.send(JSON.stringify({ type: 'welcome', number }));
      return;
    }
    if (!agent) return;
    const device = devices.get(agent.number);
    if (m.type === 'answer') {
      agent.lastAnswer = m.accept === true;
      if (m.accept === true && agent.session && device) device.history.push(historyLine(agent.session));
      agent.session = null;
    } else if (m.type === 'released') agent.releases++;
    else if (m.type === 'woken') agent.woken = m.sent;
    else if (m.type === 'unattended' && device) device.unattended = m.on === true;
    else if (m.type === 'history') ws.send(JSON.stringify({ type: 'history', lines: device ? device.history : [] }));
  });
  ws.on('close', () => { if (agent && agents.get(agent.number) === agent) agent.connected = false; });
});

server.listen(port, '127.0.0.1', () => console.log(`stand-in server on http://127.0.0.1:${port}`));
