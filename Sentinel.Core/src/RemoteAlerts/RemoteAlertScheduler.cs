using System.Globalization;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Sentinel.Core.Alerts;
using Sentinel.Core.CrashJournal;
using Sentinel.Core.HealthReport;
using Sentinel.Core.Ipc;
using Sentinel.Core.Localization;

namespace Sentinel.Core.RemoteAlerts;

/// <summary>A change of the remote-alert settings: a null member stays as it is; an empty <c>WebhookUrl</c> removes the webhook.</summary>
public sealed record RemoteAlertConfigureRequest(
    bool? Enabled = null,
    bool? NotifyShutdowns = null,
    bool? NotifyAlerts = null,
    string? WebhookUrl = null,
    string? Lang = null);

/// <summary>The settings as the app shows them; the webhook itself (it holds a secret token) is shown by its host only.</summary>
public sealed record RemoteAlertState(
    bool Enabled,
    bool NotifyShutdowns,
    bool NotifyAlerts,
    bool HasWebhook,
    string? WebhookHost,
    string Lang,
    DateTime? LastSentUtc,
    string? LastError);

/// <summary>
/// <c>ErrorCode</c>: "invalid_url" (refused webhook), "no_webhook" (test without one), "send_failed" (the webhook did not
/// accept the message).
/// </summary>
public sealed record RemoteAlertResult(bool Ok, string? ErrorCode, RemoteAlertState State);

/// <summary>The stored settings (RemoteAlerts/remote-alerts.json) and the shutdowns already reported.</summary>
public sealed record RemoteAlertSettings(
    bool Enabled = false,
    bool NotifyShutdowns = true,
    bool NotifyAlerts = true,
    string? WebhookUrl = null,
    string Lang = "en",
    IReadOnlyList<string>? NotifiedShutdownIds = null);

/// <summary>
/// Reads and writes the settings file; a missing file, a JSON "null" or malformed JSON gives the
/// defaults, so alerts start disabled.
/// </summary>
public sealed class RemoteAlertSettingsStore(string path)
{
    public string Path { get; } = path;

    public RemoteAlertSettings Load()
    {
        try
        {
            return File.Exists(Path) ? JsonSerializer.Deserialize<RemoteAlertSettings>(File.ReadAllText(Path)) ?? new() : new();
        }
        catch (JsonException)
        {
            return new();
        }
    }

    public void Save(RemoteAlertSettings settings)
    {
        AtomicFile.WriteAllText(Path, JsonSerializer.Serialize(settings));
    }
}

public static class RemoteAlertWebhook
{
    public const int MaximumLength = 2048;

    /// <summary>
    /// An absolute https address without user information; plain http only to this machine (a local relay),
    /// since the messages describe the PC.
    /// </summary>
    public static bool TryParse(string? text, out Uri webhook)
    {
        webhook = null!;
        // Refused: blank text, over 2048 characters once trimmed, relative or unparsable
        // addresses, addresses with no host, and any carrying user information such as
        // "user:pass@".
        if (string.IsNullOrWhiteSpace(text) || text.Trim().Length > MaximumLength
            || !Uri.TryCreate(text.Trim(), UriKind.Absolute, out var uri) || uri.Host.Length == 0 || uri.UserInfo.Length > 0)
        {
            return false;
        }

        // Uri.IsLoopback covers names like localhost; the address check strips the brackets an
        // IPv6 host keeps in Uri.Host, so "[::1]" parses too.
        var loopback = uri.IsLoopback || (IPAddress.TryParse(uri.Host.Trim('[', ']'), out var address) && IPAddress.IsLoopback(address));
        // https to any host, http only to a loopback host; every other scheme is refused.
        if (uri.Scheme != Uri.UriSchemeHttps && !(uri.Scheme == Uri.UriSchemeHttp && loopback)) return false;
        webhook = uri;
        return true;
    }
}

public sealed record RemoteAlertDelivery(bool Delivered, string? Error);

/// <summary>Posts alert messages as JSON (<c>content</c> and <c>text</c>, the fields chat webhooks read) to the user's webhook.</summary>
public sealed class HttpRemoteAlertTransport(HttpClient? httpClient = null) : IDisposable
{
    /// <summary>
    /// Without a client given, one with a 15-second timeout. Dispose disposes whichever client is
    /// held, so a passed-in one is owned too.
    /// </summary>
    public HttpClient HttpClient { get; } = httpClient ?? new HttpClient { Timeout = TimeSpan.FromSeconds(15) };

