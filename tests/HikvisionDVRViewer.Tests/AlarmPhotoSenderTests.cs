/*
 * Integration tests for AlarmPhotoSender against BackendFixture's in-memory backend. One sends an
 * alarm with a photo and reads /api/alarms back to check the multipart upload and the push record.
 * The other aims at a port with nothing listening and expects false.
 */
using System.Drawing;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using Backend;

namespace HikvisionDVRViewer.Tests;

public class AlarmPhotoSenderTests : IClassFixture<BackendFixture>
{
    private readonly BackendFixture _backend;

    public AlarmPhotoSenderTests(BackendFixture backend) => _backend = backend;

    [Fact]
    public async Task AlarmArrivesWithItsFieldsJpegPhotoAndPush()
    {
        using var photo = new Bitmap(64, 48);
        using (var g = Graphics.FromImage(photo)) g.Clear(Color.OrangeRed);
        var sender = new AlarmPhotoSender(_backend.Url);

        // The returned flag must be true before the backend's stored records are read back.
        bool sent = await sender.SendAlarmAsync(3, "Kapı", "Merkez", 5, new DateTime(2026, 12, 14, 9, 30, 0), 0.87f, photo, 0, "10.0.0.5", "admin", "pw");

        Assert.True(sent);
        using var http = new HttpClient();
        var alarms = await http.GetFromJsonAsync<List<ReceivedAlarm>>(_backend.Url + "/api/alarms");
        // Assert.Single needs exactly one "photo" record in the backend's queue.
        var upload = Assert.Single(alarms!, a => a.Kind == "photo");
        Assert.Equal(("3", "Kapı", "Merkez", "5", "3"), (upload.Fields["CameraId"], upload.Fields["CameraName"], upload.Fields["StoreName"], upload.Fields["StoreId"], upload.Fields["Channel"]));
        // The expected confidence uses ToString("F2") under the current culture, so the decimal
        // separator matches.
        Assert.Equal((0.87f.ToString("F2"), "10.0.0.5", "admin"), (upload.Fields["Confidence"], upload.Fields["DvrIp"], upload.Fields["DvrUser"]));
        Assert.Equal("image/jpeg", upload.PhotoType);
        Assert.True(upload.PhotoSize > 0);
        var push = Assert.Single(alarms!, a => a.Kind == "fcm");
        // The push record's storeName carries the pin prefix in front of the store name.
        Assert.Equal(("📍 Merkez", "5", "3"), (push.Fields["storeName"], push.Fields["storeId"], push.Fields["cameraId"]));
    }

    [Fact]
    public async Task WithNoBackendListeningTheAlarmIsNotSent()
    {
        // Port 0 lets the system pick a free port; stopping the listener leaves nothing listening
        // on it.
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        int port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();

        // A null photo is passed, so failure comes from the refused connection alone.
        Assert.False(await new AlarmPhotoSender($"http://127.0.0.1:{port}").SendAlarmAsync(1, "K", "S", 1, DateTime.Now, 0.9f, null));
    }
}
