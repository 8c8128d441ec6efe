/*
 * Builds the HTML pages the daemon serves for screen viewing, each returned as one complete
 * document string with inline CSS and script. The landing page links to a publisher page and a
 * viewer page, which talk through the server's /webrtc-signal WebSocket: the publisher captures
 * the display and opens one RTCPeerConnection per viewer, sending it offers and ICE candidates,
 * and each viewer answers and plays the received stream. The publisher can also record its
 * captured audio as WebM/Opus chunks and send them over /webrtc-audio. A separate canvas page
 * draws binary JPEG frames pushed over /stream. The only server-side inputs are the port and the
 * two audio flags, which are fixed into the markup when a page is rendered.
 */
namespace Dramenex.Daemon.Screen;

/// <summary>
/// Stateless holder of page builders; each call builds a new string, and the only values
/// interpolated are an int and fixed literals chosen from booleans, so no HTML or script escaping
/// is done here.
/// </summary>
internal static class ScreenHtmlTemplates
{
    /// <summary>
    /// The $$ raw string makes single braces in the CSS literal, so only {{httpPort}} is
    /// substituted; port 8080 renders as &lt;code&gt;8080&lt;/code&gt;. The port appears only as
    /// text, because the publisher and viewer links are relative and follow whatever host and
    /// scheme the browser used.
    /// </summary>
    public static string Landing(int httpPort) => $$"""
        <!DOCTYPE html>
        <html>
        <head>
        <meta charset="utf-8">
        <meta name="viewport" content="width=device-width, initial-scale=1.0">
        <title>Dramenex Screen (WebRTC)</title>
        <style>
          :root { color-scheme: dark; }
          body { margin: 0; background: #0f1115; color: #d9e1ee; font: 15px/1.5 system-ui, sans-serif; }
          .wrap { max-width: 900px; margin: 40px auto; padding: 0 20px; }
          .card { background: #171a21; border: 1px solid #2a3040; border-radius: 12px; padding: 18px; margin-bottom: 16px; }
          h1 { margin: 0 0 8px; font-size: 28px; }
          h2 { margin: 0 0 8px; font-size: 18px; }
          code { background: #0f1115; border: 1px solid #2a3040; border-radius: 6px; padding: 2px 6px; }
          a { color: #7bc4ff; text-decoration: none; }
          a:hover { text-decoration: underline; }
        </style>
        </head>
        <body>
          <div class="wrap">
            <h1>Dramenex Screen (WebRTC)</h1>
            <div class="card">
              <h2>Step 1: Start sharing on this computer</h2>
              <p><a href="/webrtc/publish">Open Publisher Page</a> and click <strong>Start Sharing</strong>.</p>
            </div>
            <div class="card">
              <h2>Step 2: View from another device</h2>
              <p>Open <a href="/webrtc/view">Viewer Page</a> on your phone/tablet/other browser.</p>
            </div>
            <div class="card">
              <h2>Notes</h2>
              <p>This mode does not require VNC server processes. It uses browser WebRTC signaling over this server on port <code>{{httpPort}}</code>.</p>
            </div>
          </div>
        </body>
        </html>
        """;

