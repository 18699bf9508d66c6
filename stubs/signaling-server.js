// Stands in for the product's signaling and host-registration server, which is not in this
// repository. It serves the host routes that HostCredentialsProvider and IceServersClient call
// and the Socket.IO namespace that SignalingClient speaks, keeps its state in memory and
// listens on 127.0.0.1 only (PORT, default 3004; PORT=0 takes a free port).
'use strict';

const http = require('http');
const crypto = require('crypto');
const { Server } = require('socket.io');

const hostsByDevice = new Map();
const hostsByPartnerId = new Map();

// Routed events of a joined socket go unchanged to the others in its session. session.heartbeat
// and a client's own session.reconnecting are taken and not passed on: the server reports a
// loss itself, and a passed-on reconnecting would set the peers off reconnecting each other.
const routedEvents = [
  'session.offer',
  'session.answer',
  'session.ice-candidate',
  'session.connected',
  'session.clipboard',
  'session.black-screen'
];

function newPartnerId() {
  let partnerId;
  do {
    partnerId = String(crypto.randomInt(100000000, 1000000000));
  } while (hostsByPartnerId.has(partnerId));
  return partnerId;
}

function newPassword() {
  return crypto.randomBytes(6).toString('base64url');
}

function readJson(req) {
  return new Promise((resolve) => {
    let text = '';
    req.on('data', (chunk) => { text += chunk; });
    req.on('end', () => {
      try {
        resolve(JSON.parse(text));
      } catch {
        resolve(null);
      }
    });
  });
}

function send(res, status, body) {
  res.writeHead(status, { 'Content-Type': 'application/json' });
  res.end(JSON.stringify(body));
}

function answerHost(res, host) {
  send(res, 200, { partnerId: host.partnerId, password: host.password, deviceUid: host.deviceUid });
}

async function handleRequest(req, res) {
  const path = new URL(req.url, 'http://127.0.0.1').pathname;

  if (req.method === 'GET' && path === '/api/v1/hosts/ice-servers') {
    return send(res, 200, { iceServers: JSON.parse(process.env.ICE_SERVERS || '[]') });
  }

  if (req.method !== 'POST' || (path !== '/api/v1/hosts/register' && path !== '/api/v1/hosts/rotate-password')) {
    return send(res, 404, { error: 'NOT_FOUND' });
  }

  const body = await readJson(req);
  if (!body || typeof body.deviceUid !== 'string' || body.deviceUid.length === 0) {
    return send(res, 400, { error: 'deviceUid is required' });
  }

  const host = hostsByDevice.get(body.deviceUid);
  if (path === '/api/v1/hosts/register') {
    // A known device proves itself with its current password.
    if (host) {
      return host.password === body.password ? answerHost(res, host) : send(res, 401, { error: 'UNAUTHORIZED' });
    }

    const created = { partnerId: newPartnerId(), password: newPassword(), deviceUid: body.deviceUid };
    hostsByDevice.set(created.deviceUid, created);
    hostsByPartnerId.set(created.partnerId, created);
    return answerHost(res, created);
  }

  if (!host || host.password !== body.currentPassword) {
    return send(res, 401, { error: 'UNAUTHORIZED' });
  }

  host.password = newPassword();
  return answerHost(res, host);
}

const server = http.createServer((req, res) => {
  handleRequest(req, res).catch((error) => send(res, 500, { error: error.message }));
});

const io = new Server(server);

io.of('/api/v1/signal').on('connection', (socket) => {
  socket.on('session.join', (join) => {
    const sessionId = String(join?.sessionId ?? '');
    const host = hostsByPartnerId.get(sessionId);
    const code = !host ? 'SESSION_NOT_FOUND' : join.token !== host.password ? 'UNAUTHORIZED' : null;
    if (code) {
      socket.emit('session.error', { sessionId, code });
      socket.disconnect(true);
      return;
    }

    if (socket.data.sessionId && socket.data.sessionId !== sessionId) {
      socket.leave(socket.data.sessionId);
    }

    socket.data.sessionId = sessionId;
    socket.data.role = join.role;
    socket.join(sessionId);
    socket.to(sessionId).emit('session.peer_joined', { sessionId, role: join.role });
  });

  for (const eventName of routedEvents) {
    socket.on(eventName, (message) => {
      if (socket.data.sessionId) {
        socket.to(socket.data.sessionId).emit(eventName, message);
      }
    });
  }

  socket.on('session.disconnect', (message) => {
    const sessionId = socket.data.sessionId;
    if (!sessionId) {
      return;
    }

    socket.data.sessionId = undefined;
    socket.leave(sessionId);
    socket.to(sessionId).emit('session.disconnected', message);
  });

  socket.on('disconnect', () => {
    const sessionId = socket.data.sessionId;
    if (sessionId) {
      socket.to(sessionId).emit('session.reconnecting', { sessionId, role: socket.data.role });
    }
  });
});

server.listen(Number(process.env.PORT ?? 3004), '127.0.0.1', () => {
  console.log(`signaling stub listening on http://127.0.0.1:${server.address().port}`);
});
