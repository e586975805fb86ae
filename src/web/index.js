// The quick-support screen. The relay (a WebSocket to settings.relayUrl) carries JSON messages:
//   to the relay:   {type: "register", hostKey, id, deviceToken, name, appVersion, platform}
//                   {type: "answer", to, allow}   {type: "signal", to, data}   {type: "end", to}
//   from the relay: {type: "registered", id, deviceToken?}   {type: "request", from, name, control}
//                   {type: "signal", from, data}   {type: "end", from}
// where data is {sdp} or {candidate} of the WebRTC connection to the supporter. Over its data
// channel the supporter sends input events ({kind, ...}, as input:inject takes them) and
// {type: "control", on}, {type: "clipboard", text}, {type: "clipboard-read"},
// {type: "file-begin", name, size}, {type: "file-chunk", seq, data}, {type: "file-end"},
// {type: "file-abort"} and {type: "end"}; this side answers with "control", "clipboard" and
// {type: "file", saved | error}, and sends {type: "blocked", state} and {type: "end"}.
'use strict';

const $ = (id) => document.getElementById(id);
let settings, relay, request = null, session = null, files = Promise.resolve(), file = null;
const Host = { id: null, inputAvailable: false };

function show(id, on) { $(id).hidden = !on; }
function toRelay(m) { if (relay && relay.readyState === WebSocket.OPEN) relay.send(JSON.stringify(m)); }
function toPeer(m) { if (session && session.channel.readyState === 'open') session.channel.send(JSON.stringify(m)); }

async function load() {
  settings = await desk.call('settings:get');
  document.documentElement.lang = settings.language || settings.systemLanguage;
  if (settings.mode === 'quick') document.body.classList.add('quick');
  Host.inputAvailable = await desk.call('input:available');
  window.__dorvevex = { Host, settings };
  $('name').value = settings.displayName;
  $('name').onchange = async () => { settings = await desk.call('settings:set', { displayName: $('name').value }); };

  desk.on('session:end-request', () => end(true));
  desk.on('session:blocked', (state) => { show('session-blocked', !!state); toPeer({ type: 'blocked', state }); });
  desk.on('update:state', showUpdate);
  desk.on('bridge:offer', showBridgeOffer);
  desk.on('bridge:state', showBridgeState);

  const after = await desk.call('update:after');
  if (after) showNotice(after.updated ? 'Updated to version ' + after.updated + '.' : 'The update to version ' + after.failed + ' failed.');
  showUpdate(await desk.call('update:state'));
  const bridge = await desk.call('bridge:current');
  if (bridge) { showBridgeOffer(bridge.offer); showBridgeState(bridge.session); }
  connect();
  const offer = await desk.call('update:check');
  if (offer) {
    $('offer-version').textContent = offer.version;
    $('offer-link').onclick = (e) => { e.preventDefault(); desk.call('open-external', offer.url); };
    show('offer', true);
  }
}

// ---- Relay -------------------------------------------------------
function connect() {
  relay = new WebSocket(settings.relayUrl);
  relay.onopen = () => toRelay({ type: 'register', hostKey: settings.hostKey, id: settings.lastId,
    deviceToken: settings.deviceToken, name: settings.displayName, appVersion: settings.appVersion, platform: settings.platform });
  relay.onmessage = (e) => onRelay(JSON.parse(e.data));
  relay.onclose = () => { $('status').textContent = 'Not connected. Trying again...'; setTimeout(connect, 5000); };
}

async function onRelay(m) {
  if (m.type === 'registered') {
    Host.id = m.id;
    $('address').textContent = m.id;
    $('status').textContent = 'Ready.';
    const patch = { lastId: m.id };
    if (m.deviceToken) patch.deviceToken = m.deviceToken;
    settings = await desk.call('settings:set', patch);
  } else if (m.type === 'request') {
    if (request || session) return toRelay({ type: 'answer', to: m.from, allow: false });
    request = m;
    $('request-name').textContent = m.name || 'A supporter';
    $('request-what').textContent = m.control ? 'see and control your screen' : 'see your screen';
    const sources = await desk.call('sources:list');
    $('request-screen').src = sources[0].thumbnail;
    show('request', true);
    desk.call('attention');
    desk.call('update:busy', ['request from ' + (m.name || m.from)]);
  } else if (m.type === 'signal' && session && m.from === session.peer) {
    if (m.data.sdp) await session.pc.setRemoteDescription(m.data.sdp);
    else if (m.data.candidate) await session.pc.addIceCandidate(m.data.candidate);
  } else if (m.type === 'end' && session && m.from === session.peer) end(false);
}

function answered() {
  request = null;
  show('request', false);
  desk.call('update:busy', []);
}

$('deny').onclick = () => { toRelay({ type: 'answer', to: request.from, allow: false }); answered(); };