    /// <summary>
    /// The flags set only the initial state of the Audio and Ingest checkboxes; both are locked
    /// while sharing. Viewers announced before capture starts are parked in pendingViewers and
    /// receive offers once a stream exists. Stopping closes every peer but moves its viewer id back
    /// into pendingViewers, so pressing Start again re-offers to the same viewers without them
    /// rejoining. A peer whose state reaches failed, closed or disconnected is closed and removed
    /// from the map. A later viewer-joined for that id then builds a new one, while a repeat for a
    /// live id is ignored.
    /// </summary>
    public static string Publisher(bool captureAudio, bool audioIngest)
    {
        // Yields the bare checked attribute when true; when false, the input tag renders without
        // it, so the box starts unticked.
        var audioCheck     = captureAudio ? "checked" : "";
        // Same attribute choice for the Ingest box, which gates whether captured audio is also
        // recorded and uploaded.
        var ingestCheck    = audioIngest  ? "checked" : "";
        // JavaScript boolean literal for the script, which assigns it to audioToggle.checked; the
        // attribute and the script therefore both carry the same flag.
        var initAudioJs    = captureAudio ? "true"    : "false";
        // Matching literal for ingestToggle.checked. startAudioIngestIfNeeded reads the live
        // checkbox, not this value, so a user change before Start still takes effect.
        var initIngestJs   = audioIngest  ? "true"    : "false";

        // Four {{...}} holes are substituted here; single braces in the CSS and in the JavaScript
        // object literals and blocks stay literal because of the $$ prefix. Audio ingest runs only
        // when Ingest is ticked, the captured stream has at least one audio track and
        // MediaRecorder exists. The recorder's 10000 ms timeslice emits a chunk about every ten
        // seconds, and chunks arriving while the ingest socket is not open are dropped rather than
        // queued. Closing the signaling socket calls stopSharing, so capture, recording and every
        // peer end together. Ending the captured video track from the browser's own controls does
        // the same through track.onended.
        return $$"""
            <!DOCTYPE html>
            <html>
            <head>
            <meta charset="utf-8">
            <meta name="viewport" content="width=device-width, initial-scale=1.0">
            <title>Dramenex WebRTC Publisher</title>
            <style>
              :root { color-scheme: dark; }
              body { margin: 0; background: #0f1115; color: #d9e1ee; font: 14px/1.4 system-ui, sans-serif; }
              .toolbar { display: flex; gap: 10px; align-items: center; padding: 12px; border-bottom: 1px solid #2a3040; background: #171a21; flex-wrap: wrap; }
              button { border: 1px solid #3a4358; background: #202636; color: #d9e1ee; border-radius: 8px; padding: 8px 12px; cursor: pointer; }
              button:hover { background: #2a3348; }
              button:disabled { opacity: 0.5; cursor: default; }
              .check { display: inline-flex; gap: 6px; align-items: center; color: #b8c5dc; user-select: none; }
              .check input { accent-color: #5ac8fa; }
              #status { color: #9fb0cd; }
              video { width: 100vw; height: calc(100vh - 58px); object-fit: contain; background: #000; display: block; }
            </style>
            </head>
            <body>
              <div class="toolbar">
                <button id="startBtn">Start Sharing</button>
                <button id="stopBtn" disabled>Stop Sharing</button>
                <label class="check"><input id="audioToggle" type="checkbox" {{audioCheck}}> Audio</label>
                <label class="check"><input id="ingestToggle" type="checkbox" {{ingestCheck}}> Ingest</label>
                <span id="status">Disconnected</span>
              </div>
              <video id="preview" autoplay muted playsinline></video>
              <script>
                const statusEl      = document.getElementById('status');
                const startBtn      = document.getElementById('startBtn');
                const stopBtn       = document.getElementById('stopBtn');
                const audioToggle   = document.getElementById('audioToggle');
                const ingestToggle  = document.getElementById('ingestToggle');
                const preview       = document.getElementById('preview');
                audioToggle.checked  = {{initAudioJs}};
                ingestToggle.checked = {{initIngestJs}};

                const wsProtocol = location.protocol === 'https:' ? 'wss:' : 'ws:';
                const ws = new WebSocket(wsProtocol + '//' + location.host + '/webrtc-signal');
                const peers = new Map();
                const pendingViewers = new Set();
                let stream = null;
                let audioIngestWs = null;
                let audioRecorder = null;

                function setStatus(text) { statusEl.textContent = text; }

                function makePeer(viewerId) {
                  if (!stream) { pendingViewers.add(viewerId); return; }
                  if (peers.has(viewerId)) return;

                  const pc = new RTCPeerConnection({ iceServers: [{ urls: 'stun:stun.l.google.com:19302' }] });
                  peers.set(viewerId, pc);
                  for (const track of stream.getTracks()) pc.addTrack(track, stream);

                  pc.onicecandidate = (event) => {
                    if (event.candidate) ws.send(JSON.stringify({ type: 'candidate', viewerId, candidate: event.candidate }));
                  };
                  pc.onconnectionstatechange = () => {
                    const state = pc.connectionState;
                    if (state === 'failed' || state === 'closed' || state === 'disconnected') {
                      pc.close(); peers.delete(viewerId);
                    }
                  };

                  pc.createOffer()
                    .then((offer) => pc.setLocalDescription(offer))
                    .then(() => ws.send(JSON.stringify({ type: 'offer', viewerId, sdp: pc.localDescription })))
                    .catch((err) => { console.error(err); pc.close(); peers.delete(viewerId); });
                }

                async function startSharing() {
                  if (stream) return;
                  try {
                    const wantsAudio = !!audioToggle.checked;
                    stream = await navigator.mediaDevices.getDisplayMedia({
                      video: { frameRate: { ideal: 30, max: 60 } },
                      audio: wantsAudio,
                    });
                    preview.srcObject = stream;
                    startBtn.disabled         = true;
                    stopBtn.disabled          = false;
                    audioToggle.disabled      = true;
                    ingestToggle.disabled     = true;
                    setStatus('Sharing started');

                    stream.getVideoTracks().forEach((track) => { track.onended = () => stopSharing(); });
                    startAudioIngestIfNeeded();
                    for (const viewerId of Array.from(pendingViewers)) {
                      pendingViewers.delete(viewerId);
                      makePeer(viewerId);
                    }
                  } catch (err) {
                    console.error(err);
                    setStatus('Screen capture rejected or unavailable');
                  }
                }

                function startAudioIngestIfNeeded() {
                  if (!stream || !ingestToggle.checked) return;
                  const audioTracks = stream.getAudioTracks();
                  if (audioTracks.length === 0 || typeof MediaRecorder === 'undefined') return;
                  try {
                    audioIngestWs = new WebSocket(wsProtocol + '//' + location.host + '/webrtc-audio');
                    audioIngestWs.binaryType = 'arraybuffer';
                    const audioStream = new MediaStream(audioTracks);
                    audioRecorder = new MediaRecorder(audioStream, { mimeType: 'audio/webm;codecs=opus' });
                    audioRecorder.ondataavailable = async (event) => {
                      if (event.data && event.data.size > 0 && audioIngestWs && audioIngestWs.readyState === WebSocket.OPEN) {
                        audioIngestWs.send(await event.data.arrayBuffer());
                      }
                    };
                    audioRecorder.start(10000);
                  } catch (err) {
                    console.warn('Audio ingest unavailable', err);
                  }
                }

                function stopSharing() {
                  if (audioRecorder && audioRecorder.state !== 'inactive') {
                    try { audioRecorder.stop(); } catch (_) {}
                  }
                  audioRecorder = null;
                  if (audioIngestWs) { try { audioIngestWs.close(); } catch (_) {} }
                  audioIngestWs = null;
                  if (stream) { for (const track of stream.getTracks()) track.stop(); }
                  stream = null;
                  preview.srcObject        = null;
                  startBtn.disabled        = false;
                  stopBtn.disabled         = true;
                  audioToggle.disabled     = false;
                  ingestToggle.disabled    = false;
                  pendingViewers.clear();
                  for (const [viewerId, pc] of peers) { try { pc.close(); } catch (_) {} pendingViewers.add(viewerId); }
                  peers.clear();
                  setStatus('Sharing stopped');
                }

                ws.onopen = () => { ws.send(JSON.stringify({ type: 'join', role: 'publisher' })); setStatus('Connected to signaling'); };
                ws.onmessage = async (event) => {
                  try {
                    const msg = JSON.parse(event.data);
                    if (msg.type === 'viewer-joined') { makePeer(msg.viewerId); return; }
                    if (msg.type === 'viewer-left') { pendingViewers.delete(msg.viewerId); const pc = peers.get(msg.viewerId); if (pc) { try { pc.close(); } catch (_) {} peers.delete(msg.viewerId); } return; }
                    if (msg.type === 'answer') { const pc = peers.get(msg.viewerId); if (pc && msg.sdp) await pc.setRemoteDescription(msg.sdp); return; }
                    if (msg.type === 'candidate') { const pc = peers.get(msg.viewerId); if (pc && msg.candidate) await pc.addIceCandidate(msg.candidate); return; }
                  } catch (err) { console.error(err); }
                };
                ws.onclose = () => { setStatus('Signaling disconnected'); stopSharing(); };

                startBtn.addEventListener('click', startSharing);
                stopBtn.addEventListener('click', stopSharing);
              </script>
            </body>
            </html>
            """;
    }

