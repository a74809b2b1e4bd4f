using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;

namespace HikvisionDVRViewer
{
    /// <summary>
    /// RTSP proxy manager relaying DVR streams to mobile clients via SignalR.
    ///
    /// Performance:
    ///   - 32 KB read buffer, 32 KB flush threshold.
    ///   - Accumulates DVR data and sends in larger chunks to reduce
    ///     SignalR round-trips and JSON serialisation overhead.
    ///   - First 3 seconds: immediate passthrough of RTSP handshake.
    ///   - After handshake: batched accumulator flushes every 50 ms,
    ///     keeping latency low while cutting per-packet overhead.
    ///
    /// Aliveness: BytesFromDvr counter updated in the read loop.
    ///
    /// Reconnect: StartProxyAsync cancels any existing session for
    /// the same cameraId+mobileConnectionId before starting a new one,
    /// so rapid reconnects never pile up orphaned sessions.
    /// </summary>
    public class WebRtcStreamManager : IDisposable
    {
        private readonly ConcurrentDictionary<string, ProxySession> _sessions = new();
        private SignalRAlarmClient? _signalRClient;

        // ── Registered DVR targets ─────────────────────────────────────
        private readonly ConcurrentDictionary<int, DvrTarget> _cameraTargets = new();

        // ── Fallback ───────────────────────────────────────────────────
        private string _fallbackIp = string.Empty;
        private int    _fallbackPort = 554;

        // ── Performance constants ──────────────────────────────────────
        private const int  ReadBufferSize   = 32 * 1024;  // 32 KB TCP read
        private const int  FlushSizeBytes   = 32 * 1024;  // flush when accumulator reaches this
        private const int  FlushIntervalMs  = 50;         // also flush every 50 ms if data pending
        private const int  AccumulatorSize  = 65536;      // 64 KB initial accumulator
        private const double HandshakeSecs  = 3.0;        // time to pass through raw RTSP

        // ── Register / Lookup ──────────────────────────────────────────

        public void RegisterCamera(int cameraId, string dvrIp, int rtspPort = 554)
        {
            if (string.IsNullOrWhiteSpace(dvrIp)) return;
            _cameraTargets[cameraId] = new DvrTarget(dvrIp.Trim(), rtspPort);
        }

        public void UnregisterCamera(int cameraId) =>
            _cameraTargets.TryRemove(cameraId, out _);

        public void RegisterAllCameras(IEnumerable<int> cameraIds, string dvrIp,
                                       int rtspPort = 554)
        {
            foreach (var id in cameraIds)
                RegisterCamera(id, dvrIp, rtspPort);
        }

        public void SetDvrTarget(string dvrIp, int rtspPort = 554)
        {
            if (string.IsNullOrWhiteSpace(dvrIp)) return;
            var ip = dvrIp.Trim();
            // Maps camera ids 1 to 64 inclusive to the same recorder, overwriting any earlier
            // per-camera targets.
            var ids = Enumerable.Range(1, 64);
            RegisterAllCameras(ids, ip, rtspPort);
        }

        private DvrTarget? GetDvrTarget(int cameraId)
        {
            if (_cameraTargets.TryGetValue(cameraId, out var t))
                return t;
            // With no per-camera entry and an empty fallback address the start request is dropped.
            return string.IsNullOrEmpty(_fallbackIp) ? null
                : new DvrTarget(_fallbackIp, _fallbackPort);
        }

        // ── SignalR client wiring ──────────────────────────────────────

        public void SetSignalRClient(SignalRAlarmClient client)
        {
            _signalRClient = client;
            // Async void handler: exceptions from StartProxyAsync are not observed by the caller.
            client.OnRtspProxyStartRequested += async (_, req) =>
                await StartProxyAsync(req.CameraId, req.MobileConnectionId);
            client.OnRtspProxyStopRequested += (_, req) =>
                StopProxy(req.CameraId, req.MobileConnectionId);
            client.OnRtspDataFromMobile += async (_, msg) =>
            {
                if (msg.Data != null)
                    await ForwardToDvrAsync(msg.CameraId, msg.MobileConnectionId, msg.Data);
            };
            client.OnMobileDisconnected += (_, mobileConnectionId) =>
                StopAllForMobile(mobileConnectionId);
        }

        // ── TURN placeholder ───────────────────────────────────────────

        public void SetIceServersWithTurn(string host, int port = 3478,
            string user = "", string pass = "") { /* signaling only */ }

        public int ActiveStreamCount => _sessions.Count;

        // ── DvrTarget record ───────────────────────────────────────────
        private record DvrTarget(string Ip, int Port);

        // ── StartProxyAsync ────────────────────────────────────────────