// ---- The session ---------------------------------------------------
$('allow').onclick = async () => {
  const req = request;
  answered();
  let stream;
  try { stream = await navigator.mediaDevices.getDisplayMedia({ video: true, audio: false }); }
  catch (e) { return toRelay({ type: 'answer', to: req.from, allow: false }); }
  const track = stream.getVideoTracks()[0], st = track.getSettings();
  const started = await desk.call('session:start',
    { kind: 'screen', displayId: st.deviceId, width: st.width, height: st.height, control: !!req.control });
  const pc = new RTCPeerConnection();
  session = { peer: req.from, name: req.name || 'your supporter', pc, stream, channel: pc.createDataChannel('desk') };
  session.channel.onopen = () => toPeer({ type: 'control', on: started.control });
  session.channel.onmessage = (e) => onPeer(JSON.parse(e.data));
  session.channel.onclose = () => end(false);
  pc.addTrack(track, stream);
  pc.onicecandidate = (e) => { if (e.candidate) toRelay({ type: 'signal', to: req.from, data: { candidate: e.candidate } }); };
  pc.onconnectionstatechange = () => { if (pc.connectionState === 'failed' || pc.connectionState === 'closed') end(false); };
  track.onended = () => end(true);
  toRelay({ type: 'answer', to: req.from, allow: true });
  await pc.setLocalDescription(await pc.createOffer());
  toRelay({ type: 'signal', to: req.from, data: { sdp: pc.localDescription } });
  $('session-text').textContent = 'Sharing your screen with ' + session.name + '.';
  show('session', true);
  desk.call('indicator:show', { text: 'Sharing your screen with ' + session.name,
    endLabel: 'End', collapseLabel: '\u2013', expandLabel: 'Sharing' });
};

async function onPeer(m) {
  if (m.kind) return desk.send('input:inject', m);
  switch (m.type) {
    case 'control': toPeer({ type: 'control', on: await desk.call('session:set-control', !!m.on) }); break;
    case 'clipboard': desk.call('clipboard:write', m.text); break;
    case 'clipboard-read': toPeer({ type: 'clipboard', text: await desk.call('clipboard:read') }); break;
    case 'file-begin': case 'file-chunk': case 'file-end': case 'file-abort':
      files = files.then(() => onFile(m)); break;
    case 'end': end(false); break;
  }
}

// One file at a time: space, begin, each chunk in order, then finish or abort.
async function onFile(m) {
  try {
    if (m.type === 'file-begin') {
      if (!await desk.call('files:space', m.size)) throw new Error('not enough disk space');
      file = await desk.call('files:begin', { name: m.name, size: m.size });
    } else if (m.type === 'file-chunk') await desk.write(m.seq, m.data);
    else if (m.type === 'file-end') {
      const path = await desk.call('files:finish', file);
      file = null;
      const item = document.createElement('li'), reveal = document.createElement('button');
      item.textContent = 'Received ' + path.split(/[\\/]/).pop() + ' ';
      reveal.textContent = 'Show';
      reveal.className = 'plain';
      reveal.onclick = () => desk.call('files:reveal', path);
      item.appendChild(reveal);
      $('files').appendChild(item);
      toPeer({ type: 'file', saved: path.split(/[\\/]/).pop() });
    } else if (file !== null) { await desk.call('files:abort', file); file = null; }
  } catch (e) {
    if (file !== null) desk.call('files:abort', file);
    file = null;
    toPeer({ type: 'file', error: e.message });
  }
}

function end(tell) {
  if (!session) return;
  const s = session;
  if (tell) { toPeer({ type: 'end' }); toRelay({ type: 'end', to: s.peer }); }
  session = null;
  file = null;
  desk.call('session:end');
  desk.call('indicator:hide');
  s.pc.close();
  s.stream.getTracks().forEach((t) => t.stop());
  show('session', false);
  show('session-blocked', false);
  $('files').textContent = '';
}

// ---- Updates ---------------------------------------------------------
function showNotice(text) { $('update-text').textContent = text; show('update', true); }

function showUpdate(st) {
  if (!st || st.state === 'idle') return;
  const v = st.version;
  const text = {
    pending: 'An important update to version ' + v + ' will be installed when you are done.',
    counting: 'Updating to version ' + v + ' in ' + st.left + ' s.',
    downloading: 'Downloading version ' + v + '...',
    verifying: 'Checking version ' + v + '...',
    installing: 'Installing version ' + v + '...',
    error: 'The update to version ' + v + ' failed: ' + st.message,
  }[st.state];
  if (!text) return;
  showNotice(text);
  const lang = document.documentElement.lang, note = st.note || {};
  $('update-note').textContent = note[lang] || note[lang.split('-')[0]] || '';
  show('update-progress', st.state === 'downloading');
  if (st.state === 'downloading') $('update-progress').value = st.total ? st.received / st.total : 0;
  show('update-now', st.state === 'counting');
  show('update-retry', st.state === 'error');
}

$('update-now').onclick = () => desk.call('update:now');
$('update-retry').onclick = () => desk.call('update:retry');

// ---- RDP bridge -----------------------------------------------------
let bridgeOffer = null, bridgeSession = null;

function showBridgeOffer(offer) {
  bridgeOffer = offer;
  if (offer) $('bridge-name').textContent = offer.name;
  show('bridge-offer', !!offer);
}

function showBridgeState(st) {
  bridgeSession = st;
  if (st) $('bridge-text').textContent = 'Remote desktop: ' + st.state + (st.reason ? ' (' + st.reason + ')' : '');
  show('bridge-state', !!st);
  show('bridge-stop', !!st && st.state === 'active');
}

function answerBridge(allow) { desk.call('bridge:answer', { id: bridgeOffer.id, allow }); showBridgeOffer(null); }
$('bridge-allow').onclick = () => answerBridge(true);
$('bridge-deny').onclick = () => answerBridge(false);
$('bridge-stop').onclick = () => desk.call('bridge:stop', bridgeSession.id);

load();