    /// <summary>
    /// Plain raw string with no $ prefix, so nothing is interpolated and every brace is literal.
    /// Each binary WebSocket message is treated as one complete JPEG: it is wrapped in a Blob and
    /// loaded as an image. The canvas is resized to that image's dimensions before drawing, so
    /// frames of any size display correctly. The object URL is revoked once the image has drawn. On
    /// every close the page shows a notice and reconnects after 2000 ms with no retry limit. The
    /// page never sends anything on the socket.
    /// </summary>
    public static string Stream() => """
        <!DOCTYPE html>
        <html>
        <head>
        <meta charset="utf-8">
        <meta name="viewport" content="width=device-width, initial-scale=1.0, maximum-scale=1.0, user-scalable=no">
        <title>Dramenex Screen</title>
        <style>
          * { margin: 0; padding: 0; box-sizing: border-box; }
          html, body { width: 100%; height: 100%; overflow: hidden; background: #000; }
          canvas { width: 100%; height: 100%; object-fit: contain; }
          #status {
            position: fixed; top: 0; left: 0; right: 0;
            padding: 8px 16px; background: rgba(0,0,0,0.8);
            color: #aaa; font: 13px/1.4 system-ui, sans-serif;
            z-index: 10; transition: opacity 0.3s;
          }
          #status.connected { opacity: 0; pointer-events: none; }
        </style>
        </head>
        <body>
        <div id="status">Connecting...</div>
        <canvas id="screen"></canvas>
        <script>
        const status = document.getElementById('status');
        const canvas = document.getElementById('screen');
        const ctx = canvas.getContext('2d');

        const wsUrl = (location.protocol === 'https:' ? 'wss:' : 'ws:') + '//' + location.host + '/stream';
        let ws;

        function connect() {
          ws = new WebSocket(wsUrl);
          ws.binaryType = 'arraybuffer';

          ws.onopen = () => {
            status.textContent = 'Connected';
            status.classList.add('connected');
          };

          ws.onclose = () => {
            status.textContent = 'Disconnected — reconnecting...';
            status.classList.remove('connected');
            setTimeout(connect, 2000);
          };

          ws.onmessage = (e) => {
            const blob = new Blob([e.data], { type: 'image/jpeg' });
            const url = URL.createObjectURL(blob);
            const img = new Image();
            img.onload = () => {
              canvas.width = img.width;
              canvas.height = img.height;
              ctx.drawImage(img, 0, 0);
              URL.revokeObjectURL(url);
            };
            img.src = url;
          };
        }

        connect();
        </script>
        </body>
        </html>
        """;

