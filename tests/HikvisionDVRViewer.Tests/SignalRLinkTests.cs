/*
 * Links a desktop client and mobile hub connections through the fixture's shared backend. It
 * checks two paths: mobile hub calls arriving as typed desktop events, and the RTSP relay carrying
 * bytes between a mobile connection and a local TCP listener that stands in for the recorder. The
 * relay must close that TCP connection on stop or on mobile disconnect. Each test registers its
 * desktop and its mobile under the same store id.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using Microsoft.AspNetCore.SignalR.Client;

namespace HikvisionDVRViewer.Tests;

public class SignalRLinkTests : IClassFixture<BackendFixture>
{
    private readonly BackendFixture _backend;

    public SignalRLinkTests(BackendFixture backend) => _backend = backend;

    /// <summary>
    /// Registration is a call over the open connection, so it must follow ConnectAsync.
    /// </summary>
    private async Task<SignalRAlarmClient> ConnectDesktopAsync(string storeId)
    {
        var desktop = new SignalRAlarmClient(_backend.HubUrl);
        await desktop.ConnectAsync();
        await desktop.RegisterDesktopAsync(storeId);
        return desktop;
    }

    [Fact]
    public async Task MobileScheduleAndCommandsReachTheRegisteredDesktop()
    {
        // Continuations run asynchronously, so a test resuming after an await does not run inline
        // inside the client's event handler.
        var schedule = new TaskCompletionSource<AlarmScheduleData>(TaskCreationOptions.RunContinuationsAsynchronously);
        var start = new TaskCompletionSource<StartAlarmCommandData>(TaskCreationOptions.RunContinuationsAsynchronously);
        var stop = new TaskCompletionSource<StopAlarmCommandData>(TaskCreationOptions.RunContinuationsAsynchronously);
        var stream = new TaskCompletionSource<WebRtcStreamRequest>(TaskCreationOptions.RunContinuationsAsynchronously);
        var desktop = await ConnectDesktopAsync("5");
        // TrySetResult keeps a repeated event from throwing; only the first value is checked.
        desktop.OnScheduleReceived += (_, s) => schedule.TrySetResult(s);
        desktop.OnStartCommandReceived += (_, c) => start.TrySetResult(c);
        desktop.OnStopCommandReceived += (_, c) => stop.TrySetResult(c);
        desktop.OnStreamRequested += (_, r) => stream.TrySetResult(r);
        Assert.True(desktop.IsConnected);

        await using var mobile = await _backend.ConnectMobileAsync("5");
        // The schedule is sent as a JSON string and reaches the desktop as AlarmScheduleData,
        // which the asserts below check field by field.
        await mobile.InvokeAsync("CreateAlarmSchedule",
            """{"storeName":"Merkez","dvrIp":"127.0.0.1","dvrPort":8000,"storeId":5,"isSingleCamera":true,"selectedCameraId":3,"startTime":"22:00","endTime":"06:00","daysOfWeek":[1,5],"camerasToDisable":[4,6],"source":"Mobil"}""");
        var s = await schedule.Task.WaitAsync(BackendFixture.Timeout);
        Assert.Equal(("Merkez", "127.0.0.1", 8000, 5), (s.StoreName, s.DvrIp, s.DvrPort, s.StoreId));
        Assert.Equal((true, (int?)3, "22:00", "06:00", "Mobil"), (s.IsSingleCamera, s.SelectedCameraId, s.StartTime, s.EndTime, s.Source));
        Assert.Equal(new[] { 1, 5 }, s.DaysOfWeek);
        Assert.Equal(new[] { 4, 6 }, s.CamerasToDisable);

        await mobile.InvokeAsync("StartAiAlarmNow", """{"storeName":"Merkez","dvrPort":8000,"isSingleCamera":false,"camerasToDisable":[2]}""");
        var c = await start.Task.WaitAsync(BackendFixture.Timeout);
        Assert.Equal(("Merkez", 8000, false), (c.StoreName, c.DvrPort, c.IsSingleCamera));
        Assert.Equal(new[] { 2 }, c.CamerasToDisable);

        // An empty object is enough here, because only the arrival of the stop event is checked.
        await mobile.InvokeAsync("StopAiAlarmNow", "{}");
        await stop.Task.WaitAsync(BackendFixture.Timeout);

        await mobile.InvokeAsync("StartWebRtcStream", 3);
        var r = await stream.Task.WaitAsync(BackendFixture.Timeout);
        // The request carries the asking mobile's connection id alongside the camera id.
        Assert.Equal((3, mobile.ConnectionId), (r.CameraId, r.MobileConnectionId));

        await desktop.DisconnectAsync();
        Assert.False(desktop.IsConnected);
    }

    [Fact]
    public async Task RelayCarriesBytesBothWaysAndClosesTheRecorderConnection()
    {
        // Port 0 gives a free loopback port; this listener plays the recorder that the relay
        // dials.
        var recorderPort = new TcpListener(IPAddress.Loopback, 0);
        recorderPort.Start();
        var desktop = await ConnectDesktopAsync("7");
        using var relay = new WebRtcStreamManager();
        relay.SetDvrTarget("127.0.0.1", ((IPEndPoint)recorderPort.LocalEndpoint).Port);
        relay.SetSignalRClient(desktop);

        var toMobile = Channel.CreateUnbounded<byte[]>();
        // Each relay message's base64 data property is decoded and queued, so the reads below can
        // await the bytes in order.
        var mobile = await _backend.ConnectMobileAsync("7", m => m.On<JsonElement>("RtspDataToMobile",
            e => toMobile.Writer.TryWrite(Convert.FromBase64String(e.GetProperty("data").GetString()!))));
        try
        {
            // Stop isteği kaydı kapatır
            await mobile.InvokeAsync("StartRtspProxy", 3);
            // Accepting here proves that StartRtspProxy made the relay open a TCP connection to
            // the target port.
            using (var recorder = await recorderPort.AcceptTcpClientAsync().WaitAsync(BackendFixture.Timeout))
            {
                var stream = recorder.GetStream();
                var reply = Encoding.ASCII.GetBytes("RTSP/1.0 200 OK\r\nCSeq: 1\r\n\r\n");
                await stream.WriteAsync(reply);
                Assert.Equal(reply, await ReadAsync(toMobile.Reader, reply.Length));
                Assert.Equal(1, MultiCameraYoloDetector.ActiveMobileStreams);

                var request = Encoding.ASCII.GetBytes("OPTIONS rtsp://127.0.0.1/ RTSP/1.0\r\nCSeq: 2\r\n\r\n");
                await mobile.InvokeAsync("RtspDataFromMobile", 3, Convert.ToBase64String(request));
                var got = new byte[request.Length];
                // ReadExactlyAsync waits until every request byte reaches the recorder, bounded by
                // the shared timeout.
                await stream.ReadExactlyAsync(got).AsTask().WaitAsync(BackendFixture.Timeout);
                Assert.Equal(request, got);

                // El sıkışmadan sonra iki parça gelen yanıt, DVR susunca da mobile ulaşır
                await Task.Delay(TimeSpan.FromSeconds(3.2));
                var options = Encoding.ASCII.GetBytes("RTSP/1.0 200 OK\r\nCSeq: 2\r\n");
                var rest = Encoding.ASCII.GetBytes("Public: OPTIONS, DESCRIBE\r\n\r\n");
                await stream.WriteAsync(options);
                await Task.Delay(15);
                await stream.WriteAsync(rest);
                // The two writes, 15 ms apart, may reach the mobile as one message or two;
                // ReadAsync joins them until the full length is seen.
                Assert.Equal(options.Concat(rest), await ReadAsync(toMobile.Reader, options.Length + rest.Length));

                await mobile.InvokeAsync("StopRtspProxy", 3);
                await AssertClosedAsync(stream);
            }

            // Mobilin bağlantısının kopması da kaydı kapatır
            await mobile.InvokeAsync("StartRtspProxy", 3);
            using (var recorder = await recorderPort.AcceptTcpClientAsync().WaitAsync(BackendFixture.Timeout))
            {
                await mobile.StopAsync();
                await AssertClosedAsync(recorder.GetStream());
            }
        }
        finally
        {
            // Cleanup runs even when an assertion fails, so the listener port and hub connections
            // do not outlive the test.
            await mobile.DisposeAsync();
            await desktop.DisconnectAsync();
            recorderPort.Stop();
        }
    }

    /// <summary>
    /// Collects chunks until at least length bytes have arrived, with each wait bounded by the
    /// timeout. Any extra bytes in a chunk stay in the result and fail the comparison.
    /// </summary>
    private static async Task<byte[]> ReadAsync(ChannelReader<byte[]> reader, int length)
    {
        var bytes = new List<byte>();
        while (bytes.Count < length)
            bytes.AddRange(await reader.ReadAsync().AsTask().WaitAsync(BackendFixture.Timeout));
        return bytes.ToArray();
    }

    private static async Task AssertClosedAsync(NetworkStream stream)
    {
        try
        {
            // A zero-byte read means the relay closed the socket cleanly; a TimeoutException means
            // it stayed open and fails the test.
            Assert.Equal(0, await stream.ReadAsync(new byte[16]).AsTask().WaitAsync(BackendFixture.Timeout));
        }
        catch (IOException)
        {
            // Bağlantı sıfırlandı: kapanmış sayılır
        }
    }
}