        private async Task StartProxyAsync(int cameraId, string mobileConnectionId)
        {
            // Cancel and remove any existing session for this combo first.
            // This prevents orphaned read-loops when mobile reconnects.
            var key = $"{cameraId}_{mobileConnectionId}";
            // Removing first means the old pump's finally finds nothing or a later entry under
            // this key, which it leaves in place; the 100 ms delay is a fixed wait, not a
            // guarantee the old loop has exited.
            if (_sessions.TryRemove(key, out var existing))
            {
                existing.IsActive = false;
                try { existing.Cts.Cancel(); } catch { }
                try { existing.DvrTcpClient?.Close(); } catch { }
                await Task.Delay(100); // give existing read-loop time to exit
            }

            var session = new ProxySession
            {
                CameraId             = cameraId,
                MobileConnectionId   = mobileConnectionId,
                IsActive             = true,
                Cts                  = new CancellationTokenSource()
            };

            // The session is visible before the connect finishes, but ForwardToDvrAsync ignores it
            // until DvrConnected is set.
            _sessions[key] = session;

            var target = GetDvrTarget(cameraId);
            if (target is null)
            {
                session.IsActive = false;
                _sessions.TryRemove(key, out _);
                return;
            }

            try
            {
                // Only the first 32 KB read buffer size is set here; NoDelay keeps small RTSP
                // replies from being held back by Nagle.
                var tcpClient = new TcpClient { NoDelay = true, ReceiveBufferSize = ReadBufferSize };
                session.DvrTcpClient = tcpClient;
                using var ct = CancellationTokenSource.CreateLinkedTokenSource(session.Cts.Token);
                // Connect is abandoned after 5 s or when the session is cancelled, whichever comes
                // first.
                ct.CancelAfter(TimeSpan.FromSeconds(5));
                await tcpClient.ConnectAsync(target.Ip, target.Port, ct.Token);
                session.DvrConnected = true;

                // Incremented only after a successful connect, matching the single decrement in
                // the pump's finally.
                MultiCameraYoloDetector.IncrementMobileStreams();

                // Detached read loop — does not block the SignalR hub thread.
                // Aliveness is confirmed by BytesFromDvr being updated inside this loop.
                _ = Task.Run(() => PumpDvrToMobileAsync(session));
            }
            catch (Exception)
            {
                session.IsActive = false;
                // The client is closed; the entry is removed only if it is still this session
                try { session.DvrTcpClient?.Close(); } catch { }
                _sessions.TryRemove(new KeyValuePair<string, ProxySession>(key, session));
            }
        }

        // ── PumpDvrToMobileAsync ───────────────────────────────────────

        /// <summary>
        /// Reads DVR TCP data and forwards to mobile via SignalR.
        ///
        /// 32 KB buffer, 64 KB pre-allocated accumulator,
        /// flush at 32 KB or every 50 ms.
        ///
        /// Handshake (first 3 s): immediate passthrough of each read.
        /// Steady-state: accumulate, flush on size or timer.
        /// Remaining accumulated data is sent when the loop ends.
        /// </summary>
        private async Task PumpDvrToMobileAsync(ProxySession session)
        {
            var ct          = session.Cts.Token;
            var buf         = new byte[ReadBufferSize];
            var accumulator = new MemoryStream(AccumulatorSize);
            var flushWatch  = Stopwatch.GetTimestamp();
            // Handshake window runs 3 s from when this loop starts, not from the TCP connect; e.g.
            // at Frequency 10,000,000 the deadline is 30,000,000 ticks ahead.
            var handshakeEnd = Stopwatch.GetTimestamp() +
                               (long)(HandshakeSecs * Stopwatch.Frequency);

            try
            {
                var stream = session.DvrTcpClient!.GetStream();

                while (!ct.IsCancellationRequested &&
                       session.IsActive && session.DvrTcpClient.Connected)
                {
                    int bytesRead;
                    var read = stream.ReadAsync(buf, 0, buf.Length, ct);
                    // If the DVR goes quiet, pending data is sent after 50 ms, not on the next read
                    if (accumulator.Length > 0 && _signalRClient != null &&
                        await Task.WhenAny(read, Task.Delay(FlushIntervalMs)) != read)
                    {
                        var pending = accumulator.ToArray();
                        accumulator.SetLength(0);
                        accumulator.Position = 0;
                        flushWatch = Stopwatch.GetTimestamp();
                        await _signalRClient.SendRtspDataToMobileAsync(
                            session.MobileConnectionId, session.CameraId, pending);
                    }
                    try { bytesRead = await read; }
                    catch (OperationCanceledException) { break; }
                    catch (IOException) { break; }

                    if (bytesRead <= 0) break;

                    // Count every byte — alive confirmation
                    Interlocked.Add(ref session.BytesFromDvr, bytesRead);

                    // Phase is chosen per read, so a read arriving just after the deadline goes to
                    // the accumulator even if handshake bytes are still flowing; there is no
                    // return to passthrough.
                    bool inHandshake = Stopwatch.GetTimestamp() <= handshakeEnd;

                    if (inHandshake)
                    {
                        // Phase 1 (0–3 s): immediate passthrough.
                        // Only clone what we need — the buf is reused otherwise.
                        if (_signalRClient != null)
                        {
                            // The read buffer is reused by the next ReadAsync, so each send gets
                            // its own exact-length copy.
                            var exact = new byte[bytesRead];
                            System.Buffer.BlockCopy(buf, 0, exact, 0, bytesRead);
                            await _signalRClient.SendRtspDataToMobileAsync(
                                session.MobileConnectionId, session.CameraId, exact);
                        }
                    }
                    else
                    {
                        if (!session.RtspHandshakeDone)
                            session.RtspHandshakeDone = true;

                        // Phase 2: accumulate
                        accumulator.Write(buf, 0, bytesRead);

                        // Flush on size OR timer (every 50 ms)
                        var elapsedMs = (Stopwatch.GetTimestamp() - flushWatch)
                                        * 1000.0 / Stopwatch.Frequency;

                        // Checked after each read; data still pending when the DVR goes quiet is
                        // sent by the wait before the next read.
                        if ((accumulator.Length >= FlushSizeBytes ||
                             elapsedMs >= FlushIntervalMs) &&
                            accumulator.Length > 0 &&
                            _signalRClient != null)
                        {
                            // ToArray copies before the reset, so the sent array is never touched
                            // by later writes into the reused accumulator.
                            var flush = accumulator.ToArray();
                            accumulator.SetLength(0);
                            accumulator.Position = 0;
                            flushWatch = Stopwatch.GetTimestamp();

                            await _signalRClient.SendRtspDataToMobileAsync(
                                session.MobileConnectionId, session.CameraId, flush);
                        }
                    }
                }

                // Send whatever is still pending in the accumulator
                if (accumulator.Length > 0 && _signalRClient != null &&
                    !ct.IsCancellationRequested)
                {
                    var remaining = accumulator.ToArray();
                    await _signalRClient.SendRtspDataToMobileAsync(
                        session.MobileConnectionId, session.CameraId, remaining);
                }
            }
            catch (Exception) { }
            finally
            {
                // Cleanup runs for every exit path, including send failures swallowed by the outer
                // catch, so the mobile stream counter is decremented once per started pump.
                accumulator.Dispose();
                session.DvrConnected = false;
                session.IsActive = false;
                MultiCameraYoloDetector.DecrementMobileStreams();
                var key = $"{session.CameraId}_{session.MobileConnectionId}";
                // Removes only this session, so a newer session stored under the same key for
                // the same camera and mobile stays in the map.
                _sessions.TryRemove(new KeyValuePair<string, ProxySession>(key, session));
                try { session.DvrTcpClient?.Close(); } catch { }
            }
        }

