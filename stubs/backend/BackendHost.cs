// Stand-in for the cloud backend that the desktop talks to (the real one can't be had here).
// It relays for real what the desktop calls and listens for:
//   - SignalR hub /alarmHub: desktops register into their store's group; a phone client (or a test)
//     registers as a mobile of a store and drives that store's desktops as the phone app does
//     (schedules, start/stop AI alarm, stream requests, RTSP proxy data both ways, MobileDisconnected on close).
//   - Alarm uploads (/api/alarm/photo, /api/fcm/send-alarm, /api/alarm) are kept in memory and
//     listed back at GET /api/alarms.
//   - Licence endpoints always refuse: no code is ever accepted.
using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.DependencyInjection;

namespace Backend;

public record ReceivedAlarm(string Kind, Dictionary<string, string> Fields, long PhotoSize, string? PhotoType);

public static class BackendHost
{
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Services.AddSignalR(o => o.MaximumReceiveMessageSize = 1024 * 1024);
        builder.Services.AddSingleton<ConcurrentQueue<ReceivedAlarm>>();
        builder.Services.AddSingleton<MobileRegistry>();

        var app = builder.Build();
        app.MapHub<AlarmHub>("/alarmHub");

        app.MapPost("/api/alarm/photo", async (HttpRequest request, ConcurrentQueue<ReceivedAlarm> alarms) =>
        {
            var form = await request.ReadFormAsync();
            var fields = form.ToDictionary(f => f.Key, f => f.Value.ToString());
            var photo = form.Files.GetFile("Photo");
            alarms.Enqueue(new ReceivedAlarm("photo", fields, photo?.Length ?? 0, photo?.ContentType));
            return Results.Ok(new { success = true });
        }).DisableAntiforgery();

        app.MapPost("/api/fcm/send-alarm", async (HttpRequest request, ConcurrentQueue<ReceivedAlarm> alarms) =>
        {
            alarms.Enqueue(new ReceivedAlarm("fcm", await ReadJsonFields(request), 0, null));
            return Results.Ok(new { success = true });
        });

        app.MapPost("/api/alarm", async (HttpRequest request, ConcurrentQueue<ReceivedAlarm> alarms) =>
        {
            alarms.Enqueue(new ReceivedAlarm("alarm", await ReadJsonFields(request), 0, null));
            return Results.Ok(new { success = true });
        });

        app.MapGet("/api/alarms", (ConcurrentQueue<ReceivedAlarm> alarms) => alarms.ToArray());

        // Lisans: her zaman reddeder
        app.MapGet("/api/activation/request", () =>
            Results.Json(new { success = false, message = "Bu sunucu aktivasyon kodu vermez." }, statusCode: StatusCodes.Status403Forbidden));
        app.MapPost("/api/activation/verify", () =>
            Results.Ok(new { success = false, message = "Geçersiz kod: bu sunucu hiçbir kodu kabul etmez." }));
        app.MapGet("/api/activation/check", () =>
            Results.Ok(new { isValid = false, reason = "not_activated", message = "Bu sunucuda lisans yok." }));

        return app;
    }

    private static async Task<Dictionary<string, string>> ReadJsonFields(HttpRequest request)
    {
        using var doc = await JsonDocument.ParseAsync(request.Body);
        return doc.RootElement.EnumerateObject().ToDictionary(p => p.Name,
            p => p.Value.ValueKind == JsonValueKind.String ? p.Value.GetString()! : p.Value.GetRawText());
    }
}

/// <summary>Mobil bağlantı → mağaza eşlemesi</summary>
public class MobileRegistry
{
    public ConcurrentDictionary<string, string> StoreByMobile { get; } = new();
}

public class AlarmHub(MobileRegistry mobiles) : Hub
{
    private static string DesktopGroup(string storeId) => "desktops-" + storeId;

    // ===== Masaüstü =====
    public Task RegisterDesktop(string storeId, string deviceId, string machineName, string osVersion, string storeName, string dvrIp) =>
        Groups.AddToGroupAsync(Context.ConnectionId, DesktopGroup(storeId));

    public Task RtspDataToMobile(string mobileConnectionId, int cameraId, string data) =>
        Clients.Client(mobileConnectionId).SendAsync("RtspDataToMobile", new { cameraId, data });

    // ===== Mobil =====
    public void RegisterMobile(string storeId) => mobiles.StoreByMobile[Context.ConnectionId] = storeId;

    public Task CreateAlarmSchedule(string json) => ToDesktops("CreateAlarmSchedule", json);
    public Task StartAiAlarmNow(string json) => ToDesktops("StartAiAlarmNow", json);
    public Task StopAiAlarmNow(string json) => ToDesktops("StopAiAlarmNow", json);

    public Task StartWebRtcStream(int cameraId) =>
        ToDesktops("StartWebRtcStream", new { cameraId, mobileConnectionId = Context.ConnectionId });
    public Task StartRtspProxy(int cameraId) =>
        ToDesktops("StartRtspProxy", new { cameraId, mobileConnectionId = Context.ConnectionId });
    public Task RtspDataFromMobile(int cameraId, string data) =>
        ToDesktops("RtspDataFromMobile", new { cameraId, mobileConnectionId = Context.ConnectionId, data });
    public Task StopRtspProxy(int cameraId) =>
        ToDesktops("StopRtspProxy", new { cameraId, mobileConnectionId = Context.ConnectionId });

    public override async Task OnDisconnectedAsync(Exception? exception)
    {
        if (mobiles.StoreByMobile.TryRemove(Context.ConnectionId, out var storeId))
            await Clients.Group(DesktopGroup(storeId)).SendAsync("MobileDisconnected", new { mobileConnectionId = Context.ConnectionId });
        await base.OnDisconnectedAsync(exception);
    }

    private Task ToDesktops(string method, object payload) =>
        mobiles.StoreByMobile.TryGetValue(Context.ConnectionId, out var storeId)
            ? Clients.Group(DesktopGroup(storeId)).SendAsync(method, payload)
            : Task.CompletedTask;
}
