/*
 * Bridges tunnel frames from peer devices to HTTP calls against a local base URL and returns each
 * response as frames. HandlePeerData parses incoming bytes. A Req frame creates an Exchange keyed
 * by device and request id, and later Chunk frames for that key feed the exchange's body channel,
 * which RequestBodyStream reads as the outgoing HTTP content. Every outbound frame goes through
 * SendFrameAsync into one of three queues, and a single send loop drains them, so sends to the
 * peer never overlap. The shutdown token is linked into every exchange, which lets DisposeAsync
 * cancel all in-flight work at once.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Threading.Channels;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

// Tunnel bridge — server side. Each Req frame from a peer device becomes an HTTP request to the
// local control plane; the response is streamed back as Res / Chunk|Sse / End, or Err.
// Every request runs as its own exchange, so SSE streaming never blocks other requests.
// Request bodies are incremental: the local HttpRequestMessage reads from a channel fed by
// incoming Chunk frames, so uploads stream into the control plane without buffering the
// whole body here.
namespace Dramenex.Daemon.Tunnel;

public sealed class TunnelBridge : IAsyncDisposable
{
	/// <summary>
	/// Pairs a frame with its target device so one send loop can serve every device.
	/// </summary>
	private sealed record OutboundFrame(string DeviceId, TunnelFrame Frame);

	private readonly ITunnelDataChannel _peer;
	private readonly Uri _localBaseUrl;
	private readonly Func<HttpClient> _httpClientFactory;
	private readonly ILogger<TunnelBridge> _logger;
	/// <summary>
	/// Keyed by device plus request id, so different devices may reuse the same id. Entries leave
	/// through RunAsync's finally, HandlePeerClosed or DisposeAsync.
	/// </summary>
	private readonly ConcurrentDictionary<(string DeviceId, string Id), Exchange> _exchanges = new();
	/// <summary>
	/// The control queue only ever holds Res frames. The send loop drains control first, then
	/// priority, then regular.
	/// </summary>
	private readonly ConcurrentQueue<OutboundFrame> _controlOutbound = new();
	private readonly ConcurrentQueue<OutboundFrame> _priorityOutbound = new();
	private readonly ConcurrentQueue<OutboundFrame> _regularOutbound = new();
	/// <summary>
	/// Counts frames queued across all three queues. Each enqueue releases it once and the send
	/// loop waits once per frame.
	/// </summary>
	private readonly SemaphoreSlim _outboundSignal = new(0);
	/// <summary>
	/// Bounds the regular queue to 8 frames. A regular producer waits in SendFrameAsync until the
	/// loop dequeues one, which slows body pumping to the peer's pace. The control and priority
	/// queues have no bound.
	/// </summary>
	private readonly SemaphoreSlim _regularOutboundSlots = new(RegularOutboundCapacity, RegularOutboundCapacity);
	private readonly Task _sendLoop;
	private readonly CancellationTokenSource _shutdown = new();
	private volatile bool _disposed;
	private const int RegularOutboundCapacity = 8;
	/// <summary>
	/// Response bodies whose declared Content-Length is between 0 and 2,097,152 bytes take the
	/// priority queue. An absent length never qualifies.
	/// </summary>
	private const long PriorityResponseMaxBytes = 2 * 1024 * 1024;
	/// <summary>
	/// Filtered from both forwarded requests and relayed responses. Host is included so the peer's
	/// value is dropped, and BuildRequest sets its own.
	/// </summary>
	private static readonly HashSet<string> HopByHopHeaders = new(StringComparer.OrdinalIgnoreCase)
	{
		"Connection", "Keep-Alive", "Proxy-Authenticate", "Proxy-Authorization",
		"Proxy-Connection", "TE", "Trailer", "Transfer-Encoding", "Upgrade", "Host",
	};

	/// <summary>
	/// Subscribes to the peer and starts the send loop before returning, so the bridge handles
	/// traffic as soon as it exists.
	/// </summary>
	private TunnelBridge(ITunnelDataChannel peer, Uri localBaseUrl, Func<HttpClient> httpClientFactory, ILogger<TunnelBridge>? logger = null)
	{
		_peer = peer ?? throw new ArgumentNullException(nameof(peer));
		_localBaseUrl = localBaseUrl ?? throw new ArgumentNullException(nameof(localBaseUrl));
		if (!_localBaseUrl.IsAbsoluteUri)
		{
			throw new ArgumentException("localBaseUrl must be an absolute URI.", nameof(localBaseUrl));
		}

		_httpClientFactory = httpClientFactory ?? throw new ArgumentNullException(nameof(httpClientFactory));
		_logger = logger ?? NullLogger<TunnelBridge>.Instance;

		_peer.OnPeerData += HandlePeerData;
		_peer.OnPeerClosed += HandlePeerClosed;
		_sendLoop = Task.Run(SendLoopAsync);
	}
	public static TunnelBridge CreateProtected(ITunnelDataChannel peer, Uri localBaseUrl, Func<HttpClient> httpClientFactory, ILogger<TunnelBridge>? logger = null) =>
		new(peer, localBaseUrl, httpClientFactory, logger);
	/// <summary>
	/// Sets the flag first so that peer handlers and SendFrameAsync stop accepting work. It then
	/// cancels shutdown, which cancels every exchange's linked token and ends the send loop's wait.
	/// Frames still queued at that point may never be sent.
	/// </summary>
	public async ValueTask DisposeAsync()
	{
		if (_disposed)
		{
			return;
		}

		_disposed = true;
		_peer.OnPeerData -= HandlePeerData;
		_peer.OnPeerClosed -= HandlePeerClosed;
		try { await _shutdown.CancelAsync().ConfigureAwait(false); } catch { }
		foreach (var key in _exchanges.Keys.ToArray())
		{
			if (_exchanges.TryRemove(key, out var exchange))
			{
				exchange.Cancel();
			}
		}

		try { await _sendLoop.ConfigureAwait(false); } catch (OperationCanceledException) { }
		_shutdown.Dispose();
	}


	// ---- peer input ------------------------------------------------------------------

	private void HandlePeerData(string deviceId, byte[] data)
	{
		if (_disposed)
		{
			return;
		}

		if (!TunnelProtocol.TryParse(data, out var frame))
		{
			_logger.LogDebug("Dropping unparseable tunnel frame from {Device} ({Bytes} bytes).", deviceId, data.Length);
			return;
		}

		switch (frame)
		{
			case ReqFrame req:
				StartExchange(deviceId, req);
				break;
			case ChunkFrame chunk:
				if (_exchanges.TryGetValue((deviceId, chunk.Id), out var target))
				{
					target.OnRequestChunk(chunk);
				}

				break;
			case CancelFrame cancel:
				if (_exchanges.TryGetValue((deviceId, cancel.Id), out var exchange))
				{
					_logger.LogDebug("Peer {Device} cancelled exchange {Id}.", deviceId, cancel.Id);
					exchange.Cancel();
				}

				break;
		}
	}

	/// <summary>
	/// Cancels only this device's exchanges. Their RunAsync finally later calls RemoveExchange,
	/// which is then a no-op.
	/// </summary>
	private void HandlePeerClosed(string deviceId)
	{
		foreach (var key in _exchanges.Keys.ToArray())
		{
			if (key.DeviceId == deviceId && _exchanges.TryRemove(key, out var exchange))
			{
				exchange.Cancel();
			}
		}
	}

	// ---- exchanges -------------------------------------------------------------------

	private void StartExchange(string deviceId, ReqFrame req)
	{
		// The exchange is built before TryAdd so the check and the insert happen as one atomic
		// step. A losing duplicate is disposed and never run.
		var exchange = new Exchange(this, deviceId, req);
		if (!_exchanges.TryAdd((deviceId, req.Id), exchange))
		{
			// Duplicate id from the same device — refuse without disturbing the running one.
			_ = SendFrameAsync(deviceId, new ErrFrame(req.Id, "duplicate request id"), _shutdown.Token);
			exchange.Dispose();
			return;
		}

		// Not awaited, because RunAsync catches its own failures and removes itself from the map.
		_ = exchange.RunAsync();
	}

	private void RemoveExchange(string deviceId, string id) => _exchanges.TryRemove((deviceId, id), out _);

	/// <summary>
	/// Routes a frame to a queue. Res frames always go to control and never wait, whatever the
	/// priority flag says. Regular frames wait for a slot, and if the token is cancelled during
	/// that wait the frame is dropped silently.
	/// </summary>
	private async ValueTask SendFrameAsync(
		string deviceId,
		TunnelFrame frame,
		CancellationToken cancellationToken,
		bool priority = false)
	{
		if (_disposed)
		{
			return;
		}

		var outbound = new OutboundFrame(deviceId, frame);
		if (frame is ResFrame)
		{
			_controlOutbound.Enqueue(outbound);
			_outboundSignal.Release();
			return;
		}

		if (priority)
		{
			_priorityOutbound.Enqueue(outbound);
			_outboundSignal.Release();
			return;
		}

		try
		{
			await _regularOutboundSlots.WaitAsync(cancellationToken).ConfigureAwait(false);
		}
		catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
		{
			return;
		}

		// Disposal can happen while this call is waiting. The slot is handed back so the count
		// stays matched to the queue.
		if (_disposed)
		{
			_regularOutboundSlots.Release();
			return;
		}

		_regularOutbound.Enqueue(outbound);
		_outboundSignal.Release();
	}

	/// <summary>
	/// Runs until shutdown is cancelled. A Send that throws is logged and its frame is dropped, and
	/// the loop carries on.
	/// </summary>
	private async Task SendLoopAsync()
	{
		try
		{
			while (true)
			{
				await _outboundSignal.WaitAsync(_shutdown.Token).ConfigureAwait(false);
				if (!_controlOutbound.TryDequeue(out var outbound) &&
					!_priorityOutbound.TryDequeue(out outbound))
				{
					// Only dequeuing a regular frame frees a slot. Control and priority frames
					// never took one.
					if (!_regularOutbound.TryDequeue(out outbound))
					{
						continue;
					}

					_regularOutboundSlots.Release();
				}

				if (outbound is not null)
				{
					try
					{
						_peer.Send(outbound.DeviceId, TunnelProtocol.Serialize(outbound.Frame));
					}
					catch (Exception exception)
					{
						_logger.LogDebug(
							exception,
							"Failed to send {Frame} for {Id} to {Device}.",
							outbound.Frame.T,
							outbound.Frame.Id,
							outbound.DeviceId);
					}
				}
			}
		}
		catch (OperationCanceledException) when (_shutdown.IsCancellationRequested)
		{
		}
	}

	/// <summary>
	/// One request/response exchange. Lifecycle: build a local HttpRequestMessage (whose
	/// request-body stream is fed from incoming Chunk frames), send it with
	/// ResponseHeadersRead, then either pump the body out sequentially (chunk/end) or relay
	/// SSE-framed bytes. Always ends with End or Err unless the peer cancelled first.
	/// </summary>
	private sealed class Exchange : IDisposable
	{
		private readonly TunnelBridge _bridge;
		private readonly string _deviceId;
		private readonly ReqFrame _req;
		/// <summary>
		/// Linked to the bridge's shutdown token, so disposing the bridge cancels this exchange
		/// too.
		/// </summary>
		private readonly CancellationTokenSource _cts;
		private readonly Channel<ChunkFrame>? _requestBody;
		/// <summary>
		/// Set to 1 by the first SendTerminalAsync through Interlocked.Exchange, so at most one
		/// terminal step runs.
		/// </summary>
		private int _terminated;

		public Exchange(TunnelBridge bridge, string deviceId, ReqFrame req)
		{
			_bridge = bridge;
			_deviceId = deviceId;
			_req = req;
			_cts = CancellationTokenSource.CreateLinkedTokenSource(bridge._shutdown.Token);
			// Only requests that declare a body get a channel. The peer-event handler is its one
			// writer and RequestBodyStream its one reader.
			_requestBody = req.HasBody
				? Channel.CreateUnbounded<ChunkFrame>(new UnboundedChannelOptions
				{
					SingleReader = true,
					SingleWriter = true,
				})
				: null;
		}

		/// <summary>
		/// Once SendTerminalAsync or Dispose has completed the writer, TryWrite returns false and
		/// late chunks are dropped.
		/// </summary>
		public void OnRequestChunk(ChunkFrame chunk) => _requestBody?.Writer.TryWrite(chunk);

		public void Cancel()
		{
			try { _cts.Cancel(); } catch (ObjectDisposedException) { }
		}

		/// <summary>
		/// Sends Res, then the body frames, then End. If its own token is cancelled it sends no
		/// frame and only marks itself terminated. Any other failure becomes an Err carrying the
		/// exception message. The finally always removes the map entry and disposes the token
		/// source.
		/// </summary>
		public async Task RunAsync()
		{
			var ct = _cts.Token;
			HttpResponseMessage? response = null;

			try
			{
				var httpClient = _bridge._httpClientFactory();
				using var request = BuildRequest();
				response = await httpClient
					.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct)
					.ConfigureAwait(false);

				var (status, headers, isSse) = InspectResponse(response);
				await _bridge.SendFrameAsync(_deviceId, new ResFrame(_req.Id, status, headers), ct).ConfigureAwait(false);

				// For example, a Content-Length of 1,000,000 is prioritized, while 3,000,000 or a
				// missing length uses the regular queue.
				var prioritizeBody = response.Content.Headers.ContentLength is >= 0 and
					<= PriorityResponseMaxBytes;
				if (isSse)
				{
					await PumpSseAsync(response, ct).ConfigureAwait(false);
				}
				else
				{
					await PumpBodyAsync(response, ct, prioritizeBody).ConfigureAwait(false);
				}

				await SendTerminalAsync(new EndFrame(_req.Id), ct, prioritizeBody).ConfigureAwait(false);
			}
			catch (OperationCanceledException) when (ct.IsCancellationRequested)
			{
				_bridge._logger.LogDebug("Exchange {Id} for {Device} cancelled.", _req.Id, _deviceId);
				await SendTerminalAsync(null, CancellationToken.None).ConfigureAwait(false);
			}
			catch (Exception exception)
			{
				_bridge._logger.LogDebug(exception, "Exchange {Id} for {Device} failed.", _req.Id, _deviceId);
				await SendTerminalAsync(new ErrFrame(_req.Id, exception.Message), ct).ConfigureAwait(false);
			}
			finally
			{
				response?.Dispose();
				_bridge.RemoveExchange(_deviceId, _req.Id);
				Dispose();
			}
		}

		private HttpRequestMessage BuildRequest()
		{
			var baseUri = new Uri(_bridge._localBaseUrl, _req.Path.StartsWith('/') ? _req.Path[1..] : _req.Path);
			if (!_bridge._localBaseUrl.IsBaseOf(baseUri))
			{
				throw new InvalidOperationException("Request path is outside the local control plane.");
			}
			var request = new HttpRequestMessage(new HttpMethod(_req.Method), baseUri);
			// Collected apart because request.Headers refuses content headers. These are applied
			// only when a body exists, so a bodiless request drops them.
			var requestContentHeaders = new List<KeyValuePair<string, string>>();
			foreach (var (name, value) in _req.Headers)
			{
				if (HopByHopHeaders.Contains(name))
				{
					continue;
				}

				// Content headers belong on HttpContent; anything else is a request header.
				if (IsContentHeader(name))
				{
					requestContentHeaders.Add(new KeyValuePair<string, string>(name, value));
				}
				else
				{
					request.Headers.TryAddWithoutValidation(name, value);
				}
			}

			// Address the local listener.
			request.Headers.Host = _bridge._localBaseUrl.Authority;

			if (_req.HasBody)
			{
				// Reads are cancelled with this exchange, so a Cancel frame or peer close stops a
				// waiting upload.
				var content = new StreamContent(new RequestBodyStream(_requestBody!.Reader, _cts.Token));
				foreach (var (name, value) in requestContentHeaders)
				{
					content.Headers.TryAddWithoutValidation(name, value);
				}

				request.Content = content;
			}

			return request;
		}

		/// <summary>
		/// Multi-value headers are joined with ", ". A content header overwrites a same-named
		/// response header in the case-insensitive map. SSE detection compares only the media type,
		/// so parameters such as charset don't matter.
		/// </summary>
		private static (int Status, Dictionary<string, string> Headers, bool Sse) InspectResponse(
			HttpResponseMessage response)
		{
			var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			foreach (var pair in response.Headers)
			{
				if (!HopByHopHeaders.Contains(pair.Key))
				{
					headers[pair.Key] = string.Join(", ", pair.Value);
				}
			}

			foreach (var pair in response.Content.Headers)
			{
				if (!HopByHopHeaders.Contains(pair.Key))
				{
					headers[pair.Key] = string.Join(", ", pair.Value);
				}
			}

			var isSse = string.Equals(
				response.Content.Headers.ContentType?.MediaType,
				"text/event-stream",
				StringComparison.OrdinalIgnoreCase);
			return ((int)response.StatusCode, headers, isSse);
		}

		/// <summary>
		/// Keeps one filled buffer pending so the final data chunk carries End=true. An empty body
		/// is the only case that sends an empty End chunk. For example, a 71,680-byte body fills
		/// 32,768, 32,768, then 6,144 bytes. That yields seq 0 and 1 as non-final chunks and seq 2
		/// holding the last 6,144 bytes with End.
		/// </summary>
		private async Task PumpBodyAsync(HttpResponseMessage response, CancellationToken ct, bool prioritize)
		{
			await using var stream = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
			const int BufferSize = 32 * 1024;
			// Two buffers alternate because the pending buffer must survive while the next one
			// fills. Rented arrays may be larger than requested, so BufferSize is passed
			// explicitly.
			var bufferA = ArrayPool<byte>.Shared.Rent(BufferSize);
			var bufferB = ArrayPool<byte>.Shared.Rent(BufferSize);
			try
			{
				var seq = 0;
				byte[]? pending = null;
				var pendingLength = 0;
				var useA = true;
				while (true)
				{
					var buffer = useA ? bufferA : bufferB;
					useA = !useA;
					var read = await FillAsync(stream, buffer, BufferSize, ct).ConfigureAwait(false);
					if (read == 0)
					{
						if (pending is null)
						{
							await _bridge.SendFrameAsync(
									_deviceId,
									new ChunkFrame(_req.Id, seq, string.Empty, End: true),
									ct,
									prioritize)
								.ConfigureAwait(false);
						}
						else
						{
							await _bridge.SendFrameAsync(
									_deviceId,
									MakeChunk(seq, pending, pendingLength, end: true),
									ct,
									prioritize)
								.ConfigureAwait(false);
						}

						return;
					}

					if (pending is not null)
					{
						await _bridge
							.SendFrameAsync(
								_deviceId,
								MakeChunk(seq++, pending, pendingLength, end: false),
								ct,
								prioritize)
							.ConfigureAwait(false);
					}

					pending = buffer;
					pendingLength = read;
				}
			}
			finally
			{
				ArrayPool<byte>.Shared.Return(bufferA);
				ArrayPool<byte>.Shared.Return(bufferB);
			}
		}

		/// <summary>
		/// Encodes only the first length bytes, since the rest of a rented buffer may hold stale
		/// data.
		/// </summary>
		private ChunkFrame MakeChunk(int seq, byte[] buffer, int length, bool end) =>
			new(
				_req.Id,
				seq,
				TunnelProtocol.EncodeBase64(buffer.AsSpan(0, length)),
				End: end);

		/// <summary>
		/// Each read is forwarded at once as its own Sse frame, so events are not held back waiting
		/// for a full buffer. Frame boundaries follow read sizes, not event boundaries, and the
		/// frames use the regular, bounded queue.
		/// </summary>
		private async Task PumpSseAsync(HttpResponseMessage response, CancellationToken ct)
		{
			await using var stream = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
			var buffer = new byte[32 * 1024];
			while (!ct.IsCancellationRequested)
			{
				var read = await stream.ReadAsync(buffer.AsMemory(), ct).ConfigureAwait(false);
				if (read == 0)
				{
					break;
				}

				await _bridge
					.SendFrameAsync(_deviceId, new SseFrame(_req.Id, TunnelProtocol.EncodeBase64(buffer.AsSpan(0, read))), ct)
					.ConfigureAwait(false);
			}
		}

		/// <summary>
		/// Returns fewer than count bytes only when the stream ends. A result of 0 means the stream
		/// was already at its end.
		/// </summary>
		private static async ValueTask<int> FillAsync(Stream stream, byte[] buffer, int count, CancellationToken ct)
		{
			var total = 0;
			while (total < count)
			{
				var read = await stream.ReadAsync(buffer.AsMemory(total, count - total), ct).ConfigureAwait(false);
				if (read == 0)
				{
					break;
				}

				total += read;
			}

			return total;
		}

		/// <summary>
		/// Completing the writer here means the reader returns 0 once buffered chunks are drained.
		/// </summary>
		private async ValueTask SendTerminalAsync(
			TunnelFrame? frame,
			CancellationToken cancellationToken,
			bool priority = false)
		{
			if (Interlocked.Exchange(ref _terminated, 1) == 1)
			{
				return;
			}

			_requestBody?.Writer.TryComplete();
			if (frame is not null)
			{
				await _bridge.SendFrameAsync(_deviceId, frame, cancellationToken, priority).ConfigureAwait(false);
			}
		}

		/// <summary>
		/// Lowercasing makes the match case-insensitive. Allow, Expires and Last-Modified are
		/// listed because HttpClient treats them as content headers.
		/// </summary>
		private static bool IsContentHeader(string name) =>
			name.ToLowerInvariant() switch
			{
				"content-type" or "content-length" or "content-encoding" or "content-language"
					or "content-location" or "content-md5" or "content-range" or "last-modified"
					or "content-disposition" or "expires" or "allow" => true,
				_ => false,
			};

		/// <summary>
		/// Completing an already completed writer is harmless. Cancel calls made after this point
		/// swallow ObjectDisposedException.
		/// </summary>
		public void Dispose()
		{
			_requestBody?.Writer.TryComplete();
			try { _cts.Dispose(); } catch { }
		}
	}

	/// <summary>
	/// A request body stream fed by incoming Chunk frames.
	/// </summary>
	private sealed class RequestBodyStream : Stream
	{
		private readonly ChannelReader<ChunkFrame> _reader;
		private readonly CancellationToken _ct;
		/// <summary>
		/// Holds the decoded chunk that has not been fully read yet. It starts empty, so the first
		/// read pulls a frame.
		/// </summary>
		private byte[] _current = [];
		private int _offset;
		private bool _ended;

		public RequestBodyStream(ChannelReader<ChunkFrame> reader, CancellationToken ct)
		{
			_reader = reader;
			_ct = ct;
		}

		public override bool CanRead => true;
		public override bool CanSeek => false;
		public override bool CanWrite => false;
		public override long Length => throw new NotSupportedException();
		public override long Position
		{
			get => throw new NotSupportedException();
			set => throw new NotSupportedException();
		}

		/// <summary>
		/// Serves bytes from the current chunk and pulls the next frame only when that chunk is
		/// exhausted. For example, a 10-byte chunk read with a 4-byte buffer returns 4, 4, then 2.
		/// Chunk sequence numbers are ignored, so bytes follow arrival order. An empty chunk makes
		/// the loop fetch again, or end if End was seen.
		/// </summary>
		public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
		{
			using var linked = CancellationTokenSource.CreateLinkedTokenSource(_ct, cancellationToken);
			var ct = linked.Token;
			while (_offset >= _current.Length)
			{
				if (_ended)
				{
					return 0;
				}

				ChunkFrame frame;
				try
				{
					// Returns false once the writer is completed and the channel is empty, which
					// marks the end of the body.
					if (!await _reader.WaitToReadAsync(ct).ConfigureAwait(false))
					{
						return 0;
					}

					if (!_reader.TryRead(out frame!))
					{
						continue;
					}
				}
				catch (ChannelClosedException)
				{
					return 0;
				}

				_current = TunnelProtocol.DecodeBase64(frame.DataB64);
				_offset = 0;
				if (frame.End)
				{
					_ended = true;
				}
			}

			var count = Math.Min(_current.Length - _offset, buffer.Length);
			_current.AsSpan(_offset, count).CopyTo(buffer.Span);
			_offset += count;
			return count;
		}

		/// <summary>
		/// Blocks the calling thread on the async path, using only the exchange's token for
		/// cancellation.
		/// </summary>
		public override int Read(byte[] buffer, int offset, int count) =>
			ReadAsync(buffer.AsMemory(offset, count), CancellationToken.None).AsTask().GetAwaiter().GetResult();
		public override void Flush() { }
		public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
		public override void SetLength(long value) => throw new NotSupportedException();
		public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
	}
}

/// <summary>
/// One ICE server entry: a list of candidate URLs sharing one optional credential pair.
/// </summary>
public sealed record TunnelIceServer(
	IReadOnlyList<string> Urls,
	string? Username = null,
	string? Credential = null);
