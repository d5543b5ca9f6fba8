using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Sentinel.Core.Alerts;
using Sentinel.Core.CrashJournal;
using Sentinel.Core.HealthReport;
using Sentinel.Core.RemoteAlerts;
using Sentinel.Tests.Service;

namespace Sentinel.Tests.RemoteAlerts;

/// <summary>A webhook on 127.0.0.1 that answers 204 and keeps the "text" of every message posted to it.</summary>
internal sealed class WebhookListener : IDisposable
{
    private readonly HttpListener _listener = new();

    public WebhookListener()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Url = $"http://127.0.0.1:{port}/hook/";
        _listener.Prefixes.Add(Url);
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public string Url { get; }

    public BlockingCollection<string> Messages { get; } = [];

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            try
            {
                var context = await _listener.GetContextAsync();
                using (var document = await JsonDocument.ParseAsync(context.Request.InputStream))
                {
                    Messages.Add(document.RootElement.GetProperty("text").GetString()!);
                }

                context.Response.StatusCode = 204;
                context.Response.Close();
            }
            catch (Exception exception) when (exception is HttpListenerException or ObjectDisposedException)
            {
                return;
            }
        }
    }

    public void Dispose() => _listener.Close();
}

public sealed class RemoteAlertTests
{
    [Fact]
    public async Task A_test_message_reaches_the_webhook_the_user_configured()
    {
        using var webhook = new WebhookListener();
        await using var site = new ServiceTestSite();
        await site.StartHostAsync();
        var client = new SentinelRemoteAlertsClient(site.Options.PipeName);

        var configured = await client.ConfigureAsync(new RemoteAlertConfigureRequest(Enabled: true, WebhookUrl: webhook.Url, Lang: "en"));
        var tested = await client.TestAsync();

        Assert.True(configured.Ok, configured.ErrorCode);
        Assert.True(configured.State is { Enabled: true, HasWebhook: true, WebhookHost: "127.0.0.1" });
        Assert.True(tested.Ok, tested.State.LastError);
        Assert.True(webhook.Messages.TryTake(out var message, TimeSpan.FromSeconds(5)));
        Assert.Contains(Environment.MachineName, message);
        Assert.NotNull(tested.State.LastSentUtc);
    }

    [Fact]
    public async Task An_invalid_webhook_is_refused_and_a_test_needs_a_stored_one()
    {
        await using var site = new ServiceTestSite();
        await site.StartHostAsync();
        var client = new SentinelRemoteAlertsClient(site.Options.PipeName);

        var untested = await client.TestAsync();
        string[] invalid = ["not a url", "ftp://hooks.example/x", "http://hooks.example/x", "https://user:secret@hooks.example/x", "/relative/hook"];
        var refused = new List<RemoteAlertResult>();
        foreach (var url in invalid) refused.Add(await client.ConfigureAsync(new RemoteAlertConfigureRequest(Enabled: true, WebhookUrl: url)));
        var accepted = await client.ConfigureAsync(new RemoteAlertConfigureRequest(WebhookUrl: "https://hooks.example/x"));
        var removed = await client.ConfigureAsync(new RemoteAlertConfigureRequest(WebhookUrl: ""));

        Assert.Equal("no_webhook", untested.ErrorCode);
        Assert.All(refused, result => Assert.Equal(("invalid_url", false, false), (result.ErrorCode, result.State.HasWebhook, result.State.Enabled)));
        Assert.True(accepted.Ok && accepted.State.HasWebhook && !accepted.State.Enabled);
        Assert.False(removed.State.HasWebhook);
    }

    [Fact]
    public async Task The_scheduler_sends_each_new_shutdown_and_alert_once_and_nothing_from_before_it_was_enabled()
    {
        using var webhook = new WebhookListener();
        var folder = Directory.CreateTempSubdirectory("sentinel-remote-").FullName;
        UnexpectedShutdownRecord Shutdown(string id, UnexpectedShutdownKind kind, uint code) =>
            new(id, kind, null, DateTime.UtcNow, code, null, null, null, []);
        var shutdowns = new List<UnexpectedShutdownRecord> { Shutdown("old", UnexpectedShutdownKind.PowerLoss, 0) };
        var alerts = new List<SentinelAlert>();
        using var transport = new HttpRemoteAlertTransport();
        var scheduler = new RemoteAlertScheduler(transport, Path.Combine(folder, "remote-alerts.json"), () => alerts,
            () => [new FanReading("cpu", "CPU fan", FanReadingRole.Cpu, 1200)], () => shutdowns, _ => { });
        try
        {
            scheduler.Configure(new RemoteAlertConfigureRequest(Enabled: true, WebhookUrl: webhook.Url));
            await scheduler.TickAsync(CancellationToken.None);
            shutdowns.Add(Shutdown("new", UnexpectedShutdownKind.Crash, 0x124));
            // The service's alert, whose message is French, goes out in the chosen language (English by default).
            alerts.AddRange(new AlertEvaluator(new AlertThresholds()).Evaluate(new Sentinel.Core.Models.SystemSnapshot { CpuTemperatureC = 96 }, DateTime.UtcNow));
            alerts.Add(new SentinelAlert { Id = "info", Message = "Information only", Severity = AlertSeverity.Information });
            await scheduler.TickAsync(CancellationToken.None);
            await scheduler.TickAsync(CancellationToken.None);

            Assert.True(webhook.Messages.TryTake(out var shutdown, TimeSpan.FromSeconds(5)));
            Assert.True(webhook.Messages.TryTake(out var alert, TimeSpan.FromSeconds(5)));
            Assert.Contains("WHEA_UNCORRECTABLE_ERROR", shutdown);
            Assert.Contains("High CPU temperature", alert);
            Assert.Contains("CPU fan 1200 rpm", alert);
            Assert.False(webhook.Messages.TryTake(out _, TimeSpan.FromMilliseconds(300)));
        }
        finally
        {
            Directory.Delete(folder, recursive: true);
        }
    }
}
