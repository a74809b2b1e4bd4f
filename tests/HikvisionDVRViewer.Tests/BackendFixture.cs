/*
 * Starts the backend host for a test class on loopback, exposes its hub address, and opens
 * mobile-side hub connections registered to a store. xUnit calls InitializeAsync before the
 * class's tests and DisposeAsync after them.
 */
using Backend;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.SignalR.Client;

namespace HikvisionDVRViewer.Tests;

/// <summary>stubs/backend, bu makinede boş bir loopback portunda</summary>
public sealed class BackendFixture : IAsyncLifetime
{
    private WebApplication _app = null!;

    public string Url { get; private set; } = "";
    public string HubUrl => Url + "/alarmHub";

    public async Task InitializeAsync()
    {
        // Port 0 lets the system pick a free port, so the real address is only known after
        // StartAsync and is read from Urls.
        _app = BackendHost.Build(new[] { "--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning" });
        await _app.StartAsync();
        Url = _app.Urls.First();
    }

    public async Task DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
    }

    /// <summary>Telefon uygulaması gibi bir mağazaya kayıtlı mobil bağlantı</summary>
    public async Task<HubConnection> ConnectMobileAsync(string storeId, Action<HubConnection>? listen = null)
    {
        var mobile = new HubConnectionBuilder().WithUrl(HubUrl).Build();
        // Handlers attach before StartAsync, so a message sent right after registration cannot be
        // missed.
        listen?.Invoke(mobile);
        await mobile.StartAsync();
        await mobile.InvokeAsync("RegisterMobile", storeId);
        return mobile;
    }

    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);
}