    /// <summary>
    /// Joins signaling as a viewer and stores the viewerId from the server's joined reply, which it
    /// attaches to its answer and candidate messages. Every offer goes through createPeer, which
    /// closes any earlier connection, so a publisher restart that re-offers replaces the old peer.
    /// The answer is created only after the remote description is set, as WebRTC requires.
    /// Candidates that arrive before any peer exists are ignored. Server status messages replace
    /// the status text. When the signaling socket closes, the peer is closed and cleared, and
    /// unlike the JPEG stream page there is no automatic reconnect.
    /// </summary>
    public static string Viewer() => """
        <!DOCTYPE html>
        <html>
        <head>
        <meta charset="utf-8">
        <meta name="viewport" content="width=device-width, initial-scale=1.0">
        <title>Dramenex WebRTC Viewer</title>
        <style>
          :root { color-scheme: dark; }
          html, body { margin: 0; width: 100%; height: 100%; background: #000; color: #d9e1ee; font: 14px/1.4 system-ui, sans-serif; }
          #status { position: fixed; top: 0; left: 0; right: 0; padding: 8px 12px; background: rgba(0,0,0,0.65); z-index: 10; color: #a9b8d1; }
          #video { width: 100%; height: 100%; object-fit: contain; }
        </style>
        </head>
        <body>
          <div id="status">Connecting...</div>
          <video id="video" autoplay playsinline></video>
          <script>
            const statusEl = document.getElementById('status');
            const video    = document.getElementById('video');
            const wsProtocol = location.protocol === 'https:' ? 'wss:' : 'ws:';
            const ws = new WebSocket(wsProtocol + '//' + location.host + '/webrtc-signal');
            let viewerId = null;
            let pc = null;

            function setStatus(text) { statusEl.textContent = text; }

            function createPeer() {
              if (pc) { try { pc.close(); } catch (_) {} }
              pc = new RTCPeerConnection({ iceServers: [{ urls: 'stun:stun.l.google.com:19302' }] });
              pc.ontrack = (event) => { if (event.streams && event.streams[0]) { video.srcObject = event.streams[0]; setStatus('Streaming'); } };
              pc.onicecandidate = (event) => { if (event.candidate && viewerId) ws.send(JSON.stringify({ type: 'candidate', viewerId, candidate: event.candidate })); };
              pc.onconnectionstatechange = () => { const state = pc.connectionState; if (state === 'disconnected' || state === 'failed' || state === 'closed') setStatus('Disconnected'); };
            }

            ws.onopen = () => { ws.send(JSON.stringify({ type: 'join', role: 'viewer' })); setStatus('Waiting for publisher...'); };
            ws.onmessage = async (event) => {
              try {
                const msg = JSON.parse(event.data);
                if (msg.type === 'joined' && msg.role === 'viewer') { viewerId = msg.viewerId; return; }
                if (msg.type === 'status' && msg.message) { setStatus(msg.message); return; }
                if (msg.type === 'offer' && msg.sdp) {
                  createPeer();
                  await pc.setRemoteDescription(msg.sdp);
                  const answer = await pc.createAnswer();
                  await pc.setLocalDescription(answer);
                  ws.send(JSON.stringify({ type: 'answer', viewerId, sdp: pc.localDescription }));
                  setStatus('Negotiating...');
                  return;
                }
                if (msg.type === 'candidate' && msg.candidate && pc) { await pc.addIceCandidate(msg.candidate); return; }
              } catch (err) { console.error(err); }
            };
            ws.onclose = () => { setStatus('Signaling disconnected'); if (pc) { try { pc.close(); } catch (_) {} } pc = null; };
          </script>
        </body>
        </html>
        """;
}