    public async Task<RemoteAlertDelivery> SendAsync(Uri webhook, string text, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(webhook);
        try
        {
            // Both fields carry the same text, e.g. {"content":"hi","text":"hi"}, so either kind
            // of receiver shows it.
            using var response = await HttpClient.PostAsJsonAsync(webhook, new { content = text, text }, cancellationToken).ConfigureAwait(false);
            // Any non-2xx reply is a failure reported as, e.g., "HTTP 404 Not Found".
            return response.IsSuccessStatusCode
                ? new RemoteAlertDelivery(true, null)
                : new RemoteAlertDelivery(false, $"HTTP {(int)response.StatusCode} {response.ReasonPhrase}");
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            // Network errors and the client's own timeout (a TaskCanceledException while the
            // caller's token is not cancelled) become a failed delivery; a cancellation by the
            // caller propagates.
            return new RemoteAlertDelivery(false, exception.Message);
        }
    }

    public void Dispose() => HttpClient.Dispose();
}

/// <summary>
/// Sends, while enabled, each new alert (with the fan speeds) and each new unexpected shutdown of the journal to
/// the configured webhook, in the language chosen. Enabling does not send what was there before.
/// </summary>
public sealed class RemoteAlertScheduler(
    HttpRemoteAlertTransport transport,
    string settingsPath,
    Func<IReadOnlyList<SentinelAlert>> currentAlerts,
    Func<IReadOnlyList<FanReading>> fanReadings,
    Func<IReadOnlyList<UnexpectedShutdownRecord>> shutdowns,
    Action<string> log)
{
    public static readonly TimeSpan TickInterval = TimeSpan.FromSeconds(15);
    private const int RememberedShutdowns = 200;
    private readonly RemoteAlertSettingsStore _store = new(settingsPath);
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Keys of alerts already sent, kept in memory only, so after a restart the alerts present are
    /// sent once more.
    /// </summary>
    private readonly HashSet<string> _sentAlerts = new(StringComparer.Ordinal);
    private DateTime? _lastSentUtc;
    private string? _lastError;

    public RemoteAlertState GetState() => State(_store.Load());

    public RemoteAlertResult Configure(RemoteAlertConfigureRequest? request)
    {
        // A null request changes nothing but still saves the settings.
        request ??= new RemoteAlertConfigureRequest();
        // Shares the gate with tests and ticks, so a change never lands between a send and the
        // save that records it.
        _gate.Wait();
        try
        {
            var settings = _store.Load();
            // A null WebhookUrl keeps the stored one; blank removes it; a valid one is stored
            // normalized; an invalid one refuses the whole request with nothing saved.
            string? webhook = settings.WebhookUrl;
            if (request.WebhookUrl is { } url)
            {
                if (url.Trim().Length == 0) webhook = null;
                else if (RemoteAlertWebhook.TryParse(url, out var parsed)) webhook = parsed.AbsoluteUri;
                else return new RemoteAlertResult(false, "invalid_url", State(settings));
            }

            // Only a false-to-true change counts; sending Enabled=true again does not re-baseline.
            var enabling = request.Enabled == true && !settings.Enabled;
            // A blank Lang or one longer than 10 characters keeps the current language.
            settings = settings with
            {
                Enabled = request.Enabled ?? settings.Enabled,
                NotifyShutdowns = request.NotifyShutdowns ?? settings.NotifyShutdowns,
                NotifyAlerts = request.NotifyAlerts ?? settings.NotifyAlerts,
                WebhookUrl = webhook,
                Lang = string.IsNullOrWhiteSpace(request.Lang) || request.Lang.Length > 10 ? settings.Lang : request.Lang.Trim()
            };
            if (enabling)
            {
                // What happened before the user turned alerts on is not sent.
                settings = settings with { NotifiedShutdownIds = Remember(settings, shutdowns().Select(record => record.Id)) };
                // Marks the alerts present now as sent, so the first tick skips them.
                _sentAlerts.UnionWith(currentAlerts().Select(AlertKey));
            }

            _store.Save(settings);
            return new RemoteAlertResult(true, null, State(settings));
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Sends a test message to the stored webhook, enabled or not.</summary>
    public async Task<RemoteAlertResult> TestAsync(CancellationToken cancellationToken)
    {
        // Taken before the try: a cancelled wait throws without releasing a gate it never held.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var settings = _store.Load();
            // The stored address is checked again, so one that no longer passes counts as none.
            if (!RemoteAlertWebhook.TryParse(settings.WebhookUrl, out var webhook))
            {
                return new RemoteAlertResult(false, "no_webhook", State(settings));
            }

            var sent = await SendAsync(webhook, Text(settings).Format("RemoteAlerts.Test", Environment.MachineName), cancellationToken).ConfigureAwait(false);
            return new RemoteAlertResult(sent, sent ? null : "send_failed", State(settings));
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Waits a full interval before the first round, so nothing is sent in the first 15 seconds.
    /// </summary>
    public async Task RunAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(TickInterval, cancellationToken).ConfigureAwait(false);
                await TickAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Also reached when a send throws after the token is cancelled, so shutdown ends
                // the loop quietly.
                return;
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                log("Alertes à distance : " + exception.Message);
            }
        }
    }

    /// <summary>One round: the shutdowns not reported yet, oldest first, then the new alerts. A failed send is tried again next round.</summary>
    public async Task TickAsync(CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var settings = _store.Load();
            // Disabled or without a valid webhook, the round does nothing, not even pruning the
            // sent-alert keys.
            if (!settings.Enabled || !RemoteAlertWebhook.TryParse(settings.WebhookUrl, out var webhook)) return;
            var text = Text(settings);
            if (settings.NotifyShutdowns)
            {
                var notified = new HashSet<string>(settings.NotifiedShutdownIds ?? [], StringComparer.Ordinal);
                foreach (var record in shutdowns().Where(record => !notified.Contains(record.Id)).OrderBy(record => record.RestartUtc))
                {
                    // A failed send ends the whole round, alerts included; the unsent records stay
                    // unreported and are tried next round.
                    if (!await SendAsync(webhook, ShutdownText(record, text), cancellationToken).ConfigureAwait(false)) return;
                    log($"Alertes à distance : arrêt anormal {record.Id} ({record.Kind}) envoyé.");
                    // Recorded and saved after each delivery, so a crash halfway does not send the
                    // earlier ones again.
                    settings = settings with { NotifiedShutdownIds = Remember(settings, [record.Id]) };
                    _store.Save(settings);
                }
            }

            var alerts = currentAlerts();
            if (settings.NotifyAlerts)
            {
                // Fan speeds are read at most once per round and only when an alert goes out.
                string? fans = null;
                // Only Warning or above. The key includes FirstObserved, so the same alert raised
                // again later counts as new.
                foreach (var alert in alerts.Where(alert => alert.Severity >= AlertSeverity.Warning && !_sentAlerts.Contains(AlertKey(alert))))
                {
                    fans ??= FansText(fanReadings(), text);
                    if (!await SendAsync(webhook, text.Format("RemoteAlerts.Alert", Environment.MachineName, AlertText(alert, text)) + fans, cancellationToken).ConfigureAwait(false)) return;
                    _sentAlerts.Add(AlertKey(alert));
                }
            }

            // Forgets alerts that have cleared so a recurrence is sent. With NotifyAlerts off
            // nothing is added, so turning it on sends the alerts present then.
            _sentAlerts.IntersectWith(alerts.Select(AlertKey));
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<bool> SendAsync(Uri webhook, string message, CancellationToken cancellationToken)
    {
        var delivery = await transport.SendAsync(webhook, message, cancellationToken).ConfigureAwait(false);
        // A success sets the error to null, so LastError reflects only the latest attempt.
        _lastError = delivery.Error;
        if (delivery.Delivered) _lastSentUtc = DateTime.UtcNow;
        return delivery.Delivered;
    }

    private RemoteAlertState State(RemoteAlertSettings settings)
    {
        // Only the host leaves this class; the full address holds the token.
        Uri? webhook = RemoteAlertWebhook.TryParse(settings.WebhookUrl, out var parsed) ? parsed : null;
        return new RemoteAlertState(settings.Enabled, settings.NotifyShutdowns, settings.NotifyAlerts, webhook is not null, webhook?.Host,
            settings.Lang, _lastSentUtc, _lastError);
    }

    /// <summary>
    /// Keeps the first occurrence of each id in order, then the last 200: stored [a, b] plus [b, c]
    /// gives [a, b, c]; with 201 distinct ids the oldest is dropped.
    /// </summary>
    private static IReadOnlyList<string> Remember(RemoteAlertSettings settings, IEnumerable<string> ids) =>
        [.. (settings.NotifiedShutdownIds ?? []).Concat(ids).Distinct(StringComparer.Ordinal).TakeLast(RememberedShutdowns)];

    /// <summary>
    /// Id plus FirstObserved ticks: "x-1" first observed at 5 ticks gives "x-1@5".
    /// </summary>
    private static string AlertKey(SentinelAlert alert) => alert.Id + "@" + alert.FirstObserved.Ticks.ToString(CultureInfo.InvariantCulture);

    private static SentinelAuxLocalization Text(RemoteAlertSettings settings) => new(settings.Lang);

    /// <summary>
    /// The alert's message in the chosen language: AlertEvaluator's alerts are "&lt;kind&gt;-&lt;ticks&gt;", each kind with its
    /// text in the table; any other alert (an automation rule's, written by the user) keeps its own.
    /// </summary>
    private static string AlertText(SentinelAlert alert, SentinelAuxLocalization text)
    {
        // The part before the last '-' names the kind: "kind-123" looks up
        // "RemoteAlerts.Message.kind". An id without '-' gives the bare prefix.
        var key = "RemoteAlerts.Message." + alert.Id[..Math.Max(alert.Id.LastIndexOf('-'), 0)];
        var message = text.Get(key);
        // A missing entry comes back as its key in brackets; the alert's own message is then used.
        return message == $"[{key}]" ? alert.Message : message;
    }

    private static string ShutdownText(UnexpectedShutdownRecord record, SentinelAuxLocalization text)
    {
        // Without a last-alive time, the restart time fills both slots. Times use the "u" pattern,
        // ending in Z.
        var message = text.Format("RemoteAlerts.Shutdown", Environment.MachineName, text.Get("RemoteAlerts.Kind." + record.Kind),
            (record.LastAliveUtc ?? record.RestartUtc).ToString("u", CultureInfo.InvariantCulture), record.RestartUtc.ToString("u", CultureInfo.InvariantCulture));
        // The bug-check part is added only when the catalog knows the code, written in uppercase
        // hex: 159 as "9F".
        return BugCheckCatalog.Describe(record.BugCheckCode) is { } bugCheck
            ? message + " " + text.Format("RemoteAlerts.Shutdown.BugCheck", bugCheck.Name, bugCheck.Code.ToString("X", CultureInfo.InvariantCulture))
            : message;
    }

    private static string FansText(IReadOnlyList<FanReading> fans, SentinelAuxLocalization text)
    {
        // Fans without a reading are left out; speeds are rounded to whole rpm, 1234.6 as "1235".
        var speeds = fans.Where(fan => fan.Rpm is not null).Select(fan => $"{fan.Label} {fan.Rpm!.Value.ToString("0", CultureInfo.InvariantCulture)} rpm").ToArray();
        // No readable fan, no fan line; otherwise it goes on a new line after the alert text.
        return speeds.Length == 0 ? string.Empty : "\n" + text.Format("RemoteAlerts.Fans", string.Join(", ", speeds));
    }
}

public static class RemoteAlertCommands
{
    public const string Configure = "remote-alerts.configure";
    public const string Test = "remote-alerts.test";
}

public sealed class RemoteAlertsIpcHandler : SentinelIpcCommandHandler
{
    public RemoteAlertsIpcHandler(RemoteAlertScheduler scheduler)
    {
        ArgumentNullException.ThrowIfNull(scheduler);
        On(RemoteAlertCommands.Configure, request => IpcResponse.Ok(scheduler.Configure(request.ReadPayload<RemoteAlertConfigureRequest>())));
        On(RemoteAlertCommands.Test, async (_, cancellationToken) => IpcResponse.Ok(await scheduler.TestAsync(cancellationToken).ConfigureAwait(false)));
    }
}