        // ── Mobile → DVR ──────────────────────────────────────────────

        private async Task ForwardToDvrAsync(
            int cameraId, string mobileConnectionId, byte[] data)
        {
            var key = $"{cameraId}_{mobileConnectionId}";
            // Data for an unknown or not-yet-connected session is silently dropped.
            if (!_sessions.TryGetValue(key, out var session) || !session.DvrConnected)
                return;

            try
            {
                var stream = session.DvrTcpClient?.GetStream();
                if (stream?.CanWrite == true)
                {
                    await stream.WriteAsync(data);
                    Interlocked.Add(ref session.BytesToDvr, data.Length);
                }
            }
            catch (Exception) { /* DVR stream may have closed */ }
        }

        // ── Stop ──────────────────────────────────────────────────────

        private void StopProxy(int cameraId, string mobileConnectionId)
        {
            var key = $"{cameraId}_{mobileConnectionId}";
            if (!_sessions.TryRemove(key, out var session)) return;
            session.IsActive = false;
            try { session.Cts.Cancel(); } catch { }
            try { session.DvrTcpClient?.Close(); } catch { }
        }

        public void StopAllForMobile(string mobileConnectionId)
        {
            // Enumerating ConcurrentDictionary keys while StopProxy removes entries is allowed and
            // does not throw.
            foreach (var key in _sessions.Keys)
            {
                // Matches on the key suffix, so any key ending in "_" plus this id is stopped; the
                // split with limit 2 keeps ids containing underscores intact.
                if (key.EndsWith("_" + mobileConnectionId))
                {
                    var parts = key.Split('_', 2);
                    if (parts.Length == 2 && int.TryParse(parts[0], out int camId))
                        StopProxy(camId, mobileConnectionId);
                }
            }
        }

        public void Dispose()
        {
            // Dispose only signals sessions; pump loops still run their own finally, including the
            // stream counter decrement.
            foreach (var s in _sessions.Values)
            {
                s.IsActive = false;
                try { s.Cts.Cancel(); } catch { }
                try { s.DvrTcpClient?.Close(); } catch { }
            }
            _sessions.Clear();
        }

        private class ProxySession
        {
            public int CameraId;
            public string MobileConnectionId = string.Empty;
            public TcpClient? DvrTcpClient;
            public CancellationTokenSource Cts = new();
            public volatile bool IsActive;
            public volatile bool DvrConnected;
            public volatile bool RtspHandshakeDone;
            /// <summary>
            /// Written with Interlocked from the pump; readers should use Interlocked.Read for a
            /// torn-free value.
            /// </summary>
            public long BytesFromDvr;   // Interlocked — aliveness confirmed by non-zero
            public long BytesToDvr;     // Interlocked
        }
    }
}
